// Stand-in for the game's player and player-panel classes (PlayerController, PlayerCustomizationController, PlayerPanelController, PlayerItemController, TemporaryPhoto, PlayerIDInfo, ReportData and their enums).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using PurrNet;
using PurrNet.Packing;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum PlayerPanelButtonType
{
    Steam
}

public enum PomoState
{
    Inactive,
    Syncable,
    Synced,
    SyncedWithMe
}

/// <summary>ID-card texts as sent over the network: UTF-16 bytes padded with NULs.</summary>
public struct PlayerIDInfo
{
    public byte[] Name;
    public byte[] DateOfBirth;
    public byte[] HoroscopeSign;
    public byte[] Location;
    public byte[] AreaOfStudy;
    public byte[] FavoriteQuote;
    public int IDCardColorIndex;
    public bool IsGold;

    public string DisplayName => Encoding.Unicode.GetString(Name ?? Array.Empty<byte>()).TrimEnd('\0');
}

public class ReportData
{
    public string SteamId;
}

public class PlayerController : NetworkBehaviour
{
    public const string BanChannel = "PlayerController.BanRPC";

    public List<Canvas> _canvases = new List<Canvas>();
    public GameObject _playerCanvas;
    public TMP_Text _playerNameText;

    public TMP_Text PlayerNameText => _playerNameText;

    /// <summary>Tells the target player they are banned (b) or kicked; their game then leaves the lobby.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BanRPC(PlayerID target, bool b)
    {
        using (BitPacker packer = BitPackerPool.Get())
        {
            Packer<PlayerID>.Write(packer, target);
            Packer<bool>.Write(packer, b);
            NetworkStandIn.Broadcast(BanChannel, packer.ToBitData());
        }
    }
}

public class PlayerCustomizationController : NetworkBehaviour
{
    public CustomizationData _customizationData = new CustomizationData();
    public PlayerIDInfo IDInfo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyCustomization(CustomizationData data)
    {
        _customizationData = new CustomizationData(data);
    }

    /// <summary>Publishes this player's ID card to the panel and the name tag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerInfo(PlayerIDInfo info)
    {
        IDInfo = info;
        PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
        var netTransform = GetComponent<NetworkTransform>();
        int index = panel != null ? panel.PlayerTransforms.IndexOf(netTransform) : -1;
        if (index >= 0 && index < panel.IDInfos.Count)
        {
            panel.IDInfos[index] = info;
            panel.UpdateServerPanelOnChange();
        }
        var player = GetComponent<PlayerController>();
        if (player != null && player.PlayerNameText != null) player.PlayerNameText.text = info.DisplayName;
    }

    /// <summary>The woven RPC: a player's avatar joined; the body registers it with the player panel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateOnNewPeopleJoin(string playerSteamID, NetworkTransform networkTransform, string vivoxId)
    {
        UpdateOnNewPeopleJoin_Original_0(playerSteamID, networkTransform, vivoxId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateOnNewPeopleJoin_Original_0(string playerSteamID, NetworkTransform networkTransform, string vivoxId)
    {
        PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
        if (panel == null || networkTransform == null) return;
        if (MonoSingleton<DataManager>.I?.BanData.BanServerPlayers.Contains(playerSteamID) == true)
        {
            NetworkSingleton<TextChannelManager>.I?.MainPlayerController?.BanRPC(networkTransform.owner ?? default, true);
            return;
        }
        panel.PlayerSteamIDs.Add(playerSteamID);
        panel.VivoxIDs.Add(vivoxId);
        panel.PomoShows.Add(false);
        panel.IsVoiceChatActive.Add(false);
        panel.PlayerTransforms.Add(networkTransform);
        panel.PlayerIDs.Add(networkTransform.owner ?? default);
        var customization = networkTransform.GetComponent<PlayerCustomizationController>();
        panel.IDInfos.Add(customization != null ? customization.IDInfo : default);
        panel.PlayerControllers.Add(networkTransform.GetComponent<PlayerController>());
        panel.UpdateServerPanelOnChange();
    }
}

public class PlayerPanelController : NetworkSingleton<PlayerPanelController>
{
    public List<string> PlayerSteamIDs = new List<string>();
    public List<string> VivoxIDs = new List<string>();
    public List<bool> PomoShows = new List<bool>();
    public List<bool> IsVoiceChatActive = new List<bool>();
    public List<NetworkTransform> PlayerTransforms = new List<NetworkTransform>();
    public List<PlayerID> PlayerIDs = new List<PlayerID>();
    public List<PlayerIDInfo> IDInfos = new List<PlayerIDInfo>();
    public List<PlayerController> PlayerControllers = new List<PlayerController>();
    public List<PlayerItemController> PlayerItemControllers = new List<PlayerItemController>();

    /// <summary>The panel window, and the list that holds one row per player.</summary>
    public GameObject _playerPanel;
    public Transform _content;
    public RectTransform _buttonInfoPanelTransfrom;
    public TMP_Text _buttonInfoHeaderText;
    public TMP_Text _buttonInfoText;
    public GameObject _banPanel;
    public ReportData _currentReportData;
    public readonly Queue<ReportData> WaitingReports = new Queue<ReportData>();

    /// <summary>Rebuilds the rows from the roster lists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateServerPanel()
    {
        foreach (PlayerItemController old in PlayerItemControllers)
        {
            if (old != null) Destroy(old.gameObject);
        }
        PlayerItemControllers.Clear();
        int count = Math.Min(PlayerSteamIDs.Count, PlayerTransforms.Count);
        for (int i = 0; i < count; i++)
        {
            var row = new GameObject("PlayerItem", typeof(RectTransform)).AddComponent<PlayerItemController>();
            if (_content != null) row.transform.SetParent(_content, false);
            ((RectTransform)row.transform).sizeDelta = new Vector2(900f, 48f);
            NetworkTransform netTransform = PlayerTransforms[i];
            bool isSelf = netTransform != null && netTransform.isOwner;
            string name = i < IDInfos.Count ? IDInfos[i].DisplayName : string.Empty;
            PlayerItemControllers.Add(row);
            row.Init(PlayerSteamIDs[i], isSelf, i == 0, name);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateServerPanelOnChange()
    {
        UpdateServerPanel();
    }

    /// <summary>A player's avatar despawned: its row leaves every roster list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnHandle(NetworkTransform netTransform)
    {
        int index = PlayerTransforms.IndexOf(netTransform);
        if (index < 0) return;
        PlayerSteamIDs.RemoveAt(index);
        VivoxIDs.RemoveAt(index);
        PomoShows.RemoveAt(index);
        IsVoiceChatActive.RemoveAt(index);
        PlayerTransforms.RemoveAt(index);
        PlayerIDs.RemoveAt(index);
        IDInfos.RemoveAt(index);
        PlayerControllers.RemoveAt(index);
        UpdateServerPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenButtonInfoPopup(PlayerPanelButtonType buttonType, RectTransform buttonTransform)
    {
        if (_buttonInfoPanelTransfrom == null) return;
        _buttonInfoPanelTransfrom.gameObject.SetActive(true);
        if (buttonTransform != null) _buttonInfoPanelTransfrom.position = buttonTransform.position;
        if (_buttonInfoHeaderText != null) _buttonInfoHeaderText.text = buttonType.ToString();
        if (_buttonInfoText != null) _buttonInfoText.text = "Open Steam profile";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseButtonInfoPopup()
    {
        if (_buttonInfoPanelTransfrom != null) _buttonInfoPanelTransfrom.gameObject.SetActive(false);
    }

    /// <summary>The HUD's player-panel button: shows the panel.</summary>
    public void ButtonOpenPanel()
    {
        if (_playerPanel != null) _playerPanel.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonClosePanel()
    {
        CloseButtonInfoPopup();
        if (_playerPanel != null) _playerPanel.SetActive(false);
    }

    /// <summary>Bans the player named in the report on screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonBan()
    {
        if (_currentReportData != null) BanSteamId(_currentReportData.SteamId);
        if (_banPanel != null) _banPanel.SetActive(false);
        CheckWaitingReport();
    }

    /// <summary>Shows the next waiting report, if any.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckWaitingReport()
    {
        _currentReportData = WaitingReports.Count > 0 ? WaitingReports.Dequeue() : null;
        if (_banPanel != null) _banPanel.SetActive(_currentReportData != null);
    }

    /// <summary>The host bans a player: the ban list is saved and the player is sent away.</summary>
    internal void BanSteamId(string steamId)
    {
        if (string.IsNullOrEmpty(steamId)) return;
        int index = PlayerSteamIDs.IndexOf(steamId);
        DataManager data = MonoSingleton<DataManager>.I;
        if (data != null && !data.BanData.BanServerPlayers.Contains(steamId))
        {
            data.BanData.BanServerPlayers.Add(steamId);
            data.BanData.BanServerPlayerNicks.Add(index >= 0 && index < IDInfos.Count ? IDInfos[index].DisplayName : string.Empty);
            data.SaveBanData();
        }
        if (index >= 0) NetworkSingleton<TextChannelManager>.I?.MainPlayerController?.BanRPC(PlayerIDs[index], true);
    }
}

public class PlayerItemController : MonoBehaviour
{
    public string _playerSteamId = string.Empty;
    public TMP_Text _playerNameText;
    public Button _steamButton;
    public Button _muteButton;
    public Button _reportButton;
    public Button _banButton;
    public bool IsHost;
    public PomoState CurrentPomoState;

    /// <summary>Fills the row for one player: name text and its buttons (the row prefab's children).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(string playerSteamId, bool isSelf, bool isHost, string playerName)
    {
        _playerSteamId = playerSteamId ?? string.Empty;
        IsHost = isHost;
        if (_playerNameText == null) _playerNameText = Place(NewChild("PlayerName"), 0f, 12f, 320f).AddComponent<TextMeshProUGUI>();
        _playerNameText.text = playerName;
        Transform buttons = transform.Find("Buttons") ?? Place(NewChild("Buttons"), 1f, -8f, 200f).transform;
        if (_steamButton == null) _steamButton = NewButton(buttons, "ButtonSteam", ButtonSteam);
        if (_muteButton == null) _muteButton = NewButton(buttons, "ButtonMute", ButtonMutePlayer);
        if (_reportButton == null) _reportButton = NewButton(buttons, "ButtonReport", ButtonReport);
        if (_banButton == null) _banButton = NewButton(buttons, "ButtonBan", ButtonBan);
        _reportButton.gameObject.SetActive(!isSelf);
        _banButton.gameObject.SetActive(!isSelf && NetworkSingleton<TextChannelManager>.I != null && NetworkSingleton<TextChannelManager>.I.isHost);
    }

    public void ButtonSteam()
    {
        NetworkSingleton<PlayerPanelController>.I?.OpenButtonInfoPopup(PlayerPanelButtonType.Steam, _steamButton.transform as RectTransform);
        if (ulong.TryParse(_playerSteamId, out ulong id)) SteamFriends.ActivateGameOverlayToUser("steamid", new CSteamID(id));
    }

    public void ButtonMutePlayer()
    {
        PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
        int index = panel != null ? panel.PlayerItemControllers.IndexOf(this) : -1;
        if (index >= 0 && index < panel.IsVoiceChatActive.Count) panel.IsVoiceChatActive[index] = !panel.IsVoiceChatActive[index];
    }

    public void ButtonIgnorePlayer()
    {
        gameObject.SetActive(false);
    }

    /// <summary>Queues a report of this player for the host's report panel.</summary>
    public void ButtonReport()
    {
        PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
        if (panel == null) return;
        panel.WaitingReports.Enqueue(new ReportData { SteamId = _playerSteamId });
        // The ban panel shows the report at once unless it is already showing one.
        if (panel._currentReportData == null) panel.CheckWaitingReport();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonBan()
    {
        NetworkSingleton<PlayerPanelController>.I?.BanSteamId(_playerSteamId);
    }

    private GameObject NewChild(string childName)
    {
        var child = new GameObject(childName, typeof(RectTransform));
        child.transform.SetParent(transform, false);
        return child;
    }

    /// <summary>The row prefab's layout: a child pinned to the row's left (0) or right (1) edge.</summary>
    private static GameObject Place(GameObject child, float side, float x, float width)
    {
        var rect = (RectTransform)child.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(side, 0.5f);
        rect.anchoredPosition = new Vector2(x, 0f);
        rect.sizeDelta = new Vector2(width, 40f);
        return child;
    }

    private static Button NewButton(Transform parent, string buttonName, UnityEngine.Events.UnityAction onClick)
    {
        var go = new GameObject(buttonName, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Place(go, 1f, -44f * (parent.childCount - 1), 40f);
        var button = go.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }
}

/// <summary>The ID card shown for one player, with the host's ban button.</summary>
public class TemporaryPhoto : MonoSingleton<TemporaryPhoto>
{
    public string _playerSteamId = string.Empty;
    public Button _banButton;
    public TMP_Text _nameText;
    public RectTransform _buttonInfoPanel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CapturePhoto(PlayerController pc)
    {
        PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
        int index = panel != null ? panel.PlayerControllers.IndexOf(pc) : -1;
        if (index < 0) return;
        _playerSteamId = panel.PlayerSteamIDs[index];
        if (_nameText != null) _nameText.text = panel.IDInfos[index].DisplayName;
        if (_banButton != null)
        {
            // As on the player rows: only the host may ban, and never themselves.
            TextChannelManager chat = NetworkSingleton<TextChannelManager>.I;
            _banButton.interactable = true;
            _banButton.gameObject.SetActive(chat != null && chat.isHost && pc != chat.MainPlayerController);
        }
        gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonBan()
    {
        NetworkSingleton<PlayerPanelController>.I?.BanSteamId(_playerSteamId);
        CloseButtonInfoPopup();
        gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseButtonInfoPopup()
    {
        if (_buttonInfoPanel != null) _buttonInfoPanel.gameObject.SetActive(false);
    }
}
