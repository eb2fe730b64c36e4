// Stand-in for the game's scene and session classes (MainSceneManager, MultiplayerManager, MainMenuUIController, VoiceManager, NotificationStatus): the main scene's timed asset sweep, lobby join/quit, return to menu and the lobby's voice channel.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PurrNet;
using Steamworks;
using TMPro;
using Unity.Services.Vivox;
using UnityEngine;

public enum NotificationStatus
{
    NONE,
    CONNECTING,
    DISCONNECTED,
    LOBBY_FULL,
    LOBBY_NOT_FOUND
}

public class MainSceneManager : MonoSingleton<MainSceneManager>
{
    /// <summary>Seconds since the last sweep of unused assets; SettingsData.SweepDuration is the period.</summary>
    public float _sweepTimer;
    public GameObject _sweepUI;
    private bool _returnMenuStarted;

    /// <summary>The game's own timed cleanup: every SweepDuration seconds it unloads unused assets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        SettingsData settings = MonoSingleton<DataManager>.I?.SettingsData;
        if (settings == null || settings.SweepDuration <= 0f) return;
        _sweepTimer += Time.deltaTime;
        if (_sweepTimer < settings.SweepDuration) return;
        _sweepTimer = 0f;
        Resources.UnloadUnusedAssets();
        GC.Collect();
        Debug.Log("Unused assets swept.");
    }

    /// <summary>A sweep shown to the player: the sweep indicator stays up while assets unload.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator SweepRoutine()
    {
        if (_sweepUI != null) _sweepUI.SetActive(true);
        yield return Resources.UnloadUnusedAssets();
        GC.Collect();
        _sweepTimer = 0f;
        if (_sweepUI != null) _sweepUI.SetActive(false);
    }

    /// <summary>The network dropped: tell the player and go back to the menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectionLost(NotificationStatus notificationStatus)
    {
        MultiplayerManager multiplayer = MonoSingleton<MultiplayerManager>.I;
        if (multiplayer != null) multiplayer._notificationState = notificationStatus;
        NetworkSingleton<TextChannelManager>.I?.AddNotification("Connection lost (" + notificationStatus + ").");
        ReturnMenu(false);
    }

    public void ReturnMenu(bool b)
    {
        if (_returnMenuStarted) return;
        _returnMenuStarted = true;
        MonoSingleton<MultiplayerManager>.I?.QuitSession();
        EngineHost.SetActiveScene(1, "MainMenu");
        if (MonoSingleton<MainMenuUIController>.I == null) new GameObject("MainMenuUIController").AddComponent<MainMenuUIController>();
        Debug.Log("Returned to the main menu.");
    }

    /// <summary>Back in the main scene after a join.</summary>
    public void EnterMainScene()
    {
        _returnMenuStarted = false;
        EngineHost.SetActiveScene(2, "MainScene");
        if (MonoSingleton<MainMenuUIController>.I != null) Destroy(MonoSingleton<MainMenuUIController>.I.gameObject);
        // The loaded main scene brings its own manager, so each visit has a new scene instance.
        new GameObject(name).AddComponent<MainSceneManager>()._sweepUI = _sweepUI;
        Destroy(gameObject);
    }
}

/// <summary>What the game's lobby layer reports about the lobby it is in.</summary>
public class LobbyInfo
{
    public string lobbyId = string.Empty;
    public string Name = string.Empty;
    public List<string> Members = new List<string>();
    public int MaxPlayers;
}

/// <summary>The game's Steam lobby provider: a lobby list request with the given data filters (every stand-in lobby is within any distance).</summary>
public class LobbyProvider
{
    public Task<List<LobbyInfo>> SearchLobbiesAsync(int distance, int maxRoomsToFind, Dictionary<string, string> filters)
    {
        var found = new List<LobbyInfo>();
        foreach (CSteamID lobby in SteamStandIn.SearchLobbies(filters, maxRoomsToFind))
            found.Add(new LobbyInfo { lobbyId = lobby.ToString(), Name = SteamMatchmaking.GetLobbyData(lobby, "Name"), MaxPlayers = SteamMatchmaking.GetLobbyMemberLimit(lobby) });
        return Task.FromResult(found);
    }
}

public class LobbyManager
{
    public LobbyProvider CurrentProvider { get; } = new LobbyProvider();

    public LobbyInfo CurrentLobby
    {
        get
        {
            CSteamID lobby = SteamStandIn.CurrentLobby;
            if (lobby == CSteamID.Nil) return null;
            var info = new LobbyInfo { MaxPlayers = SteamMatchmaking.GetLobbyMemberLimit(lobby) };
            int count = SteamMatchmaking.GetNumLobbyMembers(lobby);
            for (int i = 0; i < count; i++) info.Members.Add(SteamMatchmaking.GetLobbyMemberByIndex(lobby, i).ToString());
            return info;
        }
    }
}

public class MultiplayerManager : MonoSingleton<MultiplayerManager>
{
    public string LobbyCode = string.Empty;
    public bool LobbyStatus;
    public bool IsConnecting;
    public NotificationStatus _notificationState;
    private LobbyManager _lobbyManager = new LobbyManager();

    /// <summary>Hosts a new lobby: a Steam lobby owned by the local user and a PurrNet host session.</summary>
    public void HostSession()
    {
        ulong local = SteamUser.GetSteamID().m_SteamID;
        CSteamID lobby = SteamStandIn.CreateLobby(local);
        NetworkStandIn.StartHost(local);
        EnterLobby(lobby.ToString());
    }

    /// <summary>Joins the lobby with this code (its Steam lobby id) as a client of its owner.</summary>
    public void JoinByCode(string code, bool b)
    {
        IsConnecting = true;
        _notificationState = NotificationStatus.CONNECTING;
        CSteamID owner = ulong.TryParse(code, out ulong id) ? SteamMatchmaking.GetLobbyOwner(new CSteamID(id)) : CSteamID.Nil;
        if (owner == CSteamID.Nil || !SteamStandIn.JoinLobby(new CSteamID(id)))
        {
            IsConnecting = false;
            _notificationState = owner == CSteamID.Nil ? NotificationStatus.LOBBY_NOT_FOUND : NotificationStatus.LOBBY_FULL;
            Debug.Log("Lobby " + code + " could not be joined: " + _notificationState + ".");
            return;
        }
        ulong local = SteamUser.GetSteamID().m_SteamID;
        if (owner.m_SteamID == local) NetworkStandIn.StartHost(local);
        else NetworkStandIn.StartClient(local, owner.m_SteamID);
        EnterLobby(code);
    }

    public void QuitSession()
    {
        NetworkStandIn.Disconnect();
        if (SteamStandIn.CurrentLobby != CSteamID.Nil) SteamStandIn.LeaveLobby();
        LobbyStatus = false;
        IsConnecting = false;
    }

    private void EnterLobby(string code)
    {
        LobbyCode = code;
        LobbyStatus = true;
        IsConnecting = false;
        _notificationState = NotificationStatus.NONE;
        MonoSingleton<MainSceneManager>.I?.EnterMainScene();
    }
}

public class MainMenuUIController : MonoSingleton<MainMenuUIController>
{
    public TMP_InputField CreateSessionNameInputField;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (CreateSessionNameInputField != null) CreateSessionNameInputField.characterLimit = 30;
    }

    /// <summary>Creates a session and hosts it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonPlay()
    {
        MonoSingleton<MultiplayerManager>.I?.HostSession();
    }
}

/// <summary>Voice follows the lobby: it is in the lobby's Vivox channel, and sends each participant's 3D position every frame.</summary>
public class VoiceManager : MonoSingleton<VoiceManager>
{
    public bool IsJoined;
    public bool IsVoiceLobbyOff;
    public string LobbyIDName = string.Empty;

    private void Update()
    {
        MultiplayerManager multiplayer = MonoSingleton<MultiplayerManager>.I;
        LobbyIDName = multiplayer != null && multiplayer.LobbyStatus && !IsVoiceLobbyOff ? multiplayer.LobbyCode ?? string.Empty : string.Empty;
        IsJoined = LobbyIDName.Length > 0;
        PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
        if (!IsJoined || panel == null) return;
        foreach (NetworkTransform participant in panel.PlayerTransforms)
        {
            if (participant != null) VivoxServiceInternal.Instance.Set3DPosition(participant.gameObject, LobbyIDName);
        }
    }
}
