// Stand-in for the game's focus, pomodoro, to-do and statistics classes (StatisticManager, StatisticsData, AchievementManager, PomodoroController, PlayerFocusController, TodoController and their enums).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet;
using UnityEngine;

public enum FocusType
{
    Art,
    Connect,
    Eat,
    Exercise,
    Listen,
    Meditate,
    Read,
    Write,
    Chore,
    Play
}

public enum PomodoroType
{
    Study,
    Break
}

public enum Achievement
{
    FirstFocus,
    FirstTodo,
    ThreeDayStreak,
    TenSessions
}

public class StatisticsData
{
    public int TotalSessionCount, TodaySessionCount, WeekFocusCount, MonthFocusCount;
    public float TodayFocusDuration, WeekFocusDuration, MonthFocusDuration, AverageDailyFocus;
    public int TotalDayOfFocus, CurrentStreak, SyncedFocus;
    public float DailyMaxFocus;
    public int DayOfYear, CurrentWeek, CurrentMonth;
    public int[] FocusSessionsPerDay = new int[7];
    public int ArtFocusCount, ConnectFocusCount, EatFocusCount, ExerciseFocusCount, ListenFocusCount,
        MeditateFocusCount, ReadFocusCount, WriteFocusCount, ChoreFocusCount, PlayFocusCount;
    public float ArtFocusDuration, ConnectFocusDuration, EatFocusDuration, ExerciseFocusDuration, ListenFocusDuration,
        MeditateFocusDuration, ReadFocusDuration, WriteFocusDuration, ChoreFocusDuration, PlayFocusDuration;
    public float TotalFocusDuration;
    public int TotalCompleteSessions, LongestStreak, ToDoCompleted;
    public float SecondsPlayed;
}

/// <summary>Counts focus sessions, durations, pomodoro time and to-dos into the saved StatisticsData.</summary>
public class StatisticManager : MonoSingleton<StatisticManager>
{
    private GameObject _statisticsPanel;
    private List<Sprite> _moodIcons = new List<Sprite>();
    public float CurrentFocusSeconds;

    private static StatisticsData Data => MonoSingleton<DataManager>.I?.StatisticsData;

    public void SetStatisticsPanel(GameObject panel, IEnumerable<Sprite> moodIcons)
    {
        _statisticsPanel = panel;
        _moodIcons = new List<Sprite>(moodIcons ?? Array.Empty<Sprite>());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenStatisticsPanel()
    {
        if (_statisticsPanel != null) _statisticsPanel.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseStatisticsPanel()
    {
        if (_statisticsPanel != null) _statisticsPanel.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePomodoroTime()
    {
        StatisticsData data = Data;
        if (data == null) return;
        // Pomodoro (study) time is kept in seconds; the activity durations below are minutes.
        data.SecondsPlayed += Time.deltaTime;
        data.TotalFocusDuration += Time.deltaTime;
        data.TodayFocusDuration += Time.deltaTime;
        data.WeekFocusDuration += Time.deltaTime;
        data.MonthFocusDuration += Time.deltaTime;
        data.DailyMaxFocus = Math.Max(data.DailyMaxFocus, data.TodayFocusDuration);
    }

    /// <summary>A focus session finished.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFocusStatistics()
    {
        StatisticsData data = Data;
        if (data == null) return;
        data.TotalSessionCount++;
        data.TodaySessionCount++;
        data.WeekFocusCount++;
        data.MonthFocusCount++;
        data.TotalCompleteSessions++;
        data.FocusSessionsPerDay[(int)DateTime.Now.DayOfWeek]++;
        if (data.DayOfYear != DateTime.Now.DayOfYear)
        {
            data.CurrentStreak = data.DayOfYear == DateTime.Now.DayOfYear - 1 ? data.CurrentStreak + 1 : 1;
            data.TotalDayOfFocus++;
            data.DayOfYear = DateTime.Now.DayOfYear;
        }
        data.LongestStreak = Math.Max(data.LongestStreak, data.CurrentStreak);
        MonoSingleton<AchievementManager>.I?.CheckStatistics(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFocusTypeCountStatistics(FocusType focusType)
    {
        StatisticsData data = Data;
        if (data == null) return;
        var field = typeof(StatisticsData).GetField(focusType + "FocusCount");
        field.SetValue(data, (int)field.GetValue(data) + 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStatisticsDurations(FocusType focusType)
    {
        StatisticsData data = Data;
        if (data == null) return;
        float minutes = CurrentFocusSeconds / 60f;
        var field = typeof(StatisticsData).GetField(focusType + "FocusDuration");
        field.SetValue(data, (float)field.GetValue(data) + minutes);
        data.AverageDailyFocus = data.TotalFocusDuration / Math.Max(1, data.TotalDayOfFocus);
        CurrentFocusSeconds = 0f;
    }
}

public class AchievementInfo
{
    public string Title;
    public Sprite AchievementSprite;
}

/// <summary>One AchievementInfo per Achievement, in enum order.</summary>
public class AchievementContainerData
{
    public List<AchievementInfo> AchievementInfos = new List<AchievementInfo>();

    public AchievementContainerData()
    {
        foreach (Achievement achievement in Enum.GetValues(typeof(Achievement))) AchievementInfos.Add(new AchievementInfo { Title = achievement.ToString() });
    }
}

public class AchievementManager : MonoSingleton<AchievementManager>
{
    public AchievementContainerData AchievementContainer { get; } = new AchievementContainerData();
    private readonly HashSet<Achievement> _unlocked = new HashSet<Achievement>();

    public void UnlockAchievement(Achievement achievement) => _unlocked.Add(achievement);

    /// <summary>Unlocks each achievement the statistics have reached.</summary>
    public void CheckStatistics(StatisticsData data)
    {
        if (data.TotalSessionCount >= 1) UnlockAchievement(Achievement.FirstFocus);
        if (data.ToDoCompleted >= 1) UnlockAchievement(Achievement.FirstTodo);
        if (data.CurrentStreak >= 3) UnlockAchievement(Achievement.ThreeDayStreak);
        if (data.TotalCompleteSessions >= 10) UnlockAchievement(Achievement.TenSessions);
    }

    public bool GetAchievement(Achievement achievement) => _unlocked.Contains(achievement);
}

/// <summary>The pomodoro timer: study and break phases that count toward the statistics.</summary>
public class PomodoroController : MonoSingleton<PomodoroController>
{
    public Sprite PomoSprite;
    private Sprite _breakBgSprite;
    public float RemainingSeconds;
    public float StudyMinutes = 25f, BreakMinutes = 5f;

    public PomodoroType PomodoroType { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    public bool IsPaused { get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = true;

    private void Update()
    {
        if (IsPaused || RemainingSeconds <= 0f) return;
        RemainingSeconds -= Time.deltaTime;
        if (PomodoroType == PomodoroType.Study) MonoSingleton<StatisticManager>.I?.UpdatePomodoroTime();
        if (RemainingSeconds > 0f) return;
        IsPaused = true;
        if (PomodoroType == PomodoroType.Study) MonoSingleton<StatisticManager>.I?.UpdateFocusStatistics();
    }

    /// <summary>The Start button: a study pomodoro of the set length.</summary>
    public void ButtonStartStudy() => Begin(PomodoroType.Study, StudyMinutes);

    /// <summary>The Break button: a break of the set length.</summary>
    public void ButtonStartBreak() => Begin(PomodoroType.Break, BreakMinutes);

    private void Begin(PomodoroType type, float minutes)
    {
        PomodoroType = type;
        RemainingSeconds = minutes * 60f;
        IsPaused = false;
    }
}

/// <summary>The local player's focus activity (reading, writing, ...) at a focus spot.</summary>
public class PlayerFocusController : NetworkBehaviour
{
    public FocusType FocusType;
    private bool _isFocus;

    public bool IsFocus
    {
        get => _isFocus;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            if (_isFocus == value) return;
            _isFocus = value;
            StatisticManager statistics = MonoSingleton<StatisticManager>.I;
            if (statistics == null) return;
            if (value) statistics.UpdateFocusTypeCountStatistics(FocusType);
            else
            {
                statistics.UpdateStatisticsDurations(FocusType);
                statistics.UpdateFocusStatistics();
            }
        }
    }

    private void Update()
    {
        if (_isFocus && MonoSingleton<StatisticManager>.I != null) MonoSingleton<StatisticManager>.I.CurrentFocusSeconds += Time.deltaTime;
    }

    /// <summary>Whether the player may focus where they stand (the task manager's free-focus check: not in the lake).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsFocusable()
    {
        TaskManager tasks = MonoSingleton<TaskManager>.I;
        return tasks != null && tasks.IsReadyForFreeFocus();
    }

    /// <summary>The HUD's focus button: starts focusing here if the game allows it, or ends the focus.</summary>
    public void ButtonFocus()
    {
        if (IsFocus)
        {
            IsFocus = false;
            Debug.Log("Focus ended.");
        }
        else if (IsFocusable())
        {
            IsFocus = true;
            Debug.Log("Focus started (" + FocusType + ").");
        }
        else Debug.Log("You can't focus here.");
    }
}

public class ToDoItemController : MonoBehaviour
{
    public bool IsDone;
}

public class TodoController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleTodo(ToDoItemController item)
    {
        if (item == null) return;
        item.IsDone = !item.IsDone;
        StatisticsData data = MonoSingleton<DataManager>.I?.StatisticsData;
        if (data == null || !item.IsDone) return;
        data.ToDoCompleted++;
        MonoSingleton<AchievementManager>.I?.CheckStatistics(data);
    }
}
