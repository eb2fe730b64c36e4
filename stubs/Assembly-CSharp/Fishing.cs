// Stand-in for the game's fishing classes (FishingManager, FishingController, FishingRodSettings, FishingSettings, BaitType, FishingState): cast, bite, reel mini-game, bait use.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum BaitType
{
    None,
    Worm,
    Cricket,
    Shrimp
}

public enum FishingState
{
    None,
    FishingCast,
    FishingReeling
}

public class FishingRodSettings
{
    public float CastRange = 8f;
}

public class FishingSettings : ScriptableSingleton<FishingSettings>
{
    public float HookReelDistanceCancel = 3f;
    public float BiteDelay = 3f;
    public int ReelRounds = 3;
    public int CatchClicks = 5;
}

public class FishingController : MonoBehaviour
{
    public GameObject FishingRod;
    public bool _alert;

    public bool GetAlert() => _alert;
}

public class FishingManager : MonoSingleton<FishingManager>
{
    public bool IsActive;
    public bool IsFishShow;
    public FishingState FishingState;
    public BaitType CurrentBait;
    public FishingController FishingCont;
    public FishingRodSettings FishingRodSettings = new FishingRodSettings();
    public int FishCaught;
    private Vector3 _castSway;
    private bool _isWater;
    private int _counter;
    public RectTransform _fishIcon;
    public RectTransform _clickZone;
    private float _clickZoneDegree;
    private float _stateTimer;
    private bool _isMiniGame;
    private int _meter;
    /// <summary>Where the scene's lake lies.</summary>
    public Vector3 LakeCenter = new Vector3(0f, 0f, 10f);
    public float LakeRadius = 6f;
    private List<int> _baitCounts = new List<int>();

    private void Start()
    {
        PlayerDataZip zip = MonoSingleton<DataManager>.I?.PlayerDataZip;
        if (zip != null) _baitCounts = zip.BaitCounts;
        // The first bait the player holds is equipped.
        int held = _baitCounts.FindIndex(count => count > 0);
        if (CurrentBait == BaitType.None && held >= 0) CurrentBait = (BaitType)(held + 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        // The fishing key takes the rod out or puts it away.
        if (Input.GetKeyDown(KeyCode.H))
        {
            IsActive = !IsActive;
            if (FishingCont != null && FishingCont.FishingRod != null) FishingCont.FishingRod.SetActive(IsActive);
            if (!IsActive) ButtonReleaseFish();
        }
        if (!IsActive) return;
        InputManager input = MonoSingleton<InputManager>.I;
        bool down = input != null && input.IsMouseButton0Down;
        bool up = input != null && input.IsMouseButton0Up;
        _stateTimer += Time.deltaTime;
        switch (FishingState)
        {
            case FishingState.None:
                // Pressing starts the cast: the aim swings out ahead of the player until the button is let go.
                if (down && CurrentBait != BaitType.None && !IsFishShow)
                {
                    Transform player = NetworkSingleton<TextChannelManager>.I?.MainPlayer;
                    _castSway = (player != null ? player.forward : Vector3.forward) * FishingRodSettings.CastRange * 0.75f;
                    _isWater = CastingRay();
                    FishingState = FishingState.FishingCast;
                }
                break;
            case FishingState.FishingCast:
                if (up) CastFishingRod();
                break;
            case FishingState.FishingReeling:
                if (_isMiniGame)
                {
                    FishMiniGameUpdate();
                    if (input != null && input.IsMouseButton0Down) ReelClick();
                    break;
                }
                if (FishingCont != null && !FishingCont._alert && _stateTimer >= ScriptableSingleton<FishingSettings>.I.BiteDelay) FishingCont._alert = true;
                if (FishingCont != null && FishingCont._alert && down) StartMiniGame();
                break;
        }
    }

    /// <summary>Throws the line at the aim; it stays out only when it landed in water.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CastFishingRod()
    {
        FishingState = _isWater ? FishingState.FishingReeling : FishingState.None;
        _stateTimer = 0f;
    }

    /// <summary>True when the rod is out and the aimed spot, within the rod's range, lies in the lake.</summary>
    private bool CastingRay()
    {
        Transform player = NetworkSingleton<TextChannelManager>.I?.MainPlayer;
        if (FishingCont == null || FishingCont.FishingRod == null || !FishingCont.FishingRod.activeSelf || player == null) return false;
        Vector3 spot = player.position + _castSway - LakeCenter;
        return new Vector3(_castSway.x, 0f, _castSway.z).magnitude <= FishingRodSettings.CastRange + 0.01f
            && new Vector3(spot.x, 0f, spot.z).magnitude <= LakeRadius;
    }

    /// <summary>The fish bit: the bait is used up and the reel mini-game starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMiniGame()
    {
        int index = (int)CurrentBait - 1;
        if (index >= 0 && index < _baitCounts.Count && _baitCounts[index] > 0)
        {
            _baitCounts[index]--;
            if (_baitCounts[index] == 0) CurrentBait = BaitType.None;
        }
        if (FishingCont != null) FishingCont._alert = false;
        _isMiniGame = true;
        _counter = ScriptableSingleton<FishingSettings>.I.ReelRounds;
        _clickZoneDegree = 60f;
        _clickZone.rotation = Quaternion.Euler(0f, 0f, 90f);
        _fishIcon.rotation = Quaternion.identity;
        _meter = 0;
    }

    /// <summary>The fish circles the dial.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FishMiniGameUpdate()
    {
        _fishIcon.rotation = Quaternion.Euler(0f, 0f, (_fishIcon.rotation.eulerAngles.z + 180f * Time.deltaTime) % 360f);
    }

    /// <summary>A click while the fish is inside the zone wins a round; the last round fills a meter click by click.</summary>
    private void ReelClick()
    {
        if (_counter > 1)
        {
            float fish = _fishIcon.rotation.eulerAngles.z;
            float zone = _clickZone.rotation.eulerAngles.z;
            if ((fish - zone + 360f) % 360f > _clickZoneDegree) return;
            _counter--;
            _clickZone.rotation = Quaternion.Euler(0f, 0f, (zone + 137f) % 360f);
            return;
        }
        if (++_meter < ScriptableSingleton<FishingSettings>.I.CatchClicks) return;
        FishCaught++;
        _isMiniGame = false;
        FishingState = FishingState.None;
        IsFishShow = true;
        Debug.Log("Caught a fish (" + FishCaught + " so far).");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonReleaseFish()
    {
        IsFishShow = false;
        _isMiniGame = false;
        if (FishingCont != null) FishingCont._alert = false;
        FishingState = FishingState.None;
    }
}
