/*
 * Extends the game's spawning to more than four players by patching two GameSessionHandler methods
 * through Harmony. Before session Init runs, the team colour table is grown through
 * TeamColorExpander, so later lookups by team index find an entry. SpawnPlayers keeps its vanilla
 * behaviour for four or fewer players. Above that, a prefix builds every player itself and returns
 * false so the original is skipped; any exception returns true and lets the original run instead.
 * The replacement places each player from the level's team spawn points, then creates the
 * controller, abilities and ready indicators, and input for local players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplEight.Patches
{
    internal static class GameplayPatches
    {
        [HarmonyPatch(typeof(GameSessionHandler), nameof(GameSessionHandler.Init))]
        private static class GameSessionInitPatch
        {
            [HarmonyPrefix]
            private static void Prefix(GameSessionHandler __instance)
            {
                // This runs before the original Init, so the team colours are already expanded
                // when Init reads them.
                TeamColorExpander.Expand(__instance.teamColors);
            }
        }

        // Replace spawn placement when more than four players are present.
        [HarmonyPatch(typeof(GameSessionHandler), nameof(GameSessionHandler.SpawnPlayers))]
        private static class SpawnPlayersPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(GameSessionHandler __instance)
            {
                var players = PlayerHandler.Get().PlayerList();
                // Returning true lets Harmony run the original SpawnPlayers; a null list or a list
                // of at most four players takes that route.
                if (players == null || players.Count <= 4) return true; // standard vanilla path

                try
                {
                    SpawnEight(__instance, players);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Eight-player SpawnPlayers failed; falling back to vanilla: " + e);
                    return true;
                }
                // False skips the original, so the vanilla spawn never runs on top of the players
                // created here.
                return false;
            }

            private static void SpawnEight(GameSessionHandler handler, List<Player> players)
            {
                var traverse = Traverse.Create(handler);
                // Private fields of the handler are written by name through Traverse. The
                // controller array is published before it is filled, and slot i later holds the
                // controller for players[i].
                traverse.Field<bool>("gameInProgress").Value = true;
                var controllers = new SlimeController[players.Count];
                traverse.Field<SlimeController[]>("slimeControllers").Value = controllers;

                // Team -> spawn point, in ascending team order.
                int[] orderedTeams = players.Select(p => p.Team).Distinct().OrderBy(t => t).ToArray();
                // This array is indexed by raw team number, so it is sized by the highest team
                // plus one. Each entry counts how many players of that team have been placed so
                // far.
                var countInTeam = new int[players.Select(p => p.Team).Max() + 1];
                var teamSpawnPoints = handler.teamSpawns;
                if (teamSpawnPoints == null || teamSpawnPoints.Length == 0)
                    throw new InvalidOperationException("Level has no team spawn points.");

                // More teams than spawn points reuse the spawn points cyclically.
                var teamSpawn = new Vec2[orderedTeams.Length];
                // Example: teams {0, 2, 5} with two spawn points get ranks 0, 1 and 2 and use
                // points 0, 1 and 0, because 2 % 2 wraps back to the first point.
                for (int i = 0; i < teamSpawn.Length; i++)
                    teamSpawn[i] = teamSpawnPoints[i % teamSpawnPoints.Length];

                // This is the average of the first four spawn points, or the first point alone on
                // smaller levels. Teams that reuse a spawn point push away from the original team
                // toward this point.
                var centroid = teamSpawnPoints.Length >= 4 ? (teamSpawnPoints[0] + teamSpawnPoints[1] + teamSpawnPoints[2] + teamSpawnPoints[3]) * (Fix)0.25f : teamSpawnPoints[0];
                var spacing = handler.teammateSpawnSpacing;
                var teamColors = handler.teamColors;
                TeamColorExpander.Expand(teamColors);

                for (int i = 0; i < players.Count; i++)
                {
                    var player = players[i];
                    int teamRank = Array.IndexOf(orderedTeams, player.Team);
                    var position = teamSpawn[Mathf.Clamp(teamRank, 0, teamSpawn.Length - 1)];
                    int indexInTeam = countInTeam[player.Team]++;

                    // Teams beyond the level's spawn points share a reused point; the first player
                    // moves toward the centroid so they don't spawn on top of the original team.
                    if (teamRank >= teamSpawnPoints.Length)
                    {
                        // With spacing 2, the first player is moved 3 units along the unit vector
                        // toward the centroid.
                        if (indexInTeam == 0)
                        {
                            var toward = Vec2.NormalizedSafe(centroid - position);
                            // A spawn point that lies on the centroid gives a zero direction, so
                            // the offset falls back to the positive x axis.
                            if (toward.x == Fix.Zero && toward.y == Fix.Zero) toward = new Vec2(Fix.One, Fix.Zero);
                            position += toward * spacing * (Fix)1.5f;
                        }
                        else if (indexInTeam == 1)
                        {
                            position -= new Vec2(spacing, spacing * (Fix)0.5f);
                        }
                        else
                        {
                            position += new Vec2(spacing * (Fix)(indexInTeam - 1), -(spacing * (Fix)0.5f));
                        }
                    }
                    else
                    {
                        // The first player of a team stays on the point; the second moves left and
                        // down, the third and later move right and down, each a further spacing right.
                        if (indexInTeam == 1) position -= new Vec2(spacing, spacing * (Fix)0.5f);
                        else if (indexInTeam >= 2) position += new Vec2(spacing * (Fix)(indexInTeam - 1), -(spacing * (Fix)0.5f));
                    }

                    player.playersAndClonesStillAlive = 1;
                    var controller = FixTransform.InstantiateFixed(handler.PlayerPrefab, position);
                    controllers[i] = controller;
                    controller.playerNumber = player.Id;
                    controller.transform.SetParent(handler.playerSpawnsRoot.transform);
                    // The sprite is cleared and the player's colour material is assigned, so the
                    // player's look comes from the material.
                    controller.GetPlayerSprite().sprite = null;
                    controller.GetPlayerSprite().material = player.Color;

                    var abilitiesOut = new List<AbilityMonoBehaviour>();
                    player.CurrentAbilities = new List<GameObject>();
                    bool allRandom = true;
                    // This stays true only when every ability slot holds a RandomAbility
                    // component, and also when the player has no abilities at all.
                    for (int a = 0; a < player.Abilities.Count; a++)
                        if (player.Abilities[a].GetComponent<RandomAbility>() == null) allRandom = false;
                    bool hasOffensive = false;
                    for (int a = 0; a < player.Abilities.Count; a++)
                    {
                        var randomComponent = player.Abilities[a].GetComponent<RandomAbility>();
                        if (randomComponent != null)
                        {
                            var picked = RandomAbility.GetRandomAbilityPrefab(randomComponent.abilityIcons, randomComponent.abilityIcons_demo);
                            hasOffensive |= picked.isOffensiveAbility;
                            // When all slots are random and none of the picks so far was
                            // offensive, the last slot is rolled once more.
                            if (allRandom && !hasOffensive && a == player.Abilities.Count - 1)
                                picked = RandomAbility.GetRandomAbilityPrefab(randomComponent.abilityIcons, randomComponent.abilityIcons_demo);
                            // Icons are written by slot index, so AbilityIcons must already hold
                            // one entry per ability.
                            player.AbilityIcons[a] = picked.sprite;
                            // Each ability instance is created at the origin and deactivated. It
                            // is kept both in the player's CurrentAbilities and in the
                            // controller's ability list.
                            var go = FixTransform.InstantiateFixed(picked.associatedGameObject, Vec2.zero);
                            go.SetActive(false);
                            player.CurrentAbilities.Add(go);
                            abilitiesOut.Add(go.GetComponent<AbilityMonoBehaviour>());
                        }
                        else
                        {
                            var go = FixTransform.InstantiateFixed(player.Abilities[a], Vec2.zero);
                            go.SetActive(false);
                            player.CurrentAbilities.Add(go);
                            abilitiesOut.Add(go.GetComponent<AbilityMonoBehaviour>());
                        }
                    }
                    controller.abilities = abilitiesOut;

                    // Three indicators are always created. Each follows the controller, starts
                    // hidden, and gets a sprite only for slots that have an icon.
                    var indicators = new AbilityReadyIndicator[3];
                    for (int j = 0; j < 3; j++)
                    {
                        var indicator = indicators[j] = UnityEngine.Object.Instantiate(handler.AbilityReadyIndicators[j], handler.playerSpawnsRoot.transform).GetComponent<AbilityReadyIndicator>();
                        indicator.Init();
                        // The team index is clamped into the colour table, so a team past its end
                        // uses the last colour.
                        indicator.SetColor(teamColors.teamColors[Mathf.Clamp(player.Team, 0, teamColors.teamColors.Length - 1)].fill);
                        indicator.GetComponent<FollowTransform>().Leader = controller.transform;
                        indicator.gameObject.SetActive(false);
                        if (j < player.AbilityIcons.Count) indicator.SetSprite(player.AbilityIcons[j], true);
                    }
                    controller.AbilityReadyIndicators = indicators;

                    traverse.Field<bool>("gameOver").Value = false;

                    // Only local players get an input updater, which is claimed and initialised
                    // with the player's id before input is activated.
                    if (player.IsLocalPlayer)
                    {
                        var inputUpdater = UnityEngine.Object.Instantiate(handler.InputUpdaterPrefab);
                        var input = inputUpdater.GetComponent<UnityEngine.InputSystem.PlayerInput>();
                        inputUpdater.Claim(player.Id);
                        inputUpdater.Init(player.Id);
                        input.neverAutoSwitchControlSchemes = true;
                        input.ActivateInput();
                    }
                }

                Plugin.Log.LogInfo($"Spawned {players.Count} players across {orderedTeams.Length} teams.");
            }
        }
    }
}
