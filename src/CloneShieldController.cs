/*
 * Polls the lobby player panel on a timer to find a verified player whose avatar/outfit or exact
 * styled name changes to match another verified player. It records each such case as an incident
 * in the shared CloneIncidentLedger, and posts a lobby alert when the copied player is the local
 * one. Update limits scans to one per ScanIntervalSeconds of unscaled time and clears all
 * observation state when the feature turns off. Each scan confirms an active lobby, builds a
 * roster keyed by Steam ID, and compares it with the previous scan's roster. It then retires open
 * incidents whose players stay absent or stop matching for two scans in a row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using System.Text;
using UnityEngine;
using PurrNet;
using TMPro;

namespace GalsaVia.QoLTweaks
{
    internal sealed class CloneShieldController : MonoBehaviour
    {
        /// <summary>
        /// Detection compares two consecutive scans, so a change shows up on the next scan after it
        /// happens. Retiring an incident needs two scans in a row, which is about 6 to 12 seconds.
        /// </summary>
        private const float ScanIntervalSeconds = 6f;
        /// <summary>
        /// Alerts for the same victim, suspect and match-type key are suppressed for 300 seconds
        /// (five minutes) of unscaled time.
        /// </summary>
        private const float WarningCooldownSeconds = 300f;

        /// <summary>
        /// Resolved once through Harmony; if the private field is not found this is null, and
        /// candidate fingerprints then come out empty.
        /// </summary>
        private static readonly FieldInfo CustomizationDataField =
            AccessTools.Field(typeof(PlayerCustomizationController), "_customizationData");

        /// <summary>
        /// Keyed by "victimSteamId|culpritSteamId|matchType", with the unscaled time of the last
        /// alert sent for that key.
        /// </summary>
        private readonly Dictionary<string, float> _lastWarningTimes =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Roster from the last successful scan, keyed by Steam ID. Detection is skipped while it
        /// is empty, so the first scan after any reset only sets a baseline.
        /// </summary>
        private readonly Dictionary<string, RosterCloneState> _previousRoster =
            new Dictionary<string, RosterCloneState>(StringComparer.Ordinal);
        /// <summary>
        /// Counts consecutive scans in which an incident's victim or suspect was missing from the
        /// verified set, keyed by the incident's StableId.
        /// </summary>
        private readonly Dictionary<string, int> _missingIncidentScans =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Counts consecutive scans in which both parties were present but their recorded proof no
        /// longer held, keyed by StableId.
        /// </summary>
        private readonly Dictionary<string, int> _nonMatchingIncidentScans =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Starts at zero, so the first enabled frame scans at once.
        /// </summary>
        private float _nextScanAt;
        /// <summary>
        /// Non-empty only while a wait has been logged, so the recovery message is written once
        /// after a wait and not on every aligned scan.
        /// </summary>
        private string _alignmentWaitReason = string.Empty;
        private StableStateLogState _alignmentLogState;
        private string _observedLobbyCode = string.Empty;
        private bool _wasEnabled;

        private void Update()
        {
            if (!Plugin.ShouldApplyCloneShield)
            {
                // Resets only when something is left to clear. Otherwise a disabled shield would
                // call RefreshAll on every frame.
                if (_wasEnabled || _observedLobbyCode.Length > 0 || _previousRoster.Count > 0)
                {
                    ResetObservationState();
                    Patches.PlayerIdentityRoleHighlightController.RefreshAll();
                }
                _wasEnabled = false;
                return;
            }
            _wasEnabled = true;
            if (Time.unscaledTime < _nextScanAt)
            {
                return;
            }
            // The next scan time is set before scanning, so even a scan that fails waits the full
            // interval before the next try.
            _nextScanAt = Time.unscaledTime + ScanIntervalSeconds;
            ScanVisibleRosterForClone();
        }

        private void ScanVisibleRosterForClone()
        {
            try
            {
                bool lobbyReady = TryGetActiveLobbyCode(out string activeLobbyCode);
                if (!lobbyReady)
                {
                    // Losing the lobby also clears the shared ledger and action state, so no
                    // incident outlives the lobby it came from.
                    ResetObservationState();
                    return;
                }
                // On a lobby change, ResetObservationState clears _observedLobbyCode. The new code
                // must therefore be stored after the reset, and the ledger is then re-keyed to it.
                if (!string.Equals(_observedLobbyCode, activeLobbyCode, StringComparison.Ordinal))
                {
                    ResetObservationState();
                    _observedLobbyCode = activeLobbyCode;
                    CloneIncidentLedger.Reset(activeLobbyCode);
                }
                CloneIncidentActionController.PollHostResolutionMetadata();

                var panel = NetworkSingleton<PlayerPanelController>.I;
                if (panel == null)
                {
                    return;
                }
                int idInfoCount = panel.IDInfos?.Count ?? 0;
                int transformCount = panel.PlayerTransforms?.Count ?? 0;
                int steamIdCount = panel.PlayerSteamIDs?.Count ?? 0;
                int playerIdCount = panel.PlayerIDs?.Count ?? 0;
                // The panel lists can differ in length, so the loop covers the longest list. For
                // example, 4 Steam IDs, 3 IDInfos and 5 transforms give 5 passes, and each missing
                // entry falls back to an empty or alternate value.
                int count = Math.Max(steamIdCount, Math.Max(idInfoCount, transformCount));
                if (count == 0)
                {
                    // A natural empty panel after all verified players leave is lifecycle, not alignment failure.
                    return;
                }

                var verifiedIds = PlayerIdentityEvidenceController.GetVerifiedCurrentSteamIds(
                    out string verificationSummary,
                    out bool lobbyTruthReady);
                // Evidence is recorded only when at least one verified ID exists and the lobby
                // truth is ready. Otherwise the scan logs a wait and keeps the previous roster
                // unchanged.
                if (verifiedIds.Count == 0 || !lobbyTruthReady)
                {
                    LogAlignmentWait(verificationSummary);
                    return;
                }
                // The recovery line is logged only when the policy announces the aligned state and
                // a wait reason was set earlier.
                if (StableStateLogPolicy.Observe(
                        ref _alignmentLogState,
                        "aligned",
                        false,
                        Time.unscaledTime,
                        60f,
                        3600f) == StableStateLogDecision.Announce &&
                    _alignmentWaitReason.Length > 0)
                {
                    Plugin.Log?.LogDebug("Clone Shield roster alignment recovered; moderation-grade incident observation resumed.");
                    _alignmentWaitReason = string.Empty;
                }

                string localSteamId = GetLocalSteamId();
                var verifiedSet = new HashSet<string>(verifiedIds, StringComparer.Ordinal);
                var currentRoster = new Dictionary<string, RosterCloneState>(StringComparer.Ordinal);

                for (int idx = 0; idx < count; idx++)
                {
                    // A row with no Steam ID gets an empty string, which is kept only if the
                    // verified set itself contains an empty string.
                    string steamId = (panel.PlayerSteamIDs != null && idx < panel.PlayerSteamIDs.Count) ? panel.PlayerSteamIDs[idx] : string.Empty;
                    // If a Steam ID appears on several rows, the first row wins and later
                    // duplicates are ignored.
                    if (verifiedSet.Contains(steamId) && !currentRoster.ContainsKey(steamId))
                    {
                        // Prefers the IDInfos entry for this row and falls back to the player
                        // transform's name when IDInfos is shorter.
                        string richName = (panel.IDInfos != null && idx < panel.IDInfos.Count) ? ReadIdInfoName(panel.IDInfos[idx]) : ReadTransformName(panel, idx);
                        // The local player's outfit is read from DataManager, while everyone
                        // else's is read through reflection from the customization component on
                        // their panel transform.
                        var customizationData = string.Equals(steamId, localSteamId, StringComparison.Ordinal)
                            ? GetLocalCustomizationData()
                            : GetCandidateCustomizationData(panel, idx);

                        // RichName keeps markup for exact-name comparison. PlainName has markup
                        // stripped, line breaks replaced and a 48-character cap, for display only.
                        currentRoster[steamId] = new RosterCloneState
                        {
                            SteamId = steamId,
                            RichName = richName ?? string.Empty,
                            PlainName = SanitizeDisplayName(PlayerMentionProvider.StripRichText(richName)),
                            AvatarFingerprint = BuildCustomizationFingerprint(customizationData)
                        };
                    }
                }

                // Absence is judged against the full verified set, not just the rows found on the
                // panel, and is checked before new matches are detected.
                ReconcileAbsentIncidents(verifiedSet);

                if (_previousRoster.Count > 0)
                {
                    DetectNewCloneTransitions(currentRoster, localSteamId);
                }
                ReconcileNoLongerMatchingIncidents(currentRoster);

                // The current roster replaces the previous one entry by entry, becoming the
                // baseline for the next scan.
                _previousRoster.Clear();
                foreach (var kvp in currentRoster)
                {
                    _previousRoster[kvp.Key] = kvp.Value;
                }
            }
            catch (Exception ex)
            {
                // Any exception ends this scan and is logged. The previous roster stays as it was,
                // so the next scan compares against the last good roster.
                Plugin.Log?.LogWarning("Clone Shield scan skipped safely: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// A player whose avatar or name changed, or who is new, is treated as a possible culprit
        /// and checked against every other player present in both scans. Victims must be in the
        /// previous roster, so a newly joined player can be a culprit but not a victim on their
        /// first scan. When the culprit is new, oldCulprit is null and the policy is told there is
        /// no prior state.
        /// </summary>
        private void DetectNewCloneTransitions(Dictionary<string, RosterCloneState> currentRoster, string localSteamId)
        {
            foreach (var culprit in currentRoster.Values)
            {
                bool isNewPlayer = !_previousRoster.TryGetValue(culprit.SteamId, out var oldCulprit);
                bool culpritAvatarChanged = isNewPlayer || !string.Equals(oldCulprit.AvatarFingerprint, culprit.AvatarFingerprint, StringComparison.Ordinal);
                bool culpritNameChanged = isNewPlayer || !string.Equals(oldCulprit.RichName, culprit.RichName, StringComparison.Ordinal);

                if (culpritAvatarChanged || culpritNameChanged)
                {
                    foreach (var victim in currentRoster.Values)
                    {
                        if (!string.Equals(victim.SteamId, culprit.SteamId, StringComparison.Ordinal) &&
                            _previousRoster.TryGetValue(victim.SteamId, out var oldVictim))
                        {
                            var matchKind = CloneTransitionPolicy.Evaluate(
                                !isNewPlayer,
                                oldCulprit?.AvatarFingerprint,
                                culprit.AvatarFingerprint,
                                oldCulprit?.RichName,
                                culprit.RichName,
                                oldVictim.AvatarFingerprint,
                                victim.AvatarFingerprint,
                                oldVictim.RichName,
                                victim.RichName,
                                IsUsefulCustomizationFingerprint(culprit.AvatarFingerprint),
                                IsUsefulExactName(culprit.RichName));
                            // The policy result is a flags value, so both kinds of match can be
                            // set at once.
                            bool matchedAvatar = (matchKind & CloneMatchKind.AvatarOutfit) != 0;
                            bool matchedName = (matchKind & CloneMatchKind.ExactStyledName) != 0;

                            if (matchedAvatar || matchedName)
                            {
                                // Later, ReconcileNoLongerMatchingIncidents searches this text for
                                // "avatar" and "name". Rewording these labels would change which
                                // proof is re-checked.
                                string proof = matchedAvatar && matchedName ? "avatar/outfit and exact styled name" :
                                    matchedAvatar ? "avatar/outfit" :
                                    "exact styled name";
                                // Checked before Record, so the "opened" lifecycle entry is
                                // written only for a victim and suspect pair that had no incident
                                // in the ledger yet.
                                bool hadOpenEvidence =
                                    CloneIncidentLedger.Snapshot.Any(item =>
                                        string.Equals(item.VictimSteamId, victim.SteamId, StringComparison.Ordinal) &&
                                        string.Equals(item.SuspectSteamId, culprit.SteamId, StringComparison.Ordinal));
                                CloneIncident incident = CloneIncidentLedger.Record(
                                    victim.SteamId,
                                    culprit.SteamId,
                                    proof,
                                    victim.PlainName,
                                    culprit.PlainName,
                                    DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                                // Record can return null. In that case nothing is refreshed, no
                                // lifecycle entry is written and no alert is sent.
                                if (incident != null)
                                {
                                    Patches.PlayerIdentityRoleHighlightController.RefreshAll();
                                    if (!hadOpenEvidence)
                                    {
                                        CloneIncidentActionController.RecordLifecycle(
                                            "opened",
                                            incident,
                                            "verified",
                                            "clone-shield-local");
                                    }
                                }
                                
                                // Only the VICTIM (the person being cloned) gets the private alert
                                if (incident != null && !string.IsNullOrWhiteSpace(localSteamId) && string.Equals(victim.SteamId, localSteamId, StringComparison.Ordinal))
                                {
                                    PublishPotentialClone(
                                        victim,
                                        culprit,
                                        proof,
                                        incident.Id);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the local Steam ID as a decimal string, or empty if the Steamworks call throws.
        /// An empty ID turns off victim alerts.
        /// </summary>
        private static string GetLocalSteamId()
        {
            try
            {
                return ((ulong)Steamworks.SteamUser.GetSteamID()).ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The cooldown time is stamped before sending, so a failed public send still counts. For
        /// example, an alert at 100 s blocks the same key until 400 s.
        /// </summary>
        private void PublishPotentialClone(RosterCloneState victim, RosterCloneState culprit, string matchType, string incidentId)
        {
            string cooldownKey = victim.SteamId + "|" + culprit.SteamId + "|" + matchType;
            if (_lastWarningTimes.TryGetValue(cooldownKey, out float previousWarningAt) &&
                Time.unscaledTime - previousWarningAt < WarningCooldownSeconds)
            {
                return;
            }

            _lastWarningTimes[cooldownKey] = Time.unscaledTime;

            string victimDisplay = BuildPublicIdentityLabel(victim.PlainName, victim.SteamId);
            string culpritDisplay = BuildPublicIdentityLabel(culprit.PlainName, culprit.SteamId);

            string publicMessage = "[Clone Shield] " + victimDisplay + " was potentially cloned by " + culpritDisplay + " (" + matchType + "). " +
                "Evidence IDs: victim ..." + PlayerIdentityEvidenceController.Suffix(victim.SteamId) +
                "; suspect ..." + PlayerIdentityEvidenceController.Suffix(culprit.SteamId) +
                "; match " + matchType + ". " +
                "Be aware of the player list, Steam ID, and profile; verify identity in case this alert is incorrect.";

            // If the lobby chat send fails, the same text is shown only to the local player as a
            // notification and toast.
            if (!Plugin.TrySendLobbyChatMessage(publicMessage))
            {
                Plugin.AddLocalNotificationWithToast(publicMessage + " Public send was unavailable.");
            }
            Plugin.Log?.LogInfo("Clone Shield public alert: victimSteam=…" +
                PlayerIdentityEvidenceController.Suffix(victim.SteamId) +
                ", culpritSteam=…" +
                PlayerIdentityEvidenceController.Suffix(culprit.SteamId) +
                ", match=" + matchType + ".");
        }

        /// <summary>
        /// Keeps only the last six characters of the trimmed ID. For example, "12345678" gives
        /// "Name (ID ...345678)", and an empty ID gives "ID ...unknown".
        /// </summary>
        private static string BuildPublicIdentityLabel(string displayName, string steamId)
        {
            string safeName = string.IsNullOrWhiteSpace(displayName) ? "Unknown player" : displayName;
            string rawSteamId = (steamId ?? string.Empty).Trim();
            string steamSuffix = rawSteamId.Length > 6 ? rawSteamId.Substring(rawSteamId.Length - 6) : rawSteamId;
            return safeName + " (ID ..." + (string.IsNullOrWhiteSpace(steamSuffix) ? "unknown" : steamSuffix) + ")";
        }

        /// <summary>
        /// A name counts only if at least two characters remain after stripping markup and
        /// trimming. For example, "&lt;b&gt;A&lt;/b&gt;" leaves "A" and is rejected.
        /// </summary>
        private static bool IsUsefulExactName(string richName)
        {
            if (string.IsNullOrWhiteSpace(richName))
            {
                return false;
            }

            string plainName = PlayerMentionProvider.StripRichText(richName).Trim();
            return plainName.Length >= 2;
        }

        /// <summary>
        /// Carriage returns and line feeds become spaces so a name cannot break a log or chat line.
        /// The result is trimmed and cut to 48 characters.
        /// </summary>
        private static string SanitizeDisplayName(string displayName)
        {
            string safe = (displayName ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
            return safe.Length <= 48 ? safe : safe.Substring(0, 48);
        }

        /// <summary>
        /// Ready means the lobby status is on, the trimmed code parses as a nonzero ulong, and
        /// SteamManager is initialized. A code that is present but invalid is still returned,
        /// alongside false.
        /// </summary>
        private static bool TryGetActiveLobbyCode(out string lobbyCode)
        {
            lobbyCode = string.Empty;
            try
            {
                var multiplayerManager = MonoSingleton<MultiplayerManager>.I;
                if (multiplayerManager == null || !multiplayerManager.LobbyStatus)
                {
                    return false;
                }
                lobbyCode = multiplayerManager.LobbyCode?.Trim() ?? string.Empty;
                return ulong.TryParse(lobbyCode, out ulong parsed) && parsed != 0UL && SteamManager.Initialized;
            }
            catch
            {
                lobbyCode = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Clears local scan state and also resets the shared ledger and action controller. This
        /// runs on disable, on lobby loss and on lobby change.
        /// </summary>
        private void ResetObservationState()
        {
            _observedLobbyCode = string.Empty;
            _previousRoster.Clear();
            _lastWarningTimes.Clear();
            _missingIncidentScans.Clear();
            _nonMatchingIncidentScans.Clear();
            StableStateLogPolicy.Reset(ref _alignmentLogState);
            _alignmentWaitReason = string.Empty;
            CloneIncidentLedger.Reset(string.Empty);
            CloneIncidentActionController.ResetLobbyState();
        }

        /// <summary>
        /// Stores the reason so that the aligned path knows a wait happened. How often the
        /// announcement and reminder are logged is decided by StableStateLogPolicy.
        /// </summary>
        private void LogAlignmentWait(string detail)
        {
            string reason = string.IsNullOrWhiteSpace(detail)
                ? "native/Steam roster verification is not ready"
                : detail;
            _alignmentWaitReason = reason;
            float now = Time.unscaledTime;
            switch (StableStateLogPolicy.Observe(
                ref _alignmentLogState,
                "waiting",
                true,
                now,
                60f,
                3600f))
            {
                case StableStateLogDecision.Announce:
                    Plugin.Log?.LogDebug("Clone Shield waiting for aligned unique Steam/PurrNet/Steam-lobby roster before recording evidence: " +
                        reason + ". One reminder per hour while it lasts.");
                    break;
                case StableStateLogDecision.Reminder:
                    // The reminder reports the time since the announcement in whole minutes,
                    // truncated by the int cast.
                    Plugin.Log?.LogDebug("Clone Shield still waiting after " +
                        (int)(_alignmentLogState.AnnouncedAgeSeconds(now) / 60f) + " min: " + reason + ".");
                    break;
            }
        }

        /// <summary>
        /// One player's identity for one scan. Every field defaults to empty, so comparisons never
        /// meet null.
        /// </summary>
        private sealed class RosterCloneState
        {
            public string SteamId = string.Empty;
            public string RichName = string.Empty;
            public string PlainName = string.Empty;
            public string AvatarFingerprint = string.Empty;
        }

        /// <summary>
        /// The loop runs over a ToArray copy of the ledger snapshot. If both parties are verified,
        /// the counter clears. Otherwise it rises each scan, and from the second consecutive miss
        /// the action controller is asked to mark the incident stale. If that call returns false,
        /// the counter keeps rising and the mark is retried on every later scan.
        /// </summary>
        private void ReconcileAbsentIncidents(HashSet<string> verifiedSteamIds)
        {
            foreach (CloneIncident incident in CloneIncidentLedger.Snapshot.ToArray())
            {
                if (verifiedSteamIds.Contains(incident.VictimSteamId) &&
                    verifiedSteamIds.Contains(incident.SuspectSteamId))
                {
                    _missingIncidentScans.Remove(incident.StableId);
                    continue;
                }

                int count = _missingIncidentScans.TryGetValue(incident.StableId, out int current)
                    ? current + 1
                    : 1;
                _missingIncidentScans[incident.StableId] = count;
                if (count >= 2 && CloneIncidentActionController.MarkStaleAbsent(
                        incident.Id,
                        out _))
                {
                    _missingIncidentScans.Remove(incident.StableId);
                    Patches.PlayerIdentityRoleHighlightController.RefreshAll();
                }
            }
        }

        private void ReconcileNoLongerMatchingIncidents(Dictionary<string, RosterCloneState> currentRoster)
        {
            foreach (CloneIncident incident in CloneIncidentLedger.Snapshot.ToArray())
            {
                // An incident with a party missing from this roster is left to the absence check,
                // so the non-matching counter restarts.
                if (!currentRoster.TryGetValue(incident.VictimSteamId, out RosterCloneState victim) ||
                    !currentRoster.TryGetValue(incident.SuspectSteamId, out RosterCloneState suspect))
                {
                    _nonMatchingIncidentScans.Remove(incident.StableId);
                    continue;
                }

                // The original proof is read back from the match-type text. "avatar/outfit" sets
                // the avatar proof, "exact styled name" sets the name proof, and a combined label
                // sets both.
                bool hadAvatarProof =
                    incident.MatchType.IndexOf("avatar", StringComparison.OrdinalIgnoreCase) >= 0;
                bool hadExactNameProof =
                    incident.MatchType.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0;
                // Only proof that was originally recorded is re-checked. It must still be usable
                // on the victim's side and equal between the two players; one surviving proof
                // keeps the incident open.
                bool avatarStillMatches =
                    hadAvatarProof &&
                    IsUsefulCustomizationFingerprint(victim.AvatarFingerprint) &&
                    string.Equals(victim.AvatarFingerprint, suspect.AvatarFingerprint, StringComparison.Ordinal);
                bool nameStillMatches =
                    hadExactNameProof &&
                    IsUsefulExactName(victim.RichName) &&
                    string.Equals(victim.RichName, suspect.RichName, StringComparison.Ordinal);
                if (avatarStillMatches || nameStillMatches)
                {
                    _nonMatchingIncidentScans.Remove(incident.StableId);
                    continue;
                }

                // Needs two consecutive non-matching scans before asking to mark the incident, so
                // one odd read of a name or outfit does not close it.
                int count = _nonMatchingIncidentScans.TryGetValue(incident.StableId, out int current)
                    ? current + 1
                    : 1;
                _nonMatchingIncidentScans[incident.StableId] = count;
                if (count >= 2 && CloneIncidentActionController.MarkNoLongerMatching(
                        incident.Id,
                        out _))
                {
                    _nonMatchingIncidentScans.Remove(incident.StableId);
                    Patches.PlayerIdentityRoleHighlightController.RefreshAll();
                }
            }
        }

        /// <summary>
        /// Reads a "Name" field by reflection. It accepts a string, or a UTF-16 byte buffer whose
        /// trailing null padding is trimmed; anything else gives an empty string.
        /// </summary>
        private static string ReadIdInfoName(object idInfo)
        {
            if (idInfo == null)
            {
                return string.Empty;
            }

            object value = AccessTools.Field(idInfo.GetType(), "Name")?.GetValue(idInfo);
            if (value is string plain)
            {
                return plain;
            }

            if (value is byte[] bytes && bytes.Length > 0)
            {
                return System.Text.Encoding.Unicode.GetString(bytes).TrimEnd('\0');
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses the player's name text component if there is one, and otherwise the transform's
        /// object name. Out-of-range rows or exceptions give an empty string.
        /// </summary>
        private static string ReadTransformName(PlayerPanelController panel, int index)
        {
            try
            {
                if (panel?.PlayerTransforms == null || index < 0 || index >= panel.PlayerTransforms.Count)
                {
                    return string.Empty;
                }

                var transform = panel.PlayerTransforms[index];
                var player = transform != null ? transform.GetComponent<PlayerController>() : null;
                if (player?.PlayerNameText != null)
                {
                    return player.PlayerNameText.text ?? string.Empty;
                }
                return transform != null ? transform.name : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static CustomizationData GetLocalCustomizationData()
        {
            try
            {
                return MonoSingleton<DataManager>.I?.CustomizationData;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the customization object through the reflected private field. A missing component,
        /// missing field, wrong type or exception all return null.
        /// </summary>
        private static CustomizationData GetCandidateCustomizationData(PlayerPanelController panel, int index)
        {
            try
            {
                if (panel?.PlayerTransforms == null || index < 0 || index >= panel.PlayerTransforms.Count)
                {
                    return null;
                }

                var transform = panel.PlayerTransforms[index];
                var customization = transform != null
                    ? transform.GetComponent<PlayerCustomizationController>()
                    : null;
                return customization != null
                    ? CustomizationDataField?.GetValue(customization) as CustomizationData
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a text key such as "full=0|A:0=3:1,2|O:1=5:" from the body flag and the
        /// appearance and outfit shape maps. A null input or any exception gives an empty string,
        /// which later fails the usefulness test.
        /// </summary>
        private static string BuildCustomizationFingerprint(CustomizationData customizationData)
        {
            if (customizationData == null)
            {
                return string.Empty;
            }
            try
            {
                var data = new CustomizationDataIDs3(customizationData);
                var builder = new StringBuilder();
                builder.Append("full=").Append(data.IsFullBody ? "1" : "0");
                AppendShapeMap(builder, "A", data.AppearanceToShapeAndColors);
                AppendShapeMap(builder, "O", data.OutfitToShapeAndColors);
                return builder.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void AppendShapeMap<TKey>(StringBuilder builder, string prefix, IDictionary<TKey, ShapeAndColorsData> shapes)
        {
            if (builder == null || shapes == null)
            {
                return;
            }
            // Entries are sorted by their integer key, so two identical outfits give the same
            // string whatever order the dictionary enumerates in.
            foreach (var kvp in shapes.OrderBy(pair => Convert.ToInt32(pair.Key)))
            {
                builder.Append('|').Append(prefix).Append(':').Append(Convert.ToInt32(kvp.Key)).Append('=');
                builder.Append(kvp.Value.ShapeIndex).Append(':');
                // A shape with no colour indexes ends in a bare ':', which keeps it distinct from
                // a shape that has colours.
                if (kvp.Value.ColorIndexes != null && kvp.Value.ColorIndexes.Count > 0)
                {
                    for (int index = 0; index < kvp.Value.ColorIndexes.Count; index++)
                    {
                        if (index > 0)
                        {
                            builder.Append(',');
                        }
                        builder.Append(kvp.Value.ColorIndexes[index]);
                    }
                }
            }
        }

        /// <summary>
        /// A fingerprint is usable only if it has both an appearance section and an outfit section
        /// and is longer than 32 characters. "full=0" alone, for example, is rejected.
        /// </summary>
        private static bool IsUsefulCustomizationFingerprint(string fingerprint)
        {
            return !string.IsNullOrWhiteSpace(fingerprint) &&
                   fingerprint.Contains("|A:") &&
                   fingerprint.Contains("|O:") &&
                   fingerprint.Length > 32;
        }
    }
}
