// Stand-in for the game's own classes: plain state and the calls between them that the plug-in's
// jobs run through, without the game's rules (no card effects, no gun physics, no rounds scored
// beyond a point).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Player : MonoBehaviour
{
    public CharacterData data;
    public int TeamID;
}

public class CharacterData : MonoBehaviour
{
    public Player player;
    public HealthHandler healthHandler;
    public WeaponHandler weaponHandler;
    public List<CardInfo> currentCards = new List<CardInfo>();
    public bool isPlaying, dead;
}

public class HealthHandler : MonoBehaviour
{
    // Any damage kills, and the death is reported to the game mode.
    public void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null)
    {
        CharacterData data = GetComponent<CharacterData>();
        data.dead = true;
        GM_ArmsRace.instance.PlayerDied(data.player, PlayerManager.instance.players.Count(p => !p.data.dead));
    }
}

public class WeaponHandler : MonoBehaviour
{
    public Gun gun;
    public bool isOverHeated;
}

public class Gun : MonoBehaviour
{
    public bool dontAllowAutoFire, isReloading;
    public Action<GameObject> ShootPojectileAction;

    public bool IsReady(float readyIn = 0f) => !isReloading;

    // Stock ResetStats leaves dontAllowAutoFire as it is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetStats() => isReloading = false;
}

public class GunAmmo : MonoBehaviour
{
    public int maxAmmo = 3;
    private int currentAmmo = 3;
}

public class GeneralInput : MonoBehaviour
{
    public bool controlledElseWhere, shootIsPressed, shootWasPressed, shootWasReleased;
    public Vector3 aimDirection;
}

public class PlayerCollision : MonoBehaviour
{
    // Frames left in which walls are skipped.
    public int wallIgnoredFrames;

    public void IgnoreWallForFrames(int frames) => wallIgnoredFrames = frames;

    private void Update()
    {
        if (wallIgnoredFrames > 0) wallIgnoredFrames--;
    }
}

public class Holding : MonoBehaviour
{
    public Holdable holdable;
}

public class Holdable : MonoBehaviour
{
    public Rigidbody2D rig;
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayersVisible(bool visible)
    {
        foreach (Player player in players)
            if (player != null) player.gameObject.SetActive(visible);
    }
}

public class PlayerAssigner : MonoBehaviour
{
    public static PlayerAssigner instance;

    private void Awake() => instance = this;

    // Makes a whole player, holding its gun, and shows the next character selector with it.
    public void CreatePlayer(object inputDevice, bool isAI)
    {
        GameObject body = new GameObject("Player");
        Player player = body.AddComponent<Player>();
        player.TeamID = PlayerManager.instance.players.Count;
        player.data = body.AddComponent<CharacterData>();
        player.data.player = player;
        player.data.healthHandler = body.AddComponent<HealthHandler>();
        player.data.weaponHandler = body.AddComponent<WeaponHandler>();
        body.AddComponent<GeneralInput>();
        body.AddComponent<PlayerCollision>();
        GameObject weapon = new GameObject("Gun");
        player.data.weaponHandler.gun = weapon.AddComponent<Gun>();
        new GameObject("Ammo", weapon.transform).AddComponent<GunAmmo>();
        Holdable holdable = weapon.AddComponent<Holdable>();
        holdable.rig = weapon.AddComponent<Rigidbody2D>();
        body.AddComponent<Holding>().holdable = holdable;
        PlayerManager.instance.players.Add(player);
        CharacterSelectionInstance selector =
            Array.Find(MainMenuHandler.instance.CharacterSelect.selectors, s => s.currentPlayer == null);
        selector.currentPlayer = player;
        selector.gameObject.SetActive(true);
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool battleOngoing, isPlaying;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoToMenu()
    {
        battleOngoing = isPlaying = false;
        if (GM_ArmsRace.instance != null) GM_ArmsRace.instance.gameObject.SetActive(false);
        MainMenuHandler.instance.isOpen = true;
    }
}

public class NetworkConnectionHandler : MonoBehaviour
{
    public static NetworkConnectionHandler instance;

    private void Awake() => instance = this;

    public void NetworkRestart()
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
        GameManager.instance.GoToMenu();
    }
}

public class GM_ArmsRace : MonoBehaviour
{
    public static GM_ArmsRace instance;
    public int roundsToWinGame = 5, p1Points, p2Points, p1Rounds, p2Rounds;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable() { }

    // The rematch prompt opens a frame after the game over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameOver(int winningTeamID)
    {
        GameManager.instance.battleOngoing = false;
        StartCoroutine(OpenRematchPrompt());
    }

    private IEnumerator OpenRematchPrompt()
    {
        yield return null;
        GameOverRematch();
    }

    // Opens the prompt and preloads the next map.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameOverRematch()
    {
        UIHandler.instance.popUpHandler.StartPicking(GetRematchYesNo);
        MapManager.instance.LoadNextLevel(false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetRematchYesNo(PopUpHandler.YesNo yesNo)
    {
        if (yesNo != PopUpHandler.YesNo.Yes)
        {
            GameManager.instance.GoToMenu();
            return;
        }
        ResetMatch();
        StartCoroutine(DoStartGame());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetMatch()
    {
        p1Points = p2Points = p1Rounds = p2Rounds = 0;
        foreach (Player player in PlayerManager.instance.players) player.data.weaponHandler.gun.ResetStats();
    }

    // Loads the next map, waits for it, then enters it with both players alive and playing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DoStartGame()
    {
        MapManager.instance.LoadNextLevel(false, false);
        yield return new WaitForSecondsRealtime(0.5f);
        MapManager.instance.currentMap.Map.hasEntered = true;
        foreach (Player player in PlayerManager.instance.players)
        {
            player.gameObject.SetActive(true);
            player.data.dead = false;
            player.data.isPlaying = true;
        }
        GameManager.instance.battleOngoing = GameManager.instance.isPlaying = true;
    }

    // The other team gets a point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDied(Player killedPlayer, int playersAlive)
    {
        if (killedPlayer.TeamID == 0) p2Points++;
        else p1Points++;
    }
}

public class GM_Test : MonoBehaviour
{
    public static GM_Test instance;

    private void Awake()
    {
        instance = this;
        new GameObject("DevConsole", transform).AddComponent<DevConsole>();
    }
}

public class DevConsole : MonoBehaviour
{
    public TMP_InputField inputField;

    // The input field starts hidden, in the game's console font, which has printable ASCII only.
    private void Awake()
    {
        GameObject input = new GameObject("Input", transform, false);
        inputField = input.AddComponent<TMP_InputField>();
        inputField.textComponent = input.AddComponent<TMP_Text>();
        inputField.textComponent.font = new TMP_FontAsset { name = "Console", Has = c => c >= ' ' && c <= '~' };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleConsole() => inputField.gameObject.SetActive(!inputField.gameObject.activeSelf);
}

public class MapManager : MonoBehaviour
{
    public static MapManager instance;
    public MapWrapper currentMap;
    public int currentLevelID = -1;

    private void Awake() => instance = this;

    public void LoadNextLevel(bool callInImmediately = false, bool forceLoad = false) => RPCA_LoadLevel(currentLevelID + 1);

    // Unloads the current map's scene and makes the new one current, loaded but not yet entered.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_LoadLevel(int levelID)
    {
        if (currentMap != null)
        {
            currentMap.Scene.Unload();
            Destroy(currentMap.Map.gameObject);
        }
        currentMap = new MapWrapper { Scene = Scene.Load(), Map = new GameObject("Level " + levelID).AddComponent<Map>() };
        currentLevelID = levelID;
    }
}

public class MapWrapper
{
    public Map Map;
    public Scene Scene;
}

public class Map : MonoBehaviour
{
    public bool hasEntered;
}

public class UIHandler : MonoBehaviour
{
    public static UIHandler instance;
    public PopUpHandler popUpHandler;

    private void Awake()
    {
        instance = this;
        popUpHandler = new GameObject("PopUp", transform).AddComponent<PopUpHandler>();
    }
}

public class PopUpHandler : MonoBehaviour
{
    public enum YesNo { Yes, No }

    public bool isPicking;
    public GeneralParticleSystem yesPart, noPart;
    public PopUpButtonAnimation yesAnim, noAnim;
    private YesNo currentYesNo;
    private Action<YesNo> _answer;

    private void Awake()
    {
        yesPart = new GameObject("Yes", transform).AddComponent<GeneralParticleSystem>();
        noPart = new GameObject("No", transform).AddComponent<GeneralParticleSystem>();
        yesAnim = yesPart.gameObject.AddComponent<PopUpButtonAnimation>();
        noAnim = noPart.gameObject.AddComponent<PopUpButtonAnimation>();
    }

    public void StartPicking(Action<YesNo> answer)
    {
        _answer = answer;
        isPicking = true;
        yesPart.Play();
        noPart.Play();
    }

    private void DonePicking()
    {
        isPicking = false;
        _answer(currentYesNo);
    }
}

public class GeneralParticleSystem : MonoBehaviour
{
    public bool loop;

    // The particles are the children of the first child.
    private void Awake() => new GameObject("Particle", new GameObject("Particles", transform).transform, false);

    public void Play() => Show(loop = true);

    public void Stop() => Show(loop = false);

    private void Show(bool shown)
    {
        foreach (Transform particle in transform.GetChild(0)) particle.gameObject.SetActive(shown);
    }
}

public class PopUpButtonAnimation : MonoBehaviour
{
    public bool playedOut;

    public void PlayOut() => playedOut = true;
}

public class MainMenuHandler : MonoBehaviour
{
    public static MainMenuHandler instance;
    public bool isOpen = true;
    public CharacterSelectionMenu CharacterSelect;
    internal GameObject armsRace, sandbox;

    private void Awake()
    {
        instance = this;
        CharacterSelect = new GameObject("CharacterSelect", transform, false).AddComponent<CharacterSelectionMenu>();
    }

    public void PlayLocalMultiplayer()
    {
        PhotonNetwork.OfflineMode = true;
        isOpen = false;
        armsRace.SetActive(true);
        CharacterSelect.gameObject.SetActive(true);
    }

    public void PlaySandbox()
    {
        isOpen = false;
        sandbox.SetActive(true);
    }
}

public class CharacterSelectionMenu : MonoBehaviour
{
    internal CharacterSelectionInstance[] selectors;

    public bool IsOpen => gameObject.activeSelf;

    private void Awake() => selectors = new[] { Selector(0), Selector(1) };

    private CharacterSelectionInstance Selector(int index)
    {
        GameObject selector = new GameObject("Selector " + index, transform, false);
        CharacterSelectionInstance instance = selector.AddComponent<CharacterSelectionInstance>();
        instance.joinObj = new GameObject("Join", selector.transform);
        instance.getReadyObj = new GameObject("GetReady", selector.transform);
        return instance;
    }
}

public class CharacterSelectionInstance : MonoBehaviour
{
    public Player currentPlayer;
    public GameObject joinObj, getReadyObj;
    public bool isReady;

    // Once every joined player is ready, character select closes and the game starts.
    public void ReadyUp()
    {
        isReady = true;
        CharacterSelectionMenu menu = MainMenuHandler.instance.CharacterSelect;
        if (menu.selectors.Any(s => s.currentPlayer != null && !s.isReady)) return;
        menu.gameObject.SetActive(false);
        GM_ArmsRace.instance.StartCoroutine(GM_ArmsRace.instance.DoStartGame());
    }
}

public class LoadingScreen : MonoBehaviour
{
    public static LoadingScreen instance;

    private void Awake() => instance = this;
}

public class ListMenu : MonoBehaviour
{
    public static ListMenu instance;
    public bool IsInitialized;

    private void Awake() => instance = this;

    private void Start() => IsInitialized = true;
}

public class CardInfo : MonoBehaviour
{
    public string CardName;
}

// The card catalogue; picks and their effects are the game's rules, which the stand-in leaves out.
public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public CardInfo[] cards;
    public int pickrID = -1;
    public bool IsPicking;
    private List<GameObject> spawnedCards = new List<GameObject>();
    private bool isPlaying;

    private void Awake()
    {
        instance = this;
        cards = new[] { "Demonic pact", "SPRAY", "Brawler" }.Select(cardName =>
        {
            CardInfo card = new GameObject(cardName, transform).AddComponent<CardInfo>();
            card.CardName = cardName;
            return card;
        }).ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetRandomCard() => cards[new System.Random().Next(cards.Length)].gameObject;

    public void Pick(GameObject pickedCard = null, bool clear = false)
    {
        spawnedCards.Clear();
        IsPicking = isPlaying = false;
    }
}
