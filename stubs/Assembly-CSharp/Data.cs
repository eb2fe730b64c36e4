// Stand-in for the game's save data classes (DataManager, PlayerData, BanData, SettingsData, IntList, ConstData, JournalData2): kept in memory and saved as JSON files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using UnityEngine;

public static class ConstData
{
    public static string Version = "1.0.0";
}

public class BanData
{
    public List<string> BanServerPlayers = new List<string>();
    public List<string> BanServerPlayerNicks = new List<string>();
}

public class SettingsData
{
    public float SweepDuration = 600f;
    public bool PushToTalk;
    public bool VoiceChat = true;
}

public class IntList
{
    public List<int> Ints = new List<int>();
}

public class JournalData2
{
    public int Feel;
    public DateTime Time;
    public string Text;
}

public class PlayerData
{
    public string Name = string.Empty;
    public string DateOfBirth = string.Empty;
    public string HoroscopeSign = string.Empty;
    public string Location = string.Empty;
    public string AreaOfStudy = string.Empty;
    public string FavoriteQuote = string.Empty;
    public int IDCardColorIndex;
    public bool IsGold;
    public List<JournalData2> JournalDatas2 = new List<JournalData2>();

    /// <summary>The ID card as sent to the other players; each text is cut to 1000 characters.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerIDInfo GetPlayerIdInfo()
    {
        return new PlayerIDInfo
        {
            Name = ToCardText(Name, 1000),
            DateOfBirth = ToCardText(DateOfBirth, 1000),
            HoroscopeSign = ToCardText(HoroscopeSign, 1000),
            Location = ToCardText(Location, 1000),
            AreaOfStudy = ToCardText(AreaOfStudy, 1000),
            FavoriteQuote = ToCardText(FavoriteQuote, 1000),
            IDCardColorIndex = IDCardColorIndex,
            IsGold = IsGold
        };
    }

    private static byte[] ToCardText(string text, int maxCharacters)
    {
        text = text ?? string.Empty;
        if (text.Length > maxCharacters) text = text.Substring(0, maxCharacters);
        return Encoding.Unicode.GetBytes(text);
    }
}

public class DataManager : MonoSingleton<DataManager>
{
    /// <summary>Folder the game saves into (set by the host before the scene starts).</summary>
    public static string SaveFolder = Path.Combine(Path.GetTempPath(), "game-save");

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

    public PlayerData PlayerData;
    public PlayerDataZip PlayerDataZip;
    public BanData BanData;
    public SettingsData SettingsData;
    public CustomizationData CustomizationData;
    public StatisticsData StatisticsData;
    /// <summary>Seconds since the last autosave.</summary>
    public float saveTimer;
    public float AutosaveSeconds = 60f;

    protected override void Awake()
    {
        base.Awake();
        PlayerData = Load<PlayerData>("PlayerData");
        PlayerDataZip = Load<PlayerDataZip>("PlayerDataZip");
        BanData = Load<BanData>("BanData");
        SettingsData = Load<SettingsData>("SettingsData");
        StatisticsData = Load<StatisticsData>("StatisticsData");
        CustomizationData = new CustomizationData(PlayerDataZip.CurrentCustomizationDataIDs);
    }

    private void Update()
    {
        saveTimer += Time.deltaTime;
        if (saveTimer < AutosaveSeconds) return;
        saveTimer = 0f;
        SavePlayerData();
        SavePlayerZipData();
        SavePlayerStatistics();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveBanData() => Save("BanData", BanData);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerData() => Save("PlayerData", PlayerData);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerZipData() => Save("PlayerDataZip", PlayerDataZip);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerStatistics() => Save("StatisticsData", StatisticsData);

    private static string PathOf(string name) => Path.Combine(SaveFolder, name + ".json");

    private static T Load<T>(string name) where T : new()
    {
        string path = PathOf(name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) ?? new T() : new T();
    }

    private static void Save<T>(string name, T value)
    {
        Directory.CreateDirectory(SaveFolder);
        File.WriteAllText(PathOf(name), JsonSerializer.Serialize(value, JsonOptions));
    }
}
