// Stand-in for the game's avatar customization classes (CustomizationUIController, CustomizationData, CustomizationDataIDs3, ShapeAndColorsData, PlayerDataZip and their enums): three saved outfit slots.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using TMPro;
using UnityEngine;

/// <summary>
/// The player data holds three outfit slots, three names and a selected index, and the current-slot
/// property indexes the slot list directly, so the index has to stay in range; slot selection
/// clamps it. Outfits move between the saved form and the worn form by copying every part, so
/// editing one never changes the other's lists. The screen edits a private copy of the worn outfit
/// and marks it changed when a part is picked. Only on close is that copy written into the selected
/// slot, the worn outfit and the save, while selecting a slot discards it. A rename keeps the old
/// name when the input is blank and stores it trimmed otherwise.
/// </summary>
public enum AppearanceType
{
    Body,
    Eyes,
    Hair,
    Mouth
}

public enum OutfitType
{
    Hat,
    Top,
    Bottom,
    Shoes
}

public enum CustomizationPageType
{
    Avatar,
    AvatarStyles
}

public enum CustomizationType
{
    Appearance,
    Outfit
}

public class ShapeAndColorsData
{
    public int ShapeIndex;
    public List<int> ColorIndexes = new List<int>();

    public ShapeAndColorsData()
    {
    }

    public ShapeAndColorsData(int shapeIndex, List<int> colorIndexes)
    {
        ShapeIndex = shapeIndex;
        ColorIndexes = new List<int>(colorIndexes ?? new List<int>());
    }

    internal ShapeAndColorsData Copy() => new ShapeAndColorsData(ShapeIndex, ColorIndexes);
}

/// <summary>One outfit as saved: a shape and colours for every appearance part and outfit piece.</summary>
public class CustomizationDataIDs3
{
    public bool IsFullBody;
    public Dictionary<AppearanceType, ShapeAndColorsData> AppearanceToShapeAndColors;
    public Dictionary<OutfitType, ShapeAndColorsData> OutfitToShapeAndColors;

    public CustomizationDataIDs3()
    {
        AppearanceToShapeAndColors = Enum.GetValues(typeof(AppearanceType)).Cast<AppearanceType>().ToDictionary(t => t, t => new ShapeAndColorsData());
        OutfitToShapeAndColors = Enum.GetValues(typeof(OutfitType)).Cast<OutfitType>().ToDictionary(t => t, t => new ShapeAndColorsData());
    }

    public CustomizationDataIDs3(CustomizationData data)
    {
        IsFullBody = data.IsFullBody;
        AppearanceToShapeAndColors = data.AppearanceToShapeAndColors.ToDictionary(p => p.Key, p => p.Value.Copy());
        OutfitToShapeAndColors = data.OutfitToShapeAndColors.ToDictionary(p => p.Key, p => p.Value.Copy());
    }
}

/// <summary>The outfit the avatar wears.</summary>
public class CustomizationData
{
    public bool IsFullBody;
    public Dictionary<AppearanceType, ShapeAndColorsData> AppearanceToShapeAndColors;
    public Dictionary<OutfitType, ShapeAndColorsData> OutfitToShapeAndColors;

    public CustomizationData() : this(new CustomizationDataIDs3())
    {
    }

    public CustomizationData(CustomizationDataIDs3 data)
    {
        data = data ?? new CustomizationDataIDs3();
        IsFullBody = data.IsFullBody;
        AppearanceToShapeAndColors = data.AppearanceToShapeAndColors.ToDictionary(p => p.Key, p => p.Value.Copy());
        OutfitToShapeAndColors = data.OutfitToShapeAndColors.ToDictionary(p => p.Key, p => p.Value.Copy());
    }

    public CustomizationData(CustomizationData data)
    {
        IsFullBody = data.IsFullBody;
        AppearanceToShapeAndColors = data.AppearanceToShapeAndColors.ToDictionary(p => p.Key, p => p.Value.Copy());
        OutfitToShapeAndColors = data.OutfitToShapeAndColors.ToDictionary(p => p.Key, p => p.Value.Copy());
    }
}

/// <summary>The saved player state kept in the zipped save: the three outfit slots, their names, and bait counts.</summary>
public class PlayerDataZip
{
    public List<CustomizationDataIDs3> CustomizationDataIDs = new List<CustomizationDataIDs3> { new CustomizationDataIDs3(), new CustomizationDataIDs3(), new CustomizationDataIDs3() };
    public List<string> StyleNames = new List<string> { "Style 1", "Style 2", "Style 3" };
    public int SelectedStyleIndex;
    public List<int> BaitCounts = new List<int> { 0, 0, 0 };

    [JsonIgnore]
    public CustomizationDataIDs3 CurrentCustomizationDataIDs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => CustomizationDataIDs[SelectedStyleIndex];
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => CustomizationDataIDs[SelectedStyleIndex] = value;
    }
}

/// <summary>The avatar screen: edit the worn outfit and pick, name and save one of the outfit slots.</summary>
public class CustomizationUIController : MonoSingleton<CustomizationUIController>
{
    public CustomizationPageType CustomizationPageType;
    public bool IsAnyCustomize;
    public GameObject _avatarPanel;
    public GameObject _styleDropdownPanel;
    public List<TextMeshProUGUI> _styleTexts = new List<TextMeshProUGUI>();
    public List<GameObject> _styleSelectedBgs = new List<GameObject>();
    public TMP_InputField _styleNameInputField;
    public TextMeshProUGUI _styleNumText;
    public GameObject _styleNamingTooltip;
    private CustomizationData _customizationData;
    private bool _isStyleChanged;
    private CustomizationType _customizationType;
    private int _groupIndex;

    private static DataManager Data => MonoSingleton<DataManager>.I;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonOpenCustomizationUI()
    {
        CustomizationPageType = CustomizationPageType.AvatarStyles;
        IsAnyCustomize = true;
        _customizationData = new CustomizationData(Data.CustomizationData);
        _isStyleChanged = false;
        if (_avatarPanel != null) _avatarPanel.SetActive(true);
        InitStyleDropdown();
        SetGroupUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitStyleDropdown()
    {
        PlayerDataZip zip = Data.PlayerDataZip;
        for (int i = 0; i < _styleTexts.Count && i < zip.StyleNames.Count; i++) _styleTexts[i].text = zip.StyleNames[i];
        for (int i = 0; i < _styleSelectedBgs.Count; i++) _styleSelectedBgs[i].SetActive(i == zip.SelectedStyleIndex);
        if (_styleNumText != null) _styleNumText.text = (zip.SelectedStyleIndex + 1).ToString();
        if (_styleNameInputField != null) _styleNameInputField.SetTextWithoutNotify(zip.StyleNames[zip.SelectedStyleIndex]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonSelectStyle(int styleIndex)
    {
        PlayerDataZip zip = Data.PlayerDataZip;
        zip.SelectedStyleIndex = Mathf.Clamp(styleIndex, 0, zip.CustomizationDataIDs.Count - 1);
        Data.CustomizationData = new CustomizationData(zip.CurrentCustomizationDataIDs);
        _customizationData = new CustomizationData(Data.CustomizationData);
        _isStyleChanged = false;
        Data.SavePlayerZipData();
        SetCharacter();
        InitStyleDropdown();
    }

    /// <summary>Closes the avatar screen, saving an edited outfit into the selected slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseAvatarPanel(bool notFromStyleChanged)
    {
        if (_isStyleChanged && _customizationData != null)
        {
            Data.PlayerDataZip.CurrentCustomizationDataIDs = new CustomizationDataIDs3(_customizationData);
            Data.CustomizationData = new CustomizationData(_customizationData);
            Data.SavePlayerZipData();
            SetCharacter();
        }
        _isStyleChanged = false;
        IsAnyCustomize = false;
    }

    /// <summary>The avatar screen's Close button: closes the edit, then leaves the screen.</summary>
    public void ButtonCloseAvatarPanel()
    {
        CloseAvatarPanel(true);
        if (_avatarPanel != null) _avatarPanel.SetActive(false);
    }

    /// <summary>Puts the lemonade-stand hat on the worn outfit and saves it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLemonadeHat()
    {
        CustomizationDataIDs3 ids = Data.PlayerDataZip.CurrentCustomizationDataIDs;
        ids.OutfitToShapeAndColors[OutfitType.Hat] = new ShapeAndColorsData(1, new List<int> { 0 });
        Data.PlayerDataZip.CurrentCustomizationDataIDs = ids;
        Data.CustomizationData = new CustomizationData(ids);
        Data.SavePlayerZipData();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeselectStyleInputField(string styleName)
    {
        PlayerDataZip zip = Data.PlayerDataZip;
        if (!string.IsNullOrWhiteSpace(styleName)) zip.StyleNames[zip.SelectedStyleIndex] = styleName.Trim();
        Data.SavePlayerZipData();
        InitStyleDropdown();
    }

    /// <summary>Changes one part of the outfit being edited.</summary>
    public void SelectPart(CustomizationType type, int groupIndex, int shapeIndex)
    {
        _customizationType = type;
        _groupIndex = groupIndex;
        var part = new ShapeAndColorsData(shapeIndex, new List<int> { 0 });
        if (type == CustomizationType.Appearance) _customizationData.AppearanceToShapeAndColors[(AppearanceType)groupIndex] = part;
        else _customizationData.OutfitToShapeAndColors[(OutfitType)groupIndex] = part;
        _isStyleChanged = true;
        SetPartOptionUI();
        SetCharacter();
    }

    private void ResetUnsavedCustomization(CustomizationType type, int groupIndex)
    {
        _customizationData = new CustomizationData(Data.CustomizationData);
        _isStyleChanged = false;
    }

    private void SetGroupUI()
    {
        SetPartOptionUI();
    }

    private void SetPartOptionUI()
    {
        UpdateCustomizationCamera();
    }

    private void PointerExitStyleNaming()
    {
        if (_styleNamingTooltip != null) _styleNamingTooltip.SetActive(false);
    }

    private void SetCharacter()
    {
        NetworkSingleton<TextChannelManager>.I?.MainCustomizationController?.ApplyCustomization(_customizationData ?? Data.CustomizationData);
    }

    private void UpdateCustomizationCamera()
    {
    }

    /// <summary>Waits a frame for the avatar to update, then takes the slot's thumbnail (a renderer's work: nothing to take here).</summary>
    private IEnumerator WaitAndCapture()
    {
        yield return null;
    }
}
