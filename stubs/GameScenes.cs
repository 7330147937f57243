// Stand-in for the game's own scene types (global namespace): the level's session handler and
// player objects, the select screens, camera and results screen. Only what the plugin calls;
// bodies plain.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public struct TeamColor
{
    public int team;
    public Color fill;
    public Color border;
    public Color saturated;
}

public class TeamColors : UnityEngine.Object
{
    public TeamColor[] teamColors;
}

public class FixTransform : MonoBehaviour
{
    public Vec2 position;

    /// <summary>Copies the prefab and places the copy at the position.</summary>
    public static T InstantiateFixed<T>(T original, Vec2 position) where T : UnityEngine.Object
    {
        T copy = Instantiate(original);
        GameObject copied = copy as GameObject ?? (copy as Component).gameObject;
        (copied.GetComponent<FixTransform>() ?? copied.AddComponent<FixTransform>()).position = position;
        return copy;
    }
}

public class FollowTransform : MonoBehaviour
{
    public Transform Leader;
}

public class AbilityMonoBehaviour : MonoBehaviour
{
}

public class RandomAbility : MonoBehaviour
{
    private static readonly System.Random Random = new System.Random();

    public NamedSpriteList abilityIcons;
    public NamedSpriteList abilityIcons_demo;

    /// <summary>Picks one of the full game's icons; the demo's list is for the demo.</summary>
    public static NamedSprite GetRandomAbilityPrefab(NamedSpriteList abilityIcons, NamedSpriteList abilityIcons_demo)
    {
        return abilityIcons.sprites[Random.Next(abilityIcons.sprites.Count)];
    }
}

public class AbilityReadyIndicator : MonoBehaviour
{
    public Color color;
    public Sprite sprite;

    public void Init()
    {
    }

    public void SetColor(Color color)
    {
        this.color = color;
    }

    public void SetSprite(Sprite sprite, bool visible)
    {
        this.sprite = sprite;
    }
}

public class SlimeController : MonoBehaviour
{
    public int playerNumber;
    public List<AbilityMonoBehaviour> abilities;
    public AbilityReadyIndicator[] AbilityReadyIndicators;

    public SpriteRenderer GetPlayerSprite() => GetComponent<SpriteRenderer>();
}

public class InputUpdater : MonoBehaviour
{
    public int playerId;

    public void Claim(int id)
    {
    }

    public void Init(int id)
    {
        playerId = id;
    }
}

public class GameSessionHandler : MonoBehaviour
{
    public TeamColors teamColors;
    public Vec2[] teamSpawns;
    public Fix teammateSpawnSpacing;
    public SlimeController PlayerPrefab;
    public GameObject playerSpawnsRoot;
    public GameObject[] AbilityReadyIndicators;
    public InputUpdater InputUpdaterPrefab;

    private bool gameInProgress;
    private bool gameOver;
    private SlimeController[] slimeControllers;

    public void Init()
    {
    }

    /// <summary>The game's own spawn: a controller for each player at its team's spawn point.</summary>
    public void SpawnPlayers()
    {
        List<Player> players = PlayerHandler.Get().PlayerList();
        slimeControllers = new SlimeController[players.Count];
        for (int i = 0; i < players.Count; i++)
        {
            slimeControllers[i] = FixTransform.InstantiateFixed(PlayerPrefab, teamSpawns[players[i].Team % teamSpawns.Length]);
            slimeControllers[i].playerNumber = players[i].Id;
        }

        gameInProgress = true;
    }
}

public class WinnerTriangleCanvas : MonoBehaviour
{
    public static bool HasBeenSpawned;

    /// <summary>The canvas lives in the winnerTriangle scene, so loading that scene spawns it.</summary>
    static WinnerTriangleCanvas()
    {
        SceneManager.sceneLoaded += (scene, mode) => HasBeenSpawned |= scene.name == "winnerTriangle";
    }
}

public class SelectableMonoBehaviour : MonoBehaviour
{
}

public class TeamSelector : SelectableMonoBehaviour
{
    public TeamColors teams;
    public int team;

    public void Select(int team)
    {
        this.team = team;
    }
}

public class CharacterSelectBox : MonoBehaviour
{
    public PlayerInit playerInit = new PlayerInit();

    private List<SelectableMonoBehaviour> selectables = new List<SelectableMonoBehaviour>();
}

public class CharacterSelectHandler : MonoBehaviour
{
    public void Awake()
    {
    }

    /// <summary>A colour is taken when a lobby member already wears it.</summary>
    public bool IsColorTaken(int color)
    {
        return SteamManager.instance != null && SteamManager.instance.connectedPlayers.Exists(member => member.lobby_color == color);
    }
}

public class CSBox_online : MonoBehaviour
{
    public SteamConnection connectedPlayer;
    public bool isVisible;

    private bool choosingTextIsVisible;
    private TeamColors teamColors;

    public void Init(SteamConnection targetPlayer)
    {
        connectedPlayer = targetPlayer;
        isVisible = true;
        choosingTextIsVisible = false;
    }

    public void Update()
    {
    }
}

public class CharacterSelectHandler_online : MonoBehaviour
{
    public static PlayerInit localPlayerInit = new PlayerInit();
    public static bool startButtonAvailable;

    private static CharacterSelectHandler_online selfRef;

    public CSBox_online[] networkPlayerBoxes;
    public Image[] loadingCircles;
    public CharacterSelectBox characterSelectBox;
    public PlayerColors playerColors;

    public void Awake()
    {
        selfRef = this;
    }

    public void Start()
    {
    }

    public static void ForceStartGame(PlayerColors pcs)
    {
    }
}

public class printText : MonoBehaviour
{
    public void Awake()
    {
    }
}

public class PlayerAverageCamera : MonoBehaviour
{
    private float MAX_ZOOM = 20f;
    private float MIN_ZOOM = 5f;
    private float extraZoomRoom = 1f;

    public void Start()
    {
    }
}

public class HandleAbilitySelectUI : MonoBehaviour
{
    public readonly float[] cardX = new float[3];

    private float Separation = 120f;

    /// <summary>Lays the three ability cards out Separation apart.</summary>
    public void Init()
    {
        for (int i = 0; i < cardX.Length; i++)
        {
            cardX[i] = i * Separation;
        }
    }
}

public class CharacterStatsList : MonoBehaviour
{
    private Image[] winnersOfDraw;

    public void OnEnable()
    {
    }
}
