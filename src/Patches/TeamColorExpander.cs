/*
 * After each scene load, finds every TeamColors object, including those referenced by
 * TeamSelectors, and grows any palette shorter than MaxPlayers. New entries come from a fixed list
 * of fills. Each gets a darker border and a more saturated variant derived from its fill.
 */
using HarmonyLib;
using UnityEngine;

namespace BoplEight.Patches;

internal static class TeamColorExpander
{
    private static readonly Color[] ExtraColors =
    {
        new Color(1f, 0.55f, 0.05f),
        new Color(1f, 0.30f, 0.60f),
        new Color(0.00f, 0.85f, 0.85f),
        new Color(0.50f, 1f, 0.15f),
        new Color(1.00f, 0.84f, 0.00f),
        new Color(0.70f, 0.50f, 0.90f),
        new Color(0.40f, 1f, 0.70f),
        new Color(1f, 0.50f, 0.31f),
    };

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets, so palettes
    /// not in the open scene are covered too.
    /// </summary>
    public static void ExpandAll()
    {
        try
        {
            TeamColors[] colors = Resources.FindObjectsOfTypeAll<TeamColors>();
            for (int i = 0; i < colors.Length; i++)
            {
                Expand(colors[i]);
            }

            TeamSelector[] selectors = Resources.FindObjectsOfTypeAll<TeamSelector>();
            for (int i = 0; i < selectors.Length; i++)
            {
                if (selectors[i] != null)
                {
                    Expand(selectors[i].teams);
                }
            }
        }
        catch (System.Exception exception)
        {
            // Only the exception message is logged, and the scan stops at the first failure.
            Plugin.Log.LogWarning("Team color expansion scan failed: " + exception.Message);
        }
    }

    public static void Expand(TeamColors colors)
    {
        // Palettes already at MaxPlayers or longer are skipped, so calling this on every scene
        // load does not grow them again.
        if (colors == null || colors.teamColors == null || colors.teamColors.Length >= Net8.MaxPlayers)
        {
            return;
        }

        TeamColor[] old = colors.teamColors;
        var expanded = new TeamColor[Net8.MaxPlayers];
        System.Array.Copy(old, expanded, old.Length);
        for (int index = old.Length; index < expanded.Length; index++)
        {
            // Picks fills in order from the first extra index; for example, with 4 stock colors,
            // team 6 gets ExtraColors[2].
            Color fill = ExtraColors[(index - old.Length) % ExtraColors.Length];
            expanded[index] = new TeamColor
            {
                team = index,
                fill = fill,
                border = Darken(fill, 0.5f),
                saturated = Saturate(fill, 1.3f),
            };
        }

        colors.teamColors = expanded;
        Plugin.Log.LogInfo("Expanded TeamColors from " + old.Length + " to " + expanded.Length + ".");
    }

    private static Color Darken(Color color, float factor)
    {
        // Scales each channel and forces alpha to 1; factor 0.5 turns (1, 0.55, 0.05) into (0.5,
        // 0.275, 0.025).
        return new Color(Mathf.Clamp01(color.r * factor), Mathf.Clamp01(color.g * factor), Mathf.Clamp01(color.b * factor), 1f);
    }

    private static Color Saturate(Color color, float factor)
    {
        Color.RGBToHSV(color, out float hue, out float saturation, out float value);
        // Multiplies saturation by the factor and value by 1.1, each clamped to 1.
        Color boosted = Color.HSVToRGB(hue, Mathf.Clamp01(saturation * factor), Mathf.Clamp01(value * 1.1f));
        boosted.a = 1f;
        return boosted;
    }
}
