// Stand-in for the game's UI classes (UIManager, SFXManager, SettingsController, ControlsSettings, LocalizedString): the chat panel, sounds and localized labels.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>The HUD: the chat panel (input, global and local message lists) and the local player's name.</summary>
public class UIManager : MonoSingleton<UIManager>
{
    public TMP_InputField MessageInput;
    public Transform TextContentGlobalTransform;
    public Transform TextContentLocalTransform;
    public GameObject MessagePanel;
    public TMP_Text PlayerText;
    public List<Transform> OverlayMasks = new List<Transform>();
    public bool IsMessagePanelActivated;
    public bool IsMessagePanelHidden;
    public bool IsMessageFontOutline;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>Shows or hides the chat panel.</summary>
    public void ButtonHide()
    {
        IsMessagePanelHidden = !IsMessagePanelHidden;
        if (MessagePanel != null) MessagePanel.SetActive(!IsMessagePanelHidden);
    }

    /// <summary>Focuses the chat input for typing.</summary>
    public void OsSelectMessageInput()
    {
        IsMessagePanelActivated = true;
        if (MessageInput != null) MessageInput.ActivateInputField();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMessageFontOutline(bool value)
    {
        IsMessageFontOutline = value;
        NetworkSingleton<TextChannelManager>.I?.ResetTextMaterials();
    }
}

/// <summary>Plays the game's sound effects (the stand-in logs each one).</summary>
public class SFXManager : MonoSingleton<SFXManager>
{
    private static void Play(string sound) => UnityEngine.EngineHost.Output.WriteLine("[sfx] " + sound);

    public void PlayEarnTicket() => Play("EarnTicket");

    public void PlayTaskComplete() => Play("TaskComplete");

    public void PlayUIChange() => Play("UIChange");

    public void PlayUIClick() => Play("UIClick");

    public void PlayUIError() => Play("UIError");
}

public class LocalizedString
{
    public string String;

    public LocalizedString(string text)
    {
        String = text;
    }
}

public class SettingsController : MonoSingleton<SettingsController>
{
    /// <summary>The suffix the game puts after the host's name.</summary>
    public LocalizedString HostString = new LocalizedString(" (Host)");
}

public class ControlsSettings
{
}
