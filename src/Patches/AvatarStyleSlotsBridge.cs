/*
 * Extends the customization screen's style dropdown from three rows to nine by cloning the third
 * row. The six extra slots live only here, as serialized strings in a separate store file that is
 * loaded lazily on first use, with a one-time import from an older settings file. While one of
 * those slots is live, the game's native style data is captured in a snapshot and written back
 * when the slot is left. Outfit writes that the game attempts meanwhile are either stored in the
 * extended slot or dropped, depending on the write-guard policy. All state is static, so it is
 * shared by every controller instance. Disk writes can be grouped in a persist batch so that a
 * multi-step selection saves once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Compatibility model for up to nine avatar save slots.
//
// Slots 1-3 remain the game's CurrentCustomizationDataIDs. Slots 4-9 are
// GalsaVia's external payloads, kept in their own store file. One live
// CustomizationUIController shows only one of them at a time.
//
// While an extended slot is active, the native slot that was selected before
// is held as a snapshot and restored to the game's data, so vanilla slots 1-3
// are not overwritten by the extended editor.
//
// Lifecycle:
//   CustomizationUIController.Init - clones the vanilla slot-3 row once for
//                                    each extended slot.
//   User clicks extended slot     - saves the departing slot, snapshots the
//                                    native slot, loads the slot payload and
//                                    shows it in the editor.
//   User clicks slots 1-3         - saves the extended payload, restores the
//                                    native snapshot and hands navigation back
//                                    to the game.
namespace GalsaVia.QoLTweaks.Patches;

internal static class AvatarStyleSlotsBridge
{
    /// <summary>
    /// Slot indices are zero-based throughout: 0-2 are native and 3-8 are extended. Extended slots
    /// sit in the arrays at slot minus NativeSlotCount, so slot 5 uses index 2. User-facing text
    /// always adds one, so slot 5 is shown as style 6.
    /// </summary>
    internal const int NativeSlotCount = 3;
    internal const int TotalSlotCount = 9;
    /// <summary>
    /// Written as the first field of every payload. Deserialize rejects any payload whose first
    /// field differs.
    /// </summary>
    private const string PayloadVersion = "BSAS1";
    /// <summary>
    /// Cloned rows get this prefix plus their display number. A later Init can then find and reuse
    /// them, and disabling can walk up to each clone's root.
    /// </summary>
    private const string RowMarkerPrefix = "GalsaVia_StyleSlot_";
    /// <summary>
    /// Must equal TotalSlotCount minus NativeSlotCount. It sizes the name and payload arrays and
    /// the store load.
    /// </summary>
    private const int ExtendedSlotCount = 6;

    /// <summary>
    /// Reflection handles on private controller members. AccessTools yields null for a member it
    /// cannot find, and most uses below go through null-conditional access, so a missing member
    /// turns that step into a no-op.
    /// </summary>
    private static readonly FieldInfo StyleDropdownPanelField = AccessTools.Field(
        typeof(CustomizationUIController), "_styleDropdownPanel");
    private static readonly FieldInfo StyleTextsField = AccessTools.Field(
        typeof(CustomizationUIController), "_styleTexts");
    private static readonly FieldInfo StyleSelectedBgsField = AccessTools.Field(
        typeof(CustomizationUIController), "_styleSelectedBgs");
    private static readonly FieldInfo StyleNameInputField = AccessTools.Field(
        typeof(CustomizationUIController), "_styleNameInputField");
    private static readonly FieldInfo StyleNumTextField = AccessTools.Field(
        typeof(CustomizationUIController), "_styleNumText");
    private static readonly FieldInfo CustomizationDataField = AccessTools.Field(
        typeof(CustomizationUIController), "_customizationData");
    private static readonly FieldInfo IsStyleChangedField = AccessTools.Field(
        typeof(CustomizationUIController), "_isStyleChanged");
    private static readonly FieldInfo CustomizationTypeField = AccessTools.Field(
        typeof(CustomizationUIController), "_customizationType");
    private static readonly FieldInfo GroupIndexField = AccessTools.Field(
        typeof(CustomizationUIController), "_groupIndex");
    private static readonly MethodInfo ResetUnsavedCustomizationMethod = AccessTools.Method(
        typeof(CustomizationUIController), "ResetUnsavedCustomization");
    private static readonly MethodInfo SetGroupUiMethod = AccessTools.Method(
        typeof(CustomizationUIController), "SetGroupUI");
    private static readonly MethodInfo PointerExitStyleNamingMethod = AccessTools.Method(
        typeof(CustomizationUIController), "PointerExitStyleNaming");
    private static readonly MethodInfo SetPartOptionUiMethod = AccessTools.Method(
        typeof(CustomizationUIController), "SetPartOptionUI");
    private static readonly MethodInfo SetCharacterMethod = AccessTools.Method(
        typeof(CustomizationUIController), "SetCharacter");
    private static readonly MethodInfo UpdateCustomizationCameraMethod = AccessTools.Method(
        typeof(CustomizationUIController), "UpdateCustomizationCamera");
    private static readonly MethodInfo WaitAndCaptureMethod = AccessTools.Method(
        typeof(CustomizationUIController), "WaitAndCapture");

    /// <summary>
    /// Set once per session before loading is attempted, so a failed load is not retried.
    /// </summary>
    private static bool _storeLoaded;
    /// <summary>
    /// While false, PersistStore returns without writing, so the files on disk are left as they
    /// are.
    /// </summary>
    private static bool _storeWritable;
    private static string _storePath;
    private static string _legacyConfigHash;
    private static bool _readOnlyNoticeShown;
    /// <summary>
    /// Persisted selection, -1 for a native slot. It can differ from _activeExtendedSlot, which
    /// tracks what the live editor is showing.
    /// </summary>
    private static int _selectedSlot = -1;
    private static readonly string[] SlotNames = new string[ExtendedSlotCount];
    private static readonly string[] SlotPayloads = new string[ExtendedSlotCount];
    /// <summary>
    /// Keyed by zero-based slot 3-8. ExtendDropdown fills these, and DisableAndRestoreVanilla
    /// clears them.
    /// </summary>
    private static readonly Dictionary<int, TextMeshProUGUI> RowTexts = new Dictionary<int, TextMeshProUGUI>();
    private static readonly Dictionary<int, GameObject> RowSelectedBgs = new Dictionary<int, GameObject>();

    private static CustomizationUIController _lastController;
    /// <summary>
    /// -1 while a native slot is shown; otherwise 3-8.
    /// </summary>
    private static int _activeExtendedSlot = -1;
    /// <summary>
    /// Copy of the game's current style IDs, taken when moving from a native slot to an extended
    /// one. RestoreNativeSlotSnapshot writes it back.
    /// </summary>
    private static CustomizationDataIDs3 _nativeSlotSnapshot;
    private static int _nativeSlotSnapshotIndex = -1;
    /// <summary>
    /// True only while this class itself reads or writes the game's native slot data. It is passed
    /// to the write-guard policy so those accesses are told apart from the game's own.
    /// </summary>
    private static bool _ownNativeWrite;
    private static bool _loggedRedirect;
    private static bool _loggedBlockedWrite;
    /// <summary>
    /// Re-entrancy guard for SaveExtendedClose, cleared in its finally block.
    /// </summary>
    private static bool _closingExtendedSlot;
    /// <summary>
    /// Nesting depth of BeginPersistBatch/EndPersistBatch. While it is above zero, saves are
    /// deferred and only _persistPending is set.
    /// </summary>
    private static int _persistBatchDepth;
    private static bool _persistPending;
    /// <summary>
    /// IDs of the live extended slot, handed out by TryReadWornSlot. Set on selection and on each
    /// save to the active slot; cleared when returning to a native slot.
    /// </summary>
    private static CustomizationDataIDs3 _wornSlotIds;
    private static int _wornReadScope;

    // Outfit-system writers that legitimately replace slots 1-3's worn-outfit
    // payload. Scoped once over each named native operation; a
    // synchronization-only SetCustomizationData cannot open this scope.
    private static int _nativeWriterScope;

    /// <summary>
    /// The scope counters nest. Each Exit stops at zero, so an unmatched exit cannot drive a
    /// counter negative.
    /// </summary>
    internal static void EnterNativeWriterScope() => _nativeWriterScope++;

    internal static void ExitNativeWriterScope()
    {
        if (_nativeWriterScope > 0) _nativeWriterScope--;
    }

    // "Which style is this player wearing?" - the outfit-slot menu's
    // read-back after a PlayerDataZip refresh.
    internal static void EnterWornReadScope() => _wornReadScope++;

    internal static void ExitWornReadScope()
    {
        if (_wornReadScope > 0) _wornReadScope--;
    }

    // The read-back asks "which style is this player wearing?" — when an
    // extended slot is live the answer is the payload behind
    // DataManager.CustomizationData, not the unchanged vanilla slot 3.
    internal static bool TryReadWornSlot(out CustomizationDataIDs3 ids)
    {
        // The out value is set even when the method returns false. True needs three things: an
        // open read scope, a non-null worn ID set, and the policy's redirect answer for the
        // current slot state.
        ids = _wornSlotIds;
        return _wornReadScope > 0 && ids != null
               && AvatarSlotWriteGuardPolicy.ShouldRedirectNativeWrite(
                   _activeExtendedSlot, NativeSlotCount, TotalSlotCount, _ownNativeWrite);
    }

    /// <summary>
    /// True only for slots 3-8. The -1 native marker fails the first test.
    /// </summary>
    internal static bool IsExtendedActive => _activeExtendedSlot >= NativeSlotCount && _activeExtendedSlot < TotalSlotCount;

    /// <summary>
    /// Returns true when the caller must skip the game's native write. It returns false for a null
    /// value or an Allow decision, which lets the game write normally.
    /// </summary>
    internal static bool TryRedirectNativeWrite(CustomizationDataIDs3 value)
    {
        if (value == null) return false;

        var action = AvatarSlotWriteGuardPolicy.Decide(
            _activeExtendedSlot, NativeSlotCount, TotalSlotCount,
            _ownNativeWrite, _nativeWriterScope > 0);

        switch (action)
        {
            case NativeWriteAction.Allow:
                return false;

            case NativeWriteAction.Block:
                // No write from outside the game's own outfit writers may
                // overwrite vanilla slots 1-3 while an extended slot is live.
                if (!_loggedBlockedWrite)
                {
                    _loggedBlockedWrite = true;
                    Plugin.Log?.LogWarning($"Avatar style slot {_activeExtendedSlot + 1} is worn, so an outfit write from outside the game's own outfit writers was ignored to keep vanilla slots 1-3 unchanged (logged once per session).");
                }
                return true;

            // Every action other than Allow or Block. The value is saved into the live extended
            // slot, and true is returned even if that save throws, so the native slots are never
            // written on this path.
            default:
                try
                {
                    // Loads the store first, so SaveExtendedData writes into loaded arrays and
                    // PersistStore has a path.
                    EnsureSlotStore();
                    // Store a copy in the active extended slot instead of
                    // vanilla slot 3.
                    SaveExtendedData(CloneIds(value), _activeExtendedSlot);
                    if (!_loggedRedirect)
                    {
                        _loggedRedirect = true;
                        Plugin.Log?.LogInfo($"Avatar style slot {_activeExtendedSlot + 1} kept a game outfit change; vanilla slots 1-3 stay untouched.");
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning(
                        $"Avatar style slot {_activeExtendedSlot + 1} could not keep a game outfit change, " +
                        $"so the change was not saved anywhere (vanilla slots 1-3 untouched): {ex.GetType().Name}: {ex.Message}");
                    return true;
                }
        }
    }

    /// <summary>
    /// Loads the slot store once per session. There are three outcomes: a main or backup file loads
    /// and the store becomes writable; a store file exists but cannot be read and the store stays
    /// read-only; or no store file exists and the old settings file is migrated.
    /// </summary>
    private static void EnsureSlotStore() {
        if (_storeLoaded) {
            return;
        }

        // Flags are set before the try block. An exception anywhere below therefore leaves the
        // store loaded-but-read-only for the rest of the session.
        _storeLoaded = true;
        _storeWritable = false;
        _storePath = Path.Combine(Paths.ConfigPath, "com.galsavia.ontogether.qol-avatar-styles.store");

        try {
            if (AvatarSlotStore.TryLoad(
                    _storePath,
                    ExtendedSlotCount,
                    out var selectedSlot,
                    out var legacyConfigHash,
                    out var names,
                    out var payloads,
                    out var loadedFile)) {
                _selectedSlot = selectedSlot;
                Array.Copy(names, SlotNames, ExtendedSlotCount);
                Array.Copy(payloads, SlotPayloads, ExtendedSlotCount);
                _legacyConfigHash = legacyConfigHash;
                _storeWritable = true;
                // TryLoad reports which file it actually read. A path other than the main one,
                // compared case-insensitively, means a backup was used.
                var recoveredFromBackup = !string.Equals(
                    loadedFile, _storePath, StringComparison.OrdinalIgnoreCase);
                if (recoveredFromBackup) {
                    Plugin.Log?.LogWarning($"Avatar styles 4-9 were restored from the backup {Path.GetFileName(loadedFile)} because the main file was missing or incomplete.");
                }

                // Rewrites the store when the main file had to be rebuilt from a backup, or when
                // reconciliation changed the in-memory slots or the recorded hash.
                var rewriteRecovery = ReconcileLegacyConfig(loadedFile);
                if (recoveredFromBackup || rewriteRecovery) {
                    PersistStore();
                }

                return;
            }

            // Reached when loading fails. Leaving _storeWritable false keeps any later save from
            // replacing files that could not be read.
            if (AvatarSlotStore.AnyFileExists(_storePath)) {
                Plugin.Log?.LogWarning("Avatar styles 4-9 storage exists but could not be read. Slot changes this session are not saved, so the files on disk stay untouched.");
                return;
            }

            // Reached only when no store file of any kind exists.
            MigrateFromLegacyConfig();
        } catch (Exception ex) {
            Plugin.Log?.LogWarning($"Avatar styles 4-9 storage could not be read: {ex.GetType().Name}. Slot changes this session are not saved, so the files on disk stay untouched.");
        }
    }

    /// <summary>
    /// Starts all six slots empty, so a missing old file still yields a writable, empty store. The
    /// old file itself is only read.
    /// </summary>
    private static void MigrateFromLegacyConfig() {
        for (var i = 0; i < ExtendedSlotCount; i++) {
            SlotNames[i] = string.Empty;
            SlotPayloads[i] = string.Empty;
        }

        // No old file: the recorded hash becomes empty and the store is writable.
        if (!TryReadLegacyConfig(out var selectedSlot, out var names, out var payloads)) {
            _legacyConfigHash = string.Empty;
            _storeWritable = true;
            return;
        }

        _selectedSlot = selectedSlot;
        Array.Copy(names, SlotNames, ExtendedSlotCount);
        Array.Copy(payloads, SlotPayloads, ExtendedSlotCount);
        // Recording the hash of what was imported lets ReconcileLegacyConfig, in later sessions,
        // tell whether the old file has been edited since.
        _legacyConfigHash = LegacyConfigReimportPolicy.ContentHash(names, payloads);
        _storeWritable = true;

        if (PersistStore()) {
            Plugin.Log?.LogInfo("Avatar styles 4-9 moved to crash-safe storage; the old settings file was left untouched.");
        }
    }

    /// <summary>
    /// Returns false only when the old file is missing. Even then the out arrays are allocated at
    /// full length, holding nulls.
    /// </summary>
    private static bool TryReadLegacyConfig(
        out int selectedSlot,
        out string[] names,
        out string[] payloads) {
        selectedSlot = -1;
        names = new string[ExtendedSlotCount];
        payloads = new string[ExtendedSlotCount];

        var legacyPath = Path.Combine(Paths.ConfigPath, "com.galsavia.ontogether.qol-avatar-styles.cfg");
        if (!File.Exists(legacyPath)) {
            return false;
        }

        // Read the original keys with saving disabled, so the old file is
        // never rewritten.
        var legacy = new ConfigFile(legacyPath, false) { SaveOnConfigSet = false };
        selectedSlot = legacy.Bind("State", "SelectedExtendedSlot", -1,
            "Last selected GalsaVia avatar style slot. -1 means a vanilla slot is active.").Value;

        // Maps zero-based slots to one-based section names: slot 3 reads section "Style 4" into
        // index 0, and slot 8 reads "Style 9" into index 5.
        for (var slot = NativeSlotCount; slot < TotalSlotCount; slot++) {
            var index = slot - NativeSlotCount;
            names[index] = legacy.Bind("Style " + (slot + 1), "Name", string.Empty,
                "Display name for GalsaVia avatar style slot " + (slot + 1) + ".").Value ?? string.Empty;
            payloads[index] = legacy.Bind("Style " + (slot + 1), "Payload", string.Empty,
                "Versioned avatar customization payload. Managed by GalsaVia QoL.").Value ?? string.Empty;
        }

        return true;
    }

    // Handles edits made to the old settings file after migration. Each newly
    // observed content is imported once; the stored source hash prevents that
    // import from repeating over later saves.
    private static bool ReconcileLegacyConfig(string loadedFile) {
        string currentHash = null;
        var legacySelectedSlot = -1;
        string[] legacyNames = null, legacyPayloads = null;

        try {
            if (TryReadLegacyConfig(out legacySelectedSlot, out legacyNames, out legacyPayloads)) {
                currentHash = LegacyConfigReimportPolicy.ContentHash(legacyNames, legacyPayloads);
            }
        }
        catch (Exception ex) {
            Plugin.Log?.LogWarning($"Avatar styles 4-9: the old settings file could not be read, so it was not compared with the saved slots this session: {ex.GetType().Name}: {ex.Message}");
            return false;
        }

        // Whether the old file holds any payload is decided by the policy helper over the values
        // just read.
        var usable = legacyPayloads != null && LegacyConfigReimportPolicy.HasAnyPayload(legacyPayloads);
        var action = LegacyConfigReimportPolicy.Decide(
            recordedHash: _legacyConfigHash,
            currentHash: currentHash,
            legacyHasAnyPayload: usable);

        switch (action)
        {
            case LegacyConfigAction.RecordHash:
                // Only the recorded hash changes; the slots themselves are kept. A null current
                // hash is stored as empty.
                _legacyConfigHash = currentHash ?? string.Empty;
                return true;

            case LegacyConfigAction.Reimport:
                string recovered;
                try
                {
                    // The current store is copied aside before anything is overwritten. If that
                    // copy throws, the method returns false and the slots stay as loaded.
                    recovered = AvatarSlotStore.BackupBeforeReimport(_storePath, loadedFile, DateTime.Now);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"Avatar styles 4-9: the old settings file changed, but the current slots could not be copied aside ({ex.GetType().Name}: {ex.Message}), so it was not re-imported this session. The saved slots are unchanged.");
                    return false;
                }

                // The import replaces all six names and payloads as well as the selection. The
                // arrays came from TryReadLegacyConfig at full length.
                _selectedSlot = legacySelectedSlot;
                Array.Copy(legacyNames, SlotNames, ExtendedSlotCount);
                Array.Copy(legacyPayloads, SlotPayloads, ExtendedSlotCount);
                _legacyConfigHash = currentHash;
                Plugin.Log?.LogWarning($"Avatar styles 4-9 were re-imported from the old settings file because it changed since the last import (edits made under a rollback win). The previous slots were copied to {Path.GetFileName(recovered)}.");
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Returns false when there is no path or the store is read-only. Inside a batch it only marks
    /// the save as pending and returns true. A failed save keeps memory as is and returns false.
    /// </summary>
    private static bool PersistStore() {
        if (_storePath == null || !_storeWritable) {
            return false;
        }

        if (_persistBatchDepth > 0) {
            _persistPending = true;
            return true;
        }

        try {
            AvatarSlotStore.Save(_storePath, _selectedSlot, _legacyConfigHash, SlotNames, SlotPayloads);
            return true;
        }
        catch (Exception ex) {
            Plugin.Log?.LogWarning($"Avatar styles 4-9 could not be saved: {ex.GetType().Name}: {ex.Message}. The saved file was not replaced; this change stays in memory and is written with the next successful save.");
            return false;
        }
    }

    /// <summary>
    /// Skips the disk write when the selection is unchanged.
    /// </summary>
    private static void SetSelectedSlot(int slot) {
        if (_selectedSlot == slot) {
            return;
        }

        _selectedSlot = slot;
        PersistStore();
    }

    private static void BeginPersistBatch() {
        _persistBatchDepth++;
    }

    /// <summary>
    /// The pending save is flushed once, when the outermost batch ends. For example,
    /// SelectExtended's payload save and selection change produce one file write instead of two.
    /// </summary>
    private static void EndPersistBatch() {
        if (_persistBatchDepth > 0) {
            _persistBatchDepth--;
        }

        if (_persistBatchDepth == 0 && _persistPending) {
            _persistPending = false;
            PersistStore();
        }
    }

    // Clones the vanilla slot-3 row once per extended slot (reusing rows that
    // already exist), grows the panel, and restores a stored extended
    // selection. Does nothing while the feature is disabled.
    internal static void ExtendDropdown(CustomizationUIController controller) {
        // Remembering the controller lets RefreshEnabledState reach it later when the setting
        // changes.
        if (controller == null || Plugin.EnableExtendedAvatarStyles == null || !Plugin.EnableExtendedAvatarStyles.Value) return;

        _lastController = controller;
        EnsureSlotStore();
        // The read-only notice counts as shown only once the toast was delivered.
        if (AvatarSlotStoreNoticePolicy.ShouldShowReadOnlyNotice(
                _storeLoaded, _storeWritable, _readOnlyNoticeShown)
            && Plugin.AddLocalNotificationWithToast(Plugin.FormatGalsaViaWarning(
                    "Avatar styles 4-9 are read-only this session: their saved file could not be read, so nothing on disk was changed and slot edits made now will not be kept. Details are in BepInEx/LogOutput.log.")))
        {
            _readOnlyNoticeShown = true;
        }
        var panel = StyleDropdownPanelField?.GetValue(controller) as GameObject;
        var nativeTexts = StyleTextsField?.GetValue(controller) as List<TextMeshProUGUI>;
        var nativeBgs = StyleSelectedBgsField?.GetValue(controller) as List<GameObject>;
        // Needs at least three native labels and backgrounds plus the panel, because slot 3's
        // entries (index 2) serve as the template.
        if (nativeTexts == null || nativeTexts.Count < NativeSlotCount || nativeBgs == null || nativeBgs.Count < NativeSlotCount || panel == null)
        {
            Plugin.Log?.LogWarning("Avatar Styles 4-9 skipped: the vanilla three-slot dropdown surface was not complete.");
            return;
        }

        // The template is the nearest object that holds both slot 3's label and its background.
        var templateRow = FindSharedRow(nativeTexts[NativeSlotCount - 1].transform, nativeBgs[NativeSlotCount - 1].transform);
        if (templateRow == null || templateRow.transform.parent == null)
        {
            Plugin.Log?.LogWarning("Avatar Styles 4-9 skipped: no safe vanilla style row root was found.");
            return;
        }

        var rowParent = templateRow.transform.parent;
        var addedRows = 0;

        // A row that already carries this slot's marker is reused, so repeated Init calls do not
        // stack duplicates. addedRows counts new clones only, so the panel grows only for those.
        for (var slot = NativeSlotCount; slot < TotalSlotCount; slot++) {
            var markerName = RowMarkerPrefix + (slot + 1);
            var existing = rowParent.Find(markerName);
            var clone = existing != null ? existing.gameObject : UnityEngine.Object.Instantiate(templateRow, rowParent);
            if (existing == null) addedRows++;
            clone.name = markerName;
            // Places the rows directly after the template in slot order. If the template sits at
            // sibling index 2, slot 3 goes to index 3 and slot 8 to index 8.
            clone.transform.SetSiblingIndex(templateRow.transform.GetSiblingIndex() + slot - NativeSlotCount + 1);

            // Replace only the native slot-3 label/background slots on the clone.
            // Do not blanket-disable its other images, which may provide shared
            // row interaction highlights that exist in the live vanilla object.
            var clonedText = FindMatchingText(templateRow, nativeTexts[NativeSlotCount - 1], clone);
            var clonedBg = FindMatchingObject(templateRow, nativeBgs[NativeSlotCount - 1], clone);
            // If the clone's label or background cannot be located, that slot gets no row and is
            // not registered.
            if (clonedText == null || clonedBg == null) {
                UnityEngine.Object.Destroy(clone);
                Plugin.Log?.LogWarning($"Avatar style slot {slot + 1} skipped because its cloned row could not be mapped safely.");
                continue;
            }

            // The number is set before the name, and the name label is excluded from the number
            // search.
            ConfigureRowNumber(clone, clonedText, slot + 1);
            clonedText.text = "- " + GetName(slot);

            // Only the live extended slot's background is shown. While a native slot is active,
            // the value is -1 and matches none.
            clonedBg.SetActive(slot == _activeExtendedSlot);
            ConfigureRowButton(clone, controller, slot);
            RowTexts[slot] = clonedText;
            RowSelectedBgs[slot] = clonedBg;
        }

        ExpandPanelForRows(panel, templateRow, addedRows);

        try
        {
            // Failures here are contained. The session falls back to native, and -1 is persisted,
            // so the next start does not retry the same stored selection.
            RestoreExtendedSelectionIfNeeded(controller, nativeBgs);
        }
        catch (Exception ex)
        {
            _activeExtendedSlot = -1;
            SetSelectedSlot(-1);
            Plugin.Log?.LogWarning($"Avatar Styles 4-9 deferred an invalid saved-slot restore without interrupting CustomizationUI startup: {ex.GetType().Name}: {ex.Message}");
        }
    }

    // Fires when CustomizationUIController finishes Init for a newly opened
    // avatar screen. Surface the outfit-slots discovery note once, and only
    // when the feature is genuinely usable: enabled and with its own rows to
    // select. A failed dropdown clone leaves RowTexts empty, so the note stays
    // silent rather than pointing at slots that do not exist.
    internal static void NotifyAvatarScreenOpened() =>
        Plugin.ShowOutfitSlotsHintOnce(Plugin.EnableExtendedAvatarStyles?.Value == true ? RowTexts.Count : 0);

    // Called when the feature's setting changes. Prefers the last extended
    // controller and falls back to searching the scene for one.
    internal static void RefreshEnabledState()
    {
        // The remembered controller is preferred. A destroyed one compares equal to null under
        // Unity rules, which triggers the scene search.
        var controller = _lastController;
        if (controller == null) controller = UnityEngine.Object.FindFirstObjectByType<CustomizationUIController>();
        if (controller == null) return;

        _lastController = controller;
        if (Plugin.EnableExtendedAvatarStyles is { Value: true })
        {
            ExtendDropdown(controller);
            return;
        }

        DisableAndRestoreVanilla(controller);
    }

    // Feature off: stop presenting extended content and remove cloned extra
    // style rows. Stored payloads and slot names are kept. If an extended
    // slot was selected, return to a valid native slot first so the visible
    // editor is no longer attached to an extended slot.
    private static void DisableAndRestoreVanilla(CustomizationUIController controller)
    {
        if (IsExtendedActive)
        {
            // The game's selected index is clamped to 0-2 before use.
            var native = Mathf.Clamp(MonoSingleton<DataManager>.I.PlayerDataZip.SelectedStyleIndex, 0, NativeSlotCount - 1);
            SelectNativeFromExtended(controller, native);
        }

        var panel = StyleDropdownPanelField?.GetValue(controller) as GameObject;
        var removedRows = 0;
        // Iterates a copy, because the dictionaries are cleared right after the loop.
        foreach (var row in RowTexts.ToArray())
        {
            if (row.Value == null) continue;
            // Walk up to the clone's marker root so the whole cloned row is
            // removed, not just its label.
            var root = row.Value.transform;
            while (root.parent != null && !root.name.StartsWith(RowMarkerPrefix, StringComparison.Ordinal)) root = root.parent;
            if (root.name.StartsWith(RowMarkerPrefix, StringComparison.Ordinal))
            {
                UnityEngine.Object.Destroy(root.gameObject);
                removedRows++;
            }
        }
        RowTexts.Clear();
        RowSelectedBgs.Clear();

        // Shrinks the panel only when no ContentSizeFitter controls it, matching
        // ExpandPanelForRows. A 300-unit panel with 30-unit rows and six rows removed becomes 120;
        // the result never drops below one row height.
        if (panel != null && removedRows > 0)
        {
            var panelRect = panel.GetComponent<RectTransform>();
            if (panelRect != null && panel.GetComponent<ContentSizeFitter>() == null)
            {
                var rowHeight = 0f;
                if (StyleTextsField?.GetValue(controller) is List<TextMeshProUGUI> nativeTexts && nativeTexts.Count >= NativeSlotCount)
                {
                    var nativeBgsList = (List<GameObject>)StyleSelectedBgsField.GetValue(controller);
                    var nativeRow = FindSharedRow(nativeTexts[NativeSlotCount - 1].transform, nativeBgsList[NativeSlotCount - 1].transform);
                    rowHeight = Mathf.Abs(nativeRow?.GetComponent<RectTransform>()?.rect.height ?? 0f);
                }
                if (rowHeight > 1f) panelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(panelRect.rect.height - rowHeight * removedRows, rowHeight));
            }
        }

        // Names and payloads stay in memory and on disk; only the live extended state is dropped.
        _activeExtendedSlot = -1;
        _wornSlotIds = null;
        Plugin.Log?.LogInfo("Avatar preset slots 4-9 disabled; vanilla slots 1-3 restored and QoL preset data retained.");
    }

    /// <summary>
    /// The order matters. The departing slot is saved first, then the native data is captured or
    /// restored, and only then is the target payload loaded. A missing or unreadable payload
    /// becomes a new, default CustomizationDataIDs3.
    /// </summary>
    internal static void SelectExtended(CustomizationUIController controller, int slot) {
        if (controller == null || slot < NativeSlotCount || slot >= TotalSlotCount) {
            return;
        }

        EnsureSlotStore();
        BeginPersistBatch();
        try {
            // Read before any state changes, because SaveDepartingSlot and the steps below depend
            // on which kind of slot is being left.
            var wasNative = !IsExtendedActive;
            SaveDepartingSlot(controller);
            if (wasNative) {
                // Coming from a native slot, the snapshot is taken after SaveDepartingSlot has
                // saved the game data, so it holds the native slot as saved.
                CaptureNativeSlotSnapshot();
            } else {
                // Moving between extended slots keeps the original snapshot and rewrites the
                // native data from it, so nothing the extended editor left in the game's data is
                // taken for the native slot.
                RestoreNativeSlotSnapshot();
            }

            // All highlights are cleared before the active slot changes; the new slot is
            // highlighted after the editor shows it.
            SetAllSelectionBgs(controller, -1);
            _activeExtendedSlot = slot;
            SetSelectedSlot(slot);
            var ids = LoadPayload(slot) ?? new CustomizationDataIDs3();
            _wornSlotIds = ids;
            ApplyToEditor(controller, ids);
            SetAllSelectionBgs(controller, slot);
            UpdateHeader(controller, slot, GetName(slot));
            Plugin.Log?.LogInfo($"Avatar style slot {slot + 1} selected through the GalsaVia compatibility bridge.");
        } catch (Exception ex) {
            Plugin.Log?.LogWarning($"Avatar style slot {slot + 1} selection failed safely: {ex.GetType().Name}: {ex.Message}");
        } finally {
            EndPersistBatch();
        }
    }

    /// <summary>
    /// Returns true when it handled the click and the game's own selection should be skipped. It
    /// returns false when no extended slot is live, when the arguments are invalid, or when the
    /// target differs from the snapshot slot, which leaves the switch to the game. After an
    /// exception it also returns true.
    /// </summary>
    internal static bool SelectNativeFromExtended(CustomizationUIController controller, int slot) {
        if (!IsExtendedActive || controller == null || slot < 0 || slot >= NativeSlotCount) {
            return false;
        }

        BeginPersistBatch();
        try {
            SaveExtended(controller, _activeExtendedSlot);
            RestoreNativeSlotSnapshot();
            SetAllSelectionBgs(controller, -1);
            _activeExtendedSlot = -1;
            _wornSlotIds = null;
            SetSelectedSlot(-1);
            var data = MonoSingleton<DataManager>.I.PlayerDataZip;
            // The slot the snapshot came from is preferred. Otherwise the game's index is used,
            // clamped to 0-2.
            var nativeSlot = _nativeSlotSnapshotIndex >= 0
                ? _nativeSlotSnapshotIndex
                : Mathf.Clamp(data.SelectedStyleIndex, 0, NativeSlotCount - 1);

            // Hand the game and the editor the restored native slot's data
            // and clear the unsaved-change flag.
            var nativeCustomization = new CustomizationData(data.CurrentCustomizationDataIDs);
            // DataManager and the controller each get their own copy, so an edit in the editor
            // does not change the game's current data object.
            MonoSingleton<DataManager>.I.CustomizationData = new CustomizationData(nativeCustomization);
            CustomizationDataField?.SetValue(controller, new CustomizationData(nativeCustomization));
            IsStyleChangedField?.SetValue(controller, false);

            // A different native slot is left to the game's own selection.
            if (slot != nativeSlot) {
                return false;
            }

            // The click targets the restored slot itself, so this code shows it directly.
            ApplyToEditor(controller, data.CurrentCustomizationDataIDs);
            SetAllSelectionBgs(controller, nativeSlot);
            UpdateHeader(controller, nativeSlot, data.StyleNames[nativeSlot]);
            return true;
        } catch (Exception ex) {
            Plugin.Log?.LogWarning($"Returning to vanilla avatar style {slot + 1} failed safely: {ex.GetType().Name}: {ex.Message}");
            return true;
        } finally {
            EndPersistBatch();
        }
    }

    // Close while an extended slot is active: saves the live editor into that
    // slot instead of vanilla slot 3. Returns true when the original Close
    // should be skipped.
    internal static bool SaveExtendedClose(CustomizationUIController controller, bool notFromStyleChanged) {
        // Returns false, letting the game close normally, when no extended slot is live or a close
        // is already in progress. When the editor has no data, it returns true and nothing is
        // saved.
        if (!IsExtendedActive || _closingExtendedSlot || controller == null) {
            return false;
        }

        _closingExtendedSlot = true;
        try {
        var savedIds = CustomizationDataField?.GetValue(controller) as CustomizationData;
        if (savedIds == null) {
            return true;
        }

        // Snapshot immediately. Later UI resets/sends can reuse the same live
        // CustomizationData object, which otherwise changes the external data.
        var externalSaveData = new CustomizationData(savedIds);

        // Commits a pending name edit first. Its PointerExit reaches RenameExtended while the
        // extended slot is live.
        if (notFromStyleChanged) {
            PointerExitStyleNamingMethod?.Invoke(controller, null);
        }

        var type = CustomizationTypeField?.GetValue(controller);
        var groupIndex = GroupIndexField?.GetValue(controller);
        if (type != null && groupIndex != null) {
            // Runs only after the copy above, so discarding unsaved edits on the live object
            // cannot change what gets stored.
            ResetUnsavedCustomizationMethod?.Invoke(controller, new[] { type, groupIndex });
        }
        SetGroupUiMethod?.Invoke(controller, null);

        // Keep memory coherent with the editor, store the extended slot and
        // put the native snapshot back.
        MonoSingleton<DataManager>.I.CustomizationData = new CustomizationData(externalSaveData);
        // The extended slot is saved before the native snapshot is written back, so the game's
        // data ends up holding the native slot again.
        SaveExtendedData(new CustomizationDataIDs3(externalSaveData), _activeExtendedSlot);
        RestoreNativeSlotSnapshot();

        // WaitAndCapture is run as a coroutine on the controller.
        var visual = WaitAndCaptureMethod?.Invoke(controller, null) as System.Collections.IEnumerator;
        if (visual != null) {
            controller.StartCoroutine(visual);
        }

        // Apply the saved look to the live character.
        if (NetworkSingleton<TextChannelManager>.I != null) {
            NetworkSingleton<TextChannelManager>.I.MainCustomizationController.ApplyCustomization(externalSaveData);
        }

        controller.IsAnyCustomize = true;
        // The edit has been saved, so the unsaved-change flag is cleared.
        IsStyleChangedField?.SetValue(controller, false);
        return true;
        } finally { _closingExtendedSlot = false; }
    }

    // Naming fires PointerExit, whose target.StyleName setter saves immediately.
    // Update the external slot name without changing the live slot-3 editor.
    internal static bool RenameExtended(CustomizationUIController controller, string styleName)
    {
        // Returns false while a native slot is live, so the game's own naming applies.
        if (!IsExtendedActive) return false;

        EnsureSlotStore();
        var name = styleName ?? string.Empty;
        // Maps the live slot to its name index, for example slot 4 to index 1. The name is
        // persisted at once.
        SlotNames[_activeExtendedSlot - NativeSlotCount] = name;
        PersistStore();

        if (RowTexts.TryGetValue(_activeExtendedSlot, out var row) && row != null)
        {
            row.text = "- " + name;
        }

        return true;
    }

    /// <summary>
    /// Runs at Init. It only acts when the persisted selection is slot 3-8 and that slot has a
    /// non-blank payload; otherwise the session starts native.
    /// </summary>
    private static void RestoreExtendedSelectionIfNeeded(
        CustomizationUIController controller,
        List<GameObject> nativeBgs) {
        var slot = _selectedSlot;
        if (slot < NativeSlotCount || slot >= TotalSlotCount || string.IsNullOrWhiteSpace(SlotPayloads[slot - NativeSlotCount])) {
            _activeExtendedSlot = -1;
            return;
        }

        // A payload that does not deserialize clears the persisted selection but leaves the
        // payload text in place.
        var ids = LoadPayload(slot);
        if (ids == null) {
            _activeExtendedSlot = -1;
            SetSelectedSlot(-1);
            Plugin.Log?.LogWarning($"Avatar style slot {slot + 1} could not be read at startup; your vanilla slot stays on. Slot {slot + 1}'s saved data was left as it is.");
            return;
        }

        // A stored extended selection survives restarts; the game's currently
        // selected native slot becomes the snapshot.
        CaptureNativeSlotSnapshot();
        _activeExtendedSlot = slot;
        foreach (var bg in nativeBgs) bg?.SetActive(false);
        _wornSlotIds = ids;
        ApplyToEditor(controller, ids);
        SetAllSelectionBgs(controller, slot);
        UpdateHeader(controller, slot, GetName(slot));
    }

    /// <summary>
    /// Leaving an extended slot saves its payload. Leaving a native slot closes the avatar panel
    /// with false and then saves the game's player data.
    /// </summary>
    private static void SaveDepartingSlot(CustomizationUIController controller) {
        if (IsExtendedActive) {
            SaveExtended(controller, _activeExtendedSlot);
            return;
        }

        controller.CloseAvatarPanel(false);
        DataManager.I.SavePlayerZipData();
    }

    /// <summary>
    /// Without player data, the snapshot and its index are cleared, and later restores do nothing.
    /// </summary>
    private static void CaptureNativeSlotSnapshot() {
        var data = MonoSingleton<DataManager>.I?.PlayerDataZip;
        if (data == null) {
            _nativeSlotSnapshot = null;
            _nativeSlotSnapshotIndex = -1;
            return;
        }

        // Reading inside the own-write flag marks this access as the class's own for the write
        // guard.
        _ownNativeWrite = true;
        try {
            // Clamped to 0-2, so the restore always targets a native slot.
            _nativeSlotSnapshotIndex = Mathf.Clamp(data.SelectedStyleIndex, 0, NativeSlotCount - 1);
            _nativeSlotSnapshot = CloneIds(data.CurrentCustomizationDataIDs);
        }
        finally { _ownNativeWrite = false; }
    }

    /// <summary>
    /// A no-op without player data or a snapshot. The snapshot is not cleared after use, so every
    /// later restore writes the same values again.
    /// </summary>
    private static void RestoreNativeSlotSnapshot()
    {
        var data = MonoSingleton<DataManager>.I?.PlayerDataZip;
        if (data == null || _nativeSlotSnapshot == null || _nativeSlotSnapshotIndex < 0)
        {
            return;
        }

        _ownNativeWrite = true;
        try
        {
            data.SelectedStyleIndex = _nativeSlotSnapshotIndex;
            // Clone again so handing a value to the game cannot make the
            // snapshot share mutable dictionaries with save/slot serialization.
            data.CurrentCustomizationDataIDs = CloneIds(_nativeSlotSnapshot);
        }
        finally { _ownNativeWrite = false; }
    }

    /// <summary>
    /// Builds a new object by passing the IDs through CustomizationData and back. Null passes
    /// through as null.
    /// </summary>
    private static CustomizationDataIDs3 CloneIds(CustomizationDataIDs3 source)
        => source == null ? null : new CustomizationDataIDs3(new CustomizationData(source));

    /// <summary>
    /// Stores what the live editor holds. Without editor data, the slot keeps its previous payload.
    /// </summary>
    private static void SaveExtended(CustomizationUIController controller, int slot) {
        var ids = CustomizationDataField?.GetValue(controller) as CustomizationData;
        if (ids == null) {
            return;
        }

        SaveExtendedData(new CustomizationDataIDs3(ids), slot);
    }

    private static void SaveExtendedData(CustomizationDataIDs3 ids, int slot) {
        // Inputs outside slots 3-8 and null IDs are ignored.
        if (ids == null || slot < NativeSlotCount || slot >= TotalSlotCount) return;
        SlotPayloads[slot - NativeSlotCount] = Serialize(ids);
        PersistStore();
        // Only the live slot refreshes the worn IDs, so saving another slot does not change what
        // TryReadWornSlot returns.
        if (slot == _activeExtendedSlot) _wornSlotIds = ids;
    }

    // Renders the editor state without changing vanilla save data. The caller
    // performs that separate replacement from the live controller.
    private static void ApplyToEditor(CustomizationUIController controller, CustomizationDataIDs3 ids) {
        // DataManager and the controller each receive a separate copy built from one converted
        // instance.
        var data = new CustomizationData(ids);
        DataManager.I.CustomizationData = new CustomizationData(data);
        CustomizationDataField?.SetValue(controller, new CustomizationData(data));
        // Marking the style as changed makes the game treat the loaded payload as unsaved editor
        // content.
        IsStyleChangedField?.SetValue(controller, true);

        // Reapply the target editor's original visual/camera methods. This does
        // not call GenerateStyleName, ResetStyle, NotReadyTo..., or Save.
        SetPartOptionUiMethod?.Invoke(controller, null);
        SetCharacterMethod?.Invoke(controller, null);
        UpdateCustomizationCameraMethod?.Invoke(controller, null);
        if (NetworkSingleton<TextChannelManager>.I != null) {
            NetworkSingleton<TextChannelManager>.I.MainCustomizationController.ApplyCustomization(data);
        }
        // Set after the character has been rebuilt.
        controller.IsAnyCustomize = true;
    }

    /// <summary>
    /// Passing -1 clears every highlight. Slots 0-2 light a native row, and 3-8 light a cloned row.
    /// </summary>
    private static void SetAllSelectionBgs(CustomizationUIController controller, int selectedSlot) {
        if (StyleSelectedBgsField?.GetValue(controller) is List<GameObject> native) {
            for (var i = 0; i < native.Count; i++) native[i]?.SetActive(i == selectedSlot);
        }
        foreach (var pair in RowSelectedBgs) pair.Value?.SetActive(pair.Key == selectedSlot);
    }

    private static void UpdateHeader(CustomizationUIController controller, int slot, string name) {
        // The header shows the one-based number, so slot 5 displays 6.
        if (StyleNumTextField?.GetValue(controller) is TextMeshProUGUI numText) numText.text = (slot + 1).ToString(CultureInfo.InvariantCulture);
        if (StyleNameInputField?.GetValue(controller) is TMP_InputField input) input.SetTextWithoutNotify(name ?? string.Empty);
    }

    /// <summary>
    /// The slot must be 3-8. A null name reads as empty.
    /// </summary>
    private static string GetName(int slot) => SlotNames[slot - NativeSlotCount] ?? string.Empty;

    // Replaces the cloned row's click handler so it selects the extended slot.
    private static void ConfigureRowButton(GameObject row, CustomizationUIController controller, int slot) {
        // The button may sit on the row itself or on any child, including inactive ones.
        var button = row.GetComponent<Button>() ?? row.GetComponentInChildren<Button>(true);
        if (button == null) {
            return;
        }

        // A fresh event replaces everything copied from slot 3's button, including listeners set
        // in the editor, so a click on the clone no longer selects slot 3.
        button.onClick = new Button.ButtonClickedEvent();
        // The lambda captures this method's slot parameter, so each row keeps its own slot number.
        button.onClick.AddListener(() => SelectExtended(controller, slot));
    }

    // The clone's text still carries the slot 3 number. The first child text
    // other than the name label that holds a number gets the display number.
    private static void ConfigureRowNumber(GameObject row, TextMeshProUGUI nameText, int displayNumber) {
        // For example, a clone label reading "3 -" trims to "3", parses as a number, and becomes
        // "4". Only the first numeric label is changed.
        foreach (var text in row.GetComponentsInChildren<TextMeshProUGUI>(true)) {
            if (text == nameText) continue;
            var value = (text.text ?? string.Empty).Trim().TrimEnd('-', ' ');
            if (!int.TryParse(value, out _)) continue;
            text.text = displayNumber.ToString(CultureInfo.InvariantCulture);
            return;
        }
    }

    // On the original UI these are separate outer/inner GameObjects for each
    // row. Find their shared nearest parent, not just the first parent of the
    // label; otherwise retargeting/removing it detaches half the row and can
    // leave it permanently hidden.
    private static GameObject FindSharedRow(Transform text, Transform selectedBg) {
        var textAncestors = new HashSet<Transform>();
        for (var transform = text; transform != null; transform = transform.parent) textAncestors.Add(transform);

        for (var transform = selectedBg; transform != null; transform = transform.parent) {
            if (textAncestors.Contains(transform) && transform.GetComponentInChildren<Button>(true) != null) {
                return transform.gameObject;
            }
        }

        return text.parent?.gameObject;
    }

    // Finds the clone's counterpart of a source object by its relative path,
    // falling back to the first child with the same name.
    private static TextMeshProUGUI FindMatchingText(GameObject sourceRoot, TextMeshProUGUI source, GameObject cloneRoot) {
        var relative = GetRelativePath(sourceRoot.transform, source.transform);
        var clone = cloneRoot.transform.Find(relative)?.GetComponent<TextMeshProUGUI>();
        return clone ?? cloneRoot.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(text => text.name == source.name);
    }

    /// <summary>
    /// Same lookup as FindMatchingText for plain objects. Null means neither the path nor the name
    /// matched.
    /// </summary>
    private static GameObject FindMatchingObject(GameObject sourceRoot, GameObject source, GameObject cloneRoot) {
        var relative = GetRelativePath(sourceRoot.transform, source.transform);
        var clone = cloneRoot.transform.Find(relative)?.gameObject;
        if (clone == null) {
            var fallback = cloneRoot.GetComponentsInChildren<Transform>(true).FirstOrDefault(item => item.name == source.name);
            if (fallback == null) return null;
            clone = fallback.gameObject;
        }
        return clone;
    }

    /// <summary>
    /// Builds the path below root, excluding root itself. For Row/Inner/Label under Row it returns
    /// "Inner/Label", which is the form Transform.Find expects.
    /// </summary>
    private static string GetRelativePath(Transform root, Transform child) {
        var parts = new List<string>();
        for (var transform = child; transform != null && transform != root; transform = transform.parent) parts.Add(transform.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    private static void ExpandPanelForRows(GameObject panel, GameObject referenceRow, int addedRows) {
        var panelRect = panel.GetComponent<RectTransform>();
        var rowRect = referenceRow.GetComponent<RectTransform>();
        // Leaves the size alone when a ContentSizeFitter manages it, or when either rect is
        // missing.
        if (panelRect == null || rowRect == null || panel.GetComponent<ContentSizeFitter>() != null) return;
        var rowHeight = Mathf.Abs(rowRect.rect.height);
        // Grows by one row height per new clone. A 90-unit panel with 30-unit rows and six new
        // clones becomes 270. Rows of 1 unit or less are treated as unmeasurable.
        if (rowHeight > 1f) {
            panelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, panelRect.rect.height + rowHeight * addedRows);
            FitPanelToScreen(panelRect);
        }
    }

    // Keeps the grown panel on screen: if its bottom or top edge comes closer
    // than 8 screen pixels to the screen edge, the panel is moved back by that
    // amount without being resized. Works for overlay canvases (no camera) and
    // camera canvases.
    private static void FitPanelToScreen(RectTransform panelRect) {
        var canvas = panelRect.GetComponentInParent<Canvas>();
        if (canvas == null) return;

        var rootCanvas = canvas.rootCanvas;
        // Overlay canvases convert world to screen points without a camera; other modes use the
        // root canvas's camera.
        var cam = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : rootCanvas.worldCamera;

        // Forces layout first, so the corners reflect the size just set.
        Canvas.ForceUpdateCanvases();
        var corners = new Vector3[4];
        panelRect.GetWorldCorners(corners);
        var panelBottom = float.MaxValue;
        var panelTop = float.MinValue;
        for (var i = 0; i < corners.Length; i++) {
            var screen = RectTransformUtility.WorldToScreenPoint(cam, corners[i]);
            panelBottom = Mathf.Min(panelBottom, screen.y);
            panelTop = Mathf.Max(panelTop, screen.y);
        }

        const float edgeMargin = 8f;
        float shift;
        // The bottom edge is checked first. If the panel bottom is at 2 pixels, the shift is 6
        // pixels upward; if the top exceeds screen height minus 8, the shift is negative.
        if (panelBottom < edgeMargin) shift = edgeMargin - panelBottom;
        else if (panelTop > Screen.height - edgeMargin) shift = (Screen.height - edgeMargin) - panelTop;
        else return;

        // Shifts of half a pixel or less are ignored.
        if (Mathf.Abs(shift) <= 0.5f) return;

        // Converts screen pixels to canvas units. With a scale factor of 2, a 6-pixel shift moves
        // the anchored position up by 3. The floor of 0.01 avoids dividing by zero.
        var scaleFactor = Mathf.Max(rootCanvas.scaleFactor, 0.01f);
        panelRect.anchoredPosition += Vector2.up * (shift / scaleFactor);
    }

    /// <summary>
    /// Produces four ';'-separated fields: the version tag, "1" or "0" for full body, the
    /// appearance map, and the outfit map. Null data gives an empty string.
    /// </summary>
    internal static string Serialize(CustomizationDataIDs3 data) {
        if (data == null) {
            return string.Empty;
        }

        var appearance = SerializeMap(data.AppearanceToShapeAndColors.Select(
            pair => new KeyValuePair<int, ShapeAndColorsData>((int)pair.Key, pair.Value)));
        var outfit = SerializeMap(data.OutfitToShapeAndColors.Select(
            pair => new KeyValuePair<int, ShapeAndColorsData>((int)pair.Key, pair.Value)));
        return string.Join(";", PayloadVersion, data.IsFullBody ? "1" : "0", appearance, outfit);
    }

    /// <summary>
    /// Returns null for a blank payload, for a field count other than four, and for any other
    /// version tag. Bad color numbers throw from int.Parse; LoadPayload catches that.
    /// </summary>
    internal static CustomizationDataIDs3 Deserialize(string payload) {
        if (string.IsNullOrWhiteSpace(payload)) {
            return null;
        }

        var parts = payload.Split(';');
        if (parts.Length != 4 || parts[0] != PayloadVersion) {
            return null;
        }

        var result = new CustomizationDataIDs3 {
            IsFullBody = parts[1] == "1",
            AppearanceToShapeAndColors = ParseMap<AppearanceType>(parts[2]),
            OutfitToShapeAndColors = ParseMap<OutfitType>(parts[3])
        };
        // Both maps must hold as many entries as their enum has values, so a payload missing any
        // part is rejected rather than applied half-filled.
        return result.AppearanceToShapeAndColors.Count == Enum.GetValues(typeof(AppearanceType)).Length
               && result.OutfitToShapeAndColors.Count == Enum.GetValues(typeof(OutfitType)).Length
            ? result
            : null;
    }

    /// <summary>
    /// Any exception while parsing is logged and turned into null, which callers treat as having no
    /// usable payload.
    /// </summary>
    private static CustomizationDataIDs3 LoadPayload(int slot) {
        try {
            return Deserialize(SlotPayloads[slot - NativeSlotCount]);
        }
        catch (Exception ex) {
            Plugin.Log?.LogWarning($"Avatar style slot {slot + 1} payload was invalid and will use a fresh default: {ex.GetType().Name}.");
            return null;
        }
    }

    /// <summary>
    /// Entries are sorted by key and written as key:shape:colors, with colors joined by ','. Key 2
    /// with shape 5 and colors 1 and 3 gives "2:5:1,3". A null color list is written as empty.
    /// </summary>
    private static string SerializeMap(IEnumerable<KeyValuePair<int, ShapeAndColorsData>> entries) {
        return string.Join("|", entries.OrderBy(pair => pair.Key)
            .Select(pair => pair.Key.ToString(CultureInfo.InvariantCulture) + ":" + pair.Value.ShapeIndex.ToString(CultureInfo.InvariantCulture) + ":" +
                            string.Join(",", pair.Value.ColorIndexes ?? new List<int>())));
    }

    /// <summary>
    /// An entry without exactly three ':' fields, or with a non-numeric key or shape, is skipped.
    /// An empty section yields an empty map, which then fails Deserialize's count check.
    /// </summary>
    private static Dictionary<TEnum, ShapeAndColorsData> ParseMap<TEnum>(string section) where TEnum : struct {
        var result = new Dictionary<TEnum, ShapeAndColorsData>();
        foreach (var rawEntry in section.Split('|')) {
            var fields = rawEntry.Split(':');
            if (fields.Length != 3 || !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var key)
                || !int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var shape)) {
                continue;
            }
            // An empty color field becomes an empty list. A non-numeric color throws, and the
            // exception leaves this method.
            var colors = string.IsNullOrEmpty(fields[2]) ? new List<int>() : fields[2].Split(',').Select(value => int.Parse(value, CultureInfo.InvariantCulture)).ToList();
            // Keys are converted to the enum without a range check, and a repeated key overwrites
            // the earlier entry.
            result[(TEnum)Enum.ToObject(typeof(TEnum), key)] = new ShapeAndColorsData(shape, colors);
        }
        return result;
    }
}
