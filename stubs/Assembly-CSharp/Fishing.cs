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
    public float HookReelDistanceCancel = 12f;
    public float BiteDelay = 3f;
    public int CatchClicks = 3;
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
    private List<int> _baitCounts = new List<int>();

    private void Start()
    {
        PlayerDataZip zip = MonoSingleton<DataManager>.I?.PlayerDataZip;
        if (zip != null) _baitCounts = zip.BaitCounts;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!IsActive) return;
        InputManager input = MonoSingleton<InputManager>.I;
        bool click = input != null && input.IsMouseButton0Down;
        _stateTimer += Time.deltaTime;
        switch (FishingState)
        {
            case FishingState.None:
                if (click) CastFishingRod();
                break;
            case FishingState.FishingCast:
                if (!IsFishShow && _stateTimer >= ScriptableSingleton<FishingSettings>.I.BiteDelay)
                {
                    IsFishShow = true;
                    if (FishingCont != null) FishingCont._alert = true;
                }
                if (IsFishShow && click) StartMiniGame();
                break;
            case FishingState.FishingReeling:
                FishMiniGameUpdate();
                break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CastFishingRod()
    {
        if (CurrentBait == BaitType.None || !CastingRay()) return;
        _castSway = new Vector3(0f, 0f, FishingRodSettings.CastRange);
        FishingState = FishingState.FishingCast;
        _stateTimer = 0f;
        IsFishShow = false;
    }

    /// <summary>True when the rod is out and its line reaches water.</summary>
    private bool CastingRay()
    {
        _isWater = FishingCont != null && FishingCont.FishingRod != null && FishingCont.FishingRod.activeSelf;
        return _isWater;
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
        IsFishShow = false;
        if (FishingCont != null) FishingCont._alert = false;
        FishingState = FishingState.FishingReeling;
        _counter = 0;
        _clickZoneDegree = 0f;
        _stateTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FishMiniGameUpdate()
    {
        _clickZoneDegree = (_clickZoneDegree + 180f * Time.deltaTime) % 360f;
        InputManager input = MonoSingleton<InputManager>.I;
        if (input != null && input.IsMouseButton0Down) _counter++;
        if (_counter < ScriptableSingleton<FishingSettings>.I.CatchClicks) return;
        FishCaught++;
        FishingState = FishingState.None;
        Debug.Log("Caught a fish (" + FishCaught + " so far).");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonReleaseFish()
    {
        IsFishShow = false;
        if (FishingCont != null) FishingCont._alert = false;
        FishingState = FishingState.None;
    }
}
