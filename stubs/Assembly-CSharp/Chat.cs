// Stand-in for the game's chat classes (TextChannelManager, TextBubbleController, MessageManager, TextWindow): the lobby text channel, its rows and speech bubbles.
using System;
using System.Runtime.CompilerServices;
using System.Text;
using PurrNet;
using PurrNet.Packing;
using TMPro;
using UnityEngine;

/// <summary>
/// Sending trims the input, cuts it to 250 characters, encodes the text and the user name as
/// UTF-16, and calls the RPC, which broadcasts the packed arguments and then runs the shared body
/// locally. A received packet is unpacked field by field in the same order it was packed, so the
/// pack and unpack sequences must change together. When handled as server, the packet is also
/// passed to Broadcast again before the body runs. The body decodes the bytes and looks up the
/// sender's slot by player ID in the player panel. It then adds a chat row and shows the sender's
/// bubble; local messages only do so within 5 m, compared as a squared distance against 25. Each
/// row is a new text-and-button object under the global or local content, and the oldest children
/// are destroyed once the count passes the settings limit, which is never taken below 1.
/// </summary>
public class TextChannelManager : NetworkSingleton<TextChannelManager>
{
    /// <summary>Network channel the chat RPC travels on.</summary>
    public const string Channel = "TextChannelManager.SendMessageAsync";

    public string UserName;
    public bool IsLocalChannel;
    public Transform MainPlayer;
    public PlayerController MainPlayerController;
    public PlayerMovementController MainMovementController;
    public PlayerCustomizationController MainCustomizationController;
    public NetworkTransform MainNetTransform;
    public string _playerId = string.Empty;

    private void Start()
    {
        MonoSingleton<UIManager>.I?.MessageInput?.onSubmit.AddListener(_ => OnEnterPressed());
    }

    /// <summary>Sends the line typed in the chat input, cut to the game's 250-character cap.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnterPressed()
    {
        TMP_InputField input = MonoSingleton<UIManager>.I?.MessageInput;
        if (input == null) return;
        string text = input.text ?? string.Empty;
        if (text.Trim().Length == 0) return;
        text = text.Substring(0, Math.Min(text.Length, 250));
        input.text = string.Empty;
        Vector3 position = MainPlayer != null ? MainPlayer.position : Vector3.zero;
        SendMessageAsync(Encoding.Unicode.GetBytes(text), Encoding.Unicode.GetBytes(UserName ?? string.Empty), IsLocalChannel, position, _playerId);
    }

    /// <summary>The RPC as PurrNet weaves it: packs the arguments for the other players, then runs the body locally.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendMessageAsync(byte[] message, byte[] userName, bool isLocal, Vector3 position, string playerId, RPCInfo info = default)
    {
        NetworkStandIn.Broadcast(Channel, PackSendMessageAsync(message, userName, isLocal, position, playerId));
        SendMessageAsync_Original_0(message, userName, isLocal, position, playerId, new RPCInfo { manager = networkManager, sender = localPlayerForced, asServer = isServer });
    }

    /// <summary>The woven packing of SendMessageAsync's arguments (what travels in RPCPacket.data).</summary>
    public static BitData PackSendMessageAsync(byte[] message, byte[] userName, bool isLocal, Vector3 position, string playerId)
    {
        using (BitPacker packer = BitPackerPool.Get())
        {
            Packer<byte[]>.Write(packer, message);
            Packer<byte[]>.Write(packer, userName);
            Packer<bool>.Write(packer, isLocal);
            Packer<float>.Write(packer, position.x);
            Packer<float>.Write(packer, position.y);
            Packer<float>.Write(packer, position.z);
            Packer<string>.Write(packer, playerId);
            return packer.ToBitData();
        }
    }

    /// <summary>The woven receiver: unpacks a packet from another player and runs the RPC body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleRPCGenerated_0(RPCPacket packet, RPCInfo info, bool asServer)
    {
        byte[] message = null, userName = null;
        bool isLocal = false;
        Vector3 position = default;
        string playerId = null;
        using (BitPacker packer = BitPackerPool.Get(false))
        {
            packer.WriteBitDataWithoutConsumingIt(packet.data);
            packer.ResetPositionAndMode(true);
            Packer<byte[]>.Read(packer, ref message);
            Packer<byte[]>.Read(packer, ref userName);
            Packer<bool>.Read(packer, ref isLocal);
            Packer<float>.Read(packer, ref position.x);
            Packer<float>.Read(packer, ref position.y);
            Packer<float>.Read(packer, ref position.z);
            Packer<string>.Read(packer, ref playerId);
        }
        if (asServer) NetworkStandIn.Broadcast(Channel, packet.data);
        SendMessageAsync_Original_0(message, userName, isLocal, position, playerId, info);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendMessageAsync_Original_0(byte[] message, byte[] userName, bool isLocal, Vector3 position, string playerId, RPCInfo info)
    {
        string text = Encoding.Unicode.GetString(message ?? Array.Empty<byte>());
        string name = Encoding.Unicode.GetString(userName ?? Array.Empty<byte>());
        PlayerPanelController panel = NetworkSingleton<PlayerPanelController>.I;
        int senderIndex = panel != null ? panel.PlayerIDs.IndexOf(info.sender) : -1;
        OnChannelMessageReceived(name, text, isLocal, position, senderIndex);
        if (panel != null && senderIndex >= 0 && senderIndex < panel.PlayerControllers.Count && panel.PlayerControllers[senderIndex] != null)
        {
            panel.PlayerControllers[senderIndex].GetComponentInChildren<TextBubbleController>(true)?.ShowTextBubble_Original_1(name, text, isLocal);
        }
    }

    /// <summary>Shows a received message; local chat only reaches players within 5 m of the sender.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnChannelMessageReceived(string userName, string text, bool isLocal, Vector3 senderPosition, int senderIndex)
    {
        Vector3 here = MainPlayer != null ? MainPlayer.position : senderPosition;
        bool inRange = !isLocal || Vector3.SqrMagnitude(here - senderPosition) <= 25f;
        if (!inRange) return;
        AddMessageUI(userName, text, isLocal, senderIndex, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddMessageUI(string userName, string text, bool isLocal, int senderIndex, bool sendByPlayer)
    {
        UIManager ui = MonoSingleton<UIManager>.I;
        GameSettings settings = ScriptableSingleton<GameSettings>.I;
        string row = string.IsNullOrEmpty(userName) ? text : userName + ": " + text;
        if (isLocal) AddRow(ui?.TextContentLocalTransform, row, settings.LocalMessageLimitCount);
        else AddRow(ui?.TextContentGlobalTransform, row, settings.GlobalMessageLimitCount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddNotification(string text)
    {
        AddRow(MonoSingleton<UIManager>.I?.TextContentGlobalTransform, text, ScriptableSingleton<GameSettings>.I.GlobalMessageLimitCount);
    }

    /// <summary>Restyles every chat row's text for the current font-outline setting.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetTextMaterials()
    {
        UIManager ui = MonoSingleton<UIManager>.I;
        foreach (Transform content in new[] { ui?.TextContentGlobalTransform, ui?.TextContentLocalTransform })
        {
            if (content == null) continue;
            foreach (TMP_Text label in content.GetComponentsInChildren<TMP_Text>(true))
            {
                label.outlineWidth = ui.IsMessageFontOutline ? 0.2f : 0f;
            }
        }
    }

    private static void AddRow(Transform content, string text, int limit)
    {
        UnityEngine.EngineHost.Output.WriteLine("[chat] " + text);
        if (content == null) return;
        var row = new GameObject("MessageRow");
        row.transform.SetParent(content, false);
        row.AddComponent<TextMeshProUGUI>().text = text;
        // Each row is a button, as the game's chat rows are.
        row.AddComponent<UnityEngine.UI.Button>();
        int excess = content.childCount - Math.Max(limit, 1);
        for (int i = 0; i < excess; i++)
        {
            UnityEngine.Object.Destroy(content.GetChild(i).gameObject);
        }
    }
}

public class TextBubbleController : NetworkBehaviour
{
    public Canvas _textBubbleCanvas;
    public TMP_Text _textBubble;
    public TMP_Text _nameText;

    /// <summary>The bubble body of the woven ShowTextBubble RPC: local chat shows only near the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowTextBubble_Original_1(string userName, string text, bool isLocal)
    {
        Transform main = NetworkSingleton<TextChannelManager>.I?.MainPlayer;
        if (isLocal && main != null && !(Vector3.SqrMagnitude(main.position - transform.position) <= 25f)) return;
        if (_nameText != null) _nameText.text = userName;
        if (_textBubble != null) _textBubble.text = text;
        if (_textBubbleCanvas != null) _textBubbleCanvas.gameObject.SetActive(true);
    }
}

public class MessageManager
{
}

public class TextWindow
{
}
