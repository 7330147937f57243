/*
 * Adapts character select, the camera and the results UI to more than four players through Harmony
 * patches. Team colour tables are expanded whenever local or online character select starts and
 * whenever an online box initialises. Lobby team numbers at or beyond Net8.MaxPlayers are pulled
 * back to team 0 before each box update. Online, colour clashes stop blocking once four or more
 * members are connected. For more than four players, the camera zoom range is widened, ability
 * card spacing is tightened only while the ability screen initialises, and the draw-winner image
 * array is grown by cloning.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BoplEight.Patches
{
    internal static class UiPatches
    {
        [HarmonyPatch(typeof(CharacterSelectHandler), "Awake")]
        private static class CharacterSelectAwakePatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                TeamColorExpander.ExpandAll();
            }
        }

        [HarmonyPatch(typeof(CharacterSelectHandler_online), "Start")]
        private static class OnlineStartPatch
        {
            [HarmonyPostfix]
            private static void Postfix(CharacterSelectHandler_online __instance)
            {
                try
                {
                    TeamColorExpander.ExpandAll();
                    OnlineUi.Expand(__instance);
                    // Colours are expanded and the online UI is built before the local member's
                    // team is assigned.
                    OnlineUi.AssignLocalTeam(__instance);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Expanding online character-select UI failed: " + e);
                }
            }
        }

        // Expand the box's team colours and assign the member's lobby team.
        [HarmonyPatch(typeof(CSBox_online), "Init")]
        private static class OnlineBoxInitPatch
        {
            [HarmonyPostfix]
            private static void Postfix(CSBox_online __instance, SteamConnection targetPlayer)
            {
                try
                {
                    // The box keeps its colour table in a private field, reached through Traverse.
                    // That table is expanded before the target member's team is set.
                    TeamColorExpander.Expand(Traverse.Create(__instance).Field<TeamColors>("teamColors").Value);
                    OnlineUi.AssignTeam(targetPlayer);
                }
                catch (Exception e) { Plugin.Log.LogError("Online box team assignment failed: " + e); }
            }
        }

        // Reset out-of-range lobby teams to team 0.
        [HarmonyPatch(typeof(CSBox_online), "Update")]
        private static class OnlineBoxUpdatePatch
        {
            [HarmonyPrefix]
            private static void Prefix(CSBox_online __instance)
            {
                var member = __instance.connectedPlayer;
                // This runs before Update, so the original never sees a team index past the
                // supported range.
                if (member != null && member.lobby_team >= Net8.MaxPlayers) member.lobby_team = 0;
            }
        }

        // Allow shared colours online once four or more members are connected.
        [HarmonyPatch(typeof(CharacterSelectHandler), "IsColorTaken")]
        private static class ColorUniquenessPatch
        {
            [HarmonyPostfix]
            private static void Postfix(ref bool __result)
            {
                // Only a true result is changed. Offline games, and online ones without a
                // SteamManager, keep the original answer.
                if (!__result || !GameLobby.isOnlineGame || SteamManager.instance == null) return;
                if (SteamManager.instance.connectedPlayers.Count >= 4) __result = false;
            }
        }

        // Widen the camera zoom limits for more than four players.
        [HarmonyPatch(typeof(PlayerAverageCamera), "Start")]
        private static class CameraPatch
        {
            [HarmonyPostfix]
            private static void Postfix(PlayerAverageCamera __instance)
            {
                int n = PlayerHandler.Get().NumberOfPlayers();
                if (n <= 4) return;
                var t = Traverse.Create(__instance);
                float baseMax = t.Field<float>("MAX_ZOOM").Value;
                float baseMin = t.Field<float>("MIN_ZOOM").Value;
                float extra = t.Field<float>("extraZoomRoom").Value;
                // Mathf.Lerp clamps its fraction, so the factor runs from 1.2 at four players to
                // 1.6 at eight and stays at 1.6 above that. For example, 6 players give a factor
                // of 1.4 and 0.5 extra zoom room.
                float factor = Mathf.Lerp(1.2f, 1.6f, (n - 4) / 4f);
                t.Field<float>("MAX_ZOOM").Value = baseMax * factor;
                t.Field<float>("MIN_ZOOM").Value = baseMin * 1.05f;
                t.Field<float>("extraZoomRoom").Value = extra + (n - 4) * 0.25f;
            }
        }

        // Tightens the ability select card spacing (at least 48) for 5+ players during Init,
        // then restores the original spacing.
        [HarmonyPatch(typeof(HandleAbilitySelectUI), "Init")]
        private static class AbilitySelectSpacingPatch
        {
            [HarmonyPrefix]
            private static void Prefix(HandleAbilitySelectUI __instance, ref float __state)
            {
                var separation = Traverse.Create(__instance).Field<float>("Separation");
                // __state carries the original spacing from the prefix to the postfix.
                __state = separation.Value;
                int n = PlayerHandler.Get().NumberOfPlayers();
                // Example: 6 players with spacing 120 give 80, while 8 players with spacing 80
                // give 40, which is raised to the 48 floor.
                if (n > 4) separation.Value = Mathf.Max(48f, __state * (4f / n));
            }

            [HarmonyPostfix]
            private static void Postfix(HandleAbilitySelectUI __instance, float __state)
            {
                // The saved spacing is restored after Init, so the smaller value only affects
                // layout done during Init.
                Traverse.Create(__instance).Field<float>("Separation").Value = __state;
            }
        }

        // Clone winnersOfDraw images so there is one per player.
        [HarmonyPatch(typeof(CharacterStatsList), "OnEnable")]
        private static class CharacterStatsListPatch
        {
            [HarmonyPrefix]
            private static void Prefix(CharacterStatsList __instance)
            {
                int n = PlayerHandler.Get().NumberOfPlayers();
                if (n > 4) EnsureCapacity(__instance, "winnersOfDraw", n);
            }

            private static void EnsureCapacity(CharacterStatsList owner, string fieldName, int required)
            {
                var traverse = Traverse.Create(owner).Field<Image[]>(fieldName);
                var images = traverse.Value;
                // Nothing is done when the array is missing, empty or already long enough.
                if (images == null || images.Length == 0 || images.Length >= required) return;

                var list = images.ToList();
                // The last image is the template. Each clone is parented beside it and shifted 75
                // units right per step, so with 4 images and 6 players the clones sit 75 and 150
                // from the template.
                var template = images[images.Length - 1];
                var templateRect = template.GetComponent<RectTransform>();
                for (int i = list.Count; i < required; i++)
                {
                    var clone = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
                    clone.name = template.gameObject.name + "_P" + (i + 1);
                    var image = clone.GetComponent<Image>();
                    // A clone without an Image is not added, so the array can end up shorter than
                    // required.
                    if (image == null) continue;
                    var cloneRect = clone.GetComponent<RectTransform>();
                    if (cloneRect != null && templateRect != null)
                        cloneRect.anchoredPosition = templateRect.anchoredPosition + new Vector2(75f, 0f) * (i - (images.Length - 1));
                    clone.SetActive(false);
                    list.Add(image);
                }
                // The grown array is written back to the private field.
                traverse.Value = list.ToArray();
            }
        }
    }
}
