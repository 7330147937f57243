/*
 * BepInEx entry point for Bopl Battle. On load it reads the player cap from config, clamps it to
 * 4–8, and copies it into Net8 and the game's Constants. It turns off replay recording, applies
 * every Harmony patch in this assembly, and hooks scene loads so team colors get expanded. It also
 * marks the game version string with " [8P]", which then ends up in the lobby's "version" data.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BoplEight.Patches;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplEight;

[BepInPlugin(Guid, "Bopl Eight", Version)]
[BepInProcess("BoplBattle.exe")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.bopleight.mod";
    public const string Version = "0.1.0";

    internal static int MaxPlayers = 8;
    internal static ManualLogSource Log;
    internal static ConfigEntry<int> MaxPlayersConfig;

    private Harmony harmony;

    private void Awake()
    {
        Log = Logger;
        MaxPlayersConfig = Config.Bind(
            "General",
            "MaxPlayers",
            Net8.HardMaxPlayers,
            new ConfigDescription("Maximum number of players in a lobby (4-8).", new AcceptableValueRange<int>(4, Net8.HardMaxPlayers)));

        // Clamped again here, so a hand-edited value such as 12 still becomes 8.
        MaxPlayers = Mathf.Clamp(MaxPlayersConfig.Value, 4, Net8.HardMaxPlayers);
        Net8.MaxPlayers = MaxPlayers;
        // Sets the game's own player cap to the same value that Net8 uses.
        Constants.MAX_PLAYERS = MaxPlayers;
        Host.recordReplay = false;

        harmony = new Harmony(Guid);
        harmony.PatchAll(Assembly.GetExecutingAssembly());
        SceneManager.sceneLoaded += OnSceneLoaded;

        // The EndsWith check keeps the suffix from being added twice.
        if (!string.IsNullOrEmpty(Constants.version) && !Constants.version.EndsWith(" [8P]"))
        {
            Constants.version += " [8P]";
        }

        Log.LogInfo("Bopl Eight " + Version + " loaded. Max players: " + MaxPlayers + ".");
        // Lists the patched methods sorted by full name, so the log shows which targets were
        // found.
        foreach (MethodBase method in harmony.GetPatchedMethods().OrderBy(m => m.DeclaringType?.FullName + "." + m.Name))
        {
            Log.LogInfo("  patched " + method.DeclaringType?.FullName + "." + method.Name);
        }
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        TeamColorExpander.ExpandAll();
    }
}
