/*
 * Expands the online character-select screen and assigns teams for up to MaxPlayers players.
 * Expand clones the last player box and the last loading circle until each list reaches
 * MaxPlayers, then respaces every box along the stock row. AssignTeam and AssignLocalTeam both
 * mark the teams held by the other connections and pick the lowest free one, with the lobby owner
 * favored for team 0.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace BoplEight.Patches;

internal static class OnlineUi
{
    public static void Expand(CharacterSelectHandler_online handler)
    {
        CSBox_online[] originalBoxes = handler.networkPlayerBoxes;
        if (originalBoxes == null || originalBoxes.Length == 0)
        {
            return;
        }

        int originalCount = originalBoxes.Length;
        var boxes = originalBoxes.ToList();
        // The last stock box serves as the template, and its parent is reused so the clones sit
        // beside the originals.
        CSBox_online template = originalBoxes[originalBoxes.Length - 1];
        Transform parent = template.transform.parent;
        // If the handler already has MaxPlayers or more boxes, the loop adds none.
        for (int index = originalBoxes.Length; index < Net8.MaxPlayers; index++)
        {
            GameObject clone = Object.Instantiate(template.gameObject, parent);
            clone.name = template.gameObject.name + "_P" + (index + 1);
            CSBox_online box = clone.GetComponent<CSBox_online>();
            if (box == null)
            {
                // A clone without the component stays in the scene but is left out of the box
                // list.
                continue;
            }

            // Clones start hidden, with no player and the "choosing" text flag set.
            box.connectedPlayer = null;
            box.isVisible = false;
            Traverse.Create(box).Field<bool>("choosingTextIsVisible").Value = true;
            boxes.Add(box);
        }

        handler.networkPlayerBoxes = boxes.ToArray();

        Image[] originalLoadingCircles = handler.loadingCircles;
        // The circles are expanded only when there are fewer than MaxPlayers; a clone without an
        // Image is not added.
        if (originalLoadingCircles != null && originalLoadingCircles.Length > 0 && originalLoadingCircles.Length < Net8.MaxPlayers)
        {
            var circles = originalLoadingCircles.ToList();
            Image circleTemplate = originalLoadingCircles[originalLoadingCircles.Length - 1];
            for (int index = originalLoadingCircles.Length; index < Net8.MaxPlayers; index++)
            {
                GameObject clone = Object.Instantiate(circleTemplate.gameObject, circleTemplate.transform.parent);
                clone.name = circleTemplate.gameObject.name + "_P" + (index + 1);
                Image circle = clone.GetComponent<Image>();
                if (circle != null)
                {
                    circle.enabled = false;
                    circles.Add(circle);
                }
            }

            handler.loadingCircles = circles.ToArray();
        }

        Layout(boxes, originalCount);
    }

    /// <summary>
    /// Reads the row from the stock boxes: x runs from their leftmost to rightmost position, and y
    /// is taken from the last stock box.
    /// </summary>
    private static void Layout(List<CSBox_online> boxes, int originalCount)
    {
        RectTransform[] rects = boxes.Select(box => box != null ? box.GetComponent<RectTransform>() : null)
            .Where(rect => rect != null)
            .ToArray();
        // If any box lacks a RectTransform, the layout is left unchanged.
        if (rects.Length < boxes.Count || originalCount <= 0)
        {
            return;
        }

        float left = float.MaxValue;
        float right = float.MinValue;
        float top = rects[0].anchoredPosition.y;
        for (int index = 0; index < originalCount && index < rects.Length; index++)
        {
            left = Mathf.Min(left, rects[index].anchoredPosition.x);
            right = Mathf.Max(right, rects[index].anchoredPosition.x);
            top = rects[index].anchoredPosition.y;
        }

        // Keep stock Bopl's band; compress slightly so Steam names/ready labels remain legible.
        for (int index = 0; index < rects.Length; index++)
        {
            // Spreads boxes evenly across the row; with left −600, right 600 and 8 boxes, t = i/7
            // gives a step of about 171.4, from −600 to 600.
            float t = rects.Length > 1 ? (float)index / (rects.Length - 1) : 0.5f;
            rects[index].anchoredPosition = new Vector2(Mathf.Lerp(left, right, t), top);
            rects[index].localScale = Vector3.one * 0.62f;
        }
    }

    /// <summary>
    /// Gives the target the lowest team not held by another connection; for example, if others hold
    /// 0, 1 and 3, the target gets 2.
    /// </summary>
    public static void AssignTeam(SteamConnection target)
    {
        if (target == null || SteamManager.instance == null)
        {
            return;
        }

        List<SteamConnection> connected = SteamManager.instance.connectedPlayers;
        var used = new bool[Net8.MaxPlayers];
        for (int index = 0; index < connected.Count; index++)
        {
            SteamConnection connection = connected[index];
            if (connection == null || ReferenceEquals(connection, target))
            {
                continue;
            }

            int team = connection.lobby_team;
            // Team values of MaxPlayers or more are ignored when marking used teams.
            if (team >= 0 && team < used.Length)
            {
                used[team] = true;
            }
        }

        // The lobby owner is always put on team 0, even if another connection holds it.
        if (SteamManager.instance.currentLobby.IsOwnedBy(target.id))
        {
            target.lobby_team = 0;
            return;
        }

        for (int team = 0; team < used.Length; team++)
        {
            if (!used[team])
            {
                target.lobby_team = (byte)team;
                return;
            }
        }

        // Falls back to 0 when every team up to MaxPlayers is taken.
        target.lobby_team = 0;
    }

    /// <summary>
    /// Sets the local team through the select box's TeamSelector, expected at selectables[1], and
    /// returns quietly if that position holds something else.
    /// </summary>
    public static void AssignLocalTeam(CharacterSelectHandler_online handler)
    {
        CharacterSelectBox selectBox = handler.characterSelectBox;
        if (selectBox == null || SteamManager.instance == null)
        {
            return;
        }

        var selectables = Traverse.Create(selectBox).Field<List<SelectableMonoBehaviour>>("selectables").Value;
        if (selectables == null || selectables.Count < 2)
        {
            return;
        }

        var teamSelector = selectables[1] as TeamSelector;
        if (teamSelector == null)
        {
            return;
        }

        List<SteamConnection> connected = SteamManager.instance.connectedPlayers;
        bool isOwner = SteamManager.instance.currentLobby.IsOwnedBy(SteamClient.SteamId);
        // In the condition below, the range checks on localTeam run before used[localTeam], so the
        // index is never out of range.
        int localTeam = selectBox.playerInit.team;
        ulong localId = SteamClient.SteamId.Value;
        var used = new bool[Net8.MaxPlayers];
        for (int index = 0; index < connected.Count; index++)
        {
            SteamConnection connection = connected[index];
            if (connection == null || connection.id.Value == localId)
            {
                continue;
            }

            int team = connection.lobby_team;
            if (team >= 0 && team < used.Length)
            {
                used[team] = true;
            }
        }

        // Reassignment happens for the owner, or when the current team is out of range or already
        // held by another connection; the local connection's own team is not counted as used.
        if (isOwner || localTeam < 0 || localTeam >= Net8.MaxPlayers || used[localTeam])
        {
            int free = -1;
            // The owner takes team 0 only when no one else holds it; otherwise the owner, like
            // everyone else, gets the lowest free team.
            if (isOwner && !used[0])
            {
                free = 0;
            }
            else
            {
                for (int team = 0; team < used.Length; team++)
                {
                    if (!used[team])
                    {
                        free = team;
                        break;
                    }
                }
            }

            // With no free team, the selection is left as it was.
            if (free >= 0)
            {
                teamSelector.Select(free);
            }
        }
    }
}
