/*
 * Fetches a remote ban list inside a Unity coroutine, checks its size and JSON shape, and merges
 * only the missing entries into the game's native paired ban storage. ReconcileFromSource drives
 * the run: it guards against overlap with RefreshInFlight, waits on
 * CommunityBanSourceClient.Fetch, parses the body with JsonUtility, asks
 * CommunityBanListMergePolicy for additions and hands them to NativeBanStoreAdapter. One shared
 * CurrentStatus object collects the outcome, and every step after the overlap guard ends either in
 * Fail or in the success branch, both of which persist that status as an attestation JSON file. A
 * small streak-text helper for statistics sits alongside.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    internal static class CommunityBanListController
    {
        /// <summary>
        /// 21600 seconds is six hours and 900 seconds is fifteen minutes.
        /// </summary>
        internal const float SuccessIntervalSeconds = 21600f;
        internal const float RetryIntervalSeconds = 900f;
        /// <summary>
        /// 262144 bytes is 256 KiB; Fetch compares it against the UTF-8 byte count of the
        /// downloaded text.
        /// </summary>
        internal const int MaxPayloadBytes = 262144;
        /// <summary>
        /// Set at the start of ReconcileFromSource and cleared in its finally block; a call made
        /// while it is set reports false at once and leaves CurrentStatus untouched.
        /// </summary>
        internal static bool RefreshInFlight { get; private set; }

        /// <summary>
        /// Enabled is re-read from the config toggle before formatting, so the text follows the
        /// current setting even if no refresh has run since it changed.
        /// </summary>
        internal static string StatusText()
        {
            CurrentStatus.Enabled = CanApply();
            return Core.CommunityBanSyncPolicy.BuildStatusText(CurrentStatus);
        }

        internal static string FriendlyStatusText()
        {
            CurrentStatus.Enabled = CanApply();
            return Core.CommunityBanSyncPolicy.BuildFriendlyStatusText(CurrentStatus);
        }

        /// <summary>
        /// ToUniversalTime treats an Unspecified kind as local time, so callers should pass UTC or
        /// Local values.
        /// </summary>
        internal static void SetNextAttempt(DateTime nextAttemptUtc)
        {
            CurrentStatus.Enabled = CanApply();
            CurrentStatus.NextAttemptUtc = nextAttemptUtc.ToUniversalTime();
            WriteCurrentAttestation();
        }

        /// <summary>
        /// Clears the schedule as well as the flag, so the persisted attestation shows no pending
        /// attempt.
        /// </summary>
        internal static void MarkDisabled()
        {
            CurrentStatus.Enabled = false;
            CurrentStatus.NextAttemptUtc = null;
            WriteCurrentAttestation();
        }

        /// <summary>
        /// Writes to a .tmp file and then swaps it into place, keeping the previous file as .bak,
        /// so a reader never sees a half-written attestation. Failures are caught rather than
        /// thrown, so Fail and the success branch always carry on.
        /// </summary>
        internal static void WriteCurrentAttestation()
        {
            try
            {
                string path = ModSuitePaths.Current.AttestationPath;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                string temporaryPath = path + ".tmp";
                string backup = path + ".bak";
                string json = Core.CommunityBanSyncPolicy.BuildAttestationJson(CurrentStatus);
                System.IO.File.WriteAllText(temporaryPath, json, new System.Text.UTF8Encoding(false));
                // File.Replace needs an existing destination, so the very first write uses Move
                // instead.
                if (System.IO.File.Exists(path)) System.IO.File.Replace(temporaryPath, path, backup, true);
                else System.IO.File.Move(temporaryPath, path);
            }
            catch (Exception ex)
            {
                // Only the exception type name is recorded. An existing error is kept and
                // extended, e.g. "fetch failed" becomes "fetch failed; attestation write failed:
                // IOException" before BoundError trims it.
                CurrentStatus.BoundedError = Core.CommunityBanSyncPolicy.BoundError(string.IsNullOrWhiteSpace(CurrentStatus.BoundedError) ? "attestation write failed: " + ex.GetType().Name : CurrentStatus.BoundedError + "; attestation write failed: " + ex.GetType().Name);
                Plugin.Log?.LogWarning("[GalsaViaCommunityBanList] bounded attestation write failed: " + ex.GetType().Name + ". No identity fields were written.");
            }
        }

        /// <summary>
        /// The single status instance that every method here mutates in place and that the
        /// attestation and status texts are built from.
        /// </summary>
        private static readonly Core.CommunityBanSyncStatus CurrentStatus = new Core.CommunityBanSyncStatus();

        /// <summary>
        /// JsonUtility fills only public fields of a [Serializable] type, so these field names must
        /// match the JSON keys exactly; both arrays start out empty.
        /// </summary>
        [Serializable]
        private sealed class CommunityBanPayload
        {
            public string[] BanServerPlayers = Array.Empty<string>();
            public string[] BanServerPlayerNicks = Array.Empty<string>();
        }

        /// <summary>
        /// Unity coroutine; completed gets true only after the additions have been persisted and
        /// the attestation written, and false on every other path.
        /// </summary>
        internal static System.Collections.IEnumerator ReconcileFromSource(Action<bool> completed)
        {
            if (RefreshInFlight)
            {
                completed?.Invoke(false);
                yield break;
            }

            RefreshInFlight = true;
            DateTime now = DateTime.UtcNow;
            // now is captured once and reused by Fail, so a retry is scheduled from the start of
            // the attempt, not from the moment the fetch finished.
            Core.CommunityBanSyncPolicy.BeginAttempt(CurrentStatus, CanApply(), now);
            bool changed = false;
            try
            {
                // Checked after BeginAttempt, so a disabled run is still recorded and persisted
                // through Fail.
                if (!CanApply())
                {
                    Fail("sync is disabled", now);
                    yield break;
                }

                CommunityBanSourceResult source = null;
                // Unity runs the nested enumerator to completion before resuming here; the
                // callback is the only way source gets set.
                yield return CommunityBanSourceClient.Fetch(result => source = result);
                if (source == null)
                {
                    Fail("source client returned no result", now);
                    yield break;
                }

                // Copied before Succeeded is checked, so a failed fetch still reports its HTTP
                // result and revision in the attestation.
                CurrentStatus.HttpResult = Core.CommunityBanSyncPolicy.BoundStatusField(source.HttpResult, "not attempted");
                CurrentStatus.SourceRevision = Core.CommunityBanSyncPolicy.BoundStatusField(source.SourceRevision, "unavailable");
                CurrentStatus.SourceHash = source.SourceHash;
                if (!source.Succeeded)
                {
                    Fail(source.Error, now);
                    yield break;
                }

                CommunityBanPayload payload;
                string parseError;
                if (!TryParsePayload(source.Payload, out payload, out parseError))
                {
                    Fail("JSON validation failed: " + parseError, now);
                    yield break;
                }

                BanData banData = MonoSingleton<DataManager>.I?.BanData;
                // Both native lists must exist, because the merge reads them together as paired
                // storage.
                if (banData?.BanServerPlayers == null || banData.BanServerPlayerNicks == null)
                {
                    Fail("native paired storage is unavailable", now);
                    yield break;
                }

                Core.CommunityBanAddition[] additions;
                string validationError;
                if (!Core.CommunityBanListMergePolicy.TryBuildAdditions(
                    banData.BanServerPlayers,
                    banData.BanServerPlayerNicks,
                    payload?.BanServerPlayers,
                    payload?.BanServerPlayerNicks,
                    out additions,
                    out validationError))
                {
                    Fail(validationError, now);
                    yield break;
                }

                int skipped;
                string persistenceError;
                // skipped is reported only in the log; it counts entries the adapter left in
                // place.
                if (!NativeBanStoreAdapter.TryApplyAdditions(additions, out skipped, out persistenceError))
                {
                    Fail("native persistence failed: " + persistenceError, now);
                    yield break;
                }

                // AcceptedCount is the upstream total, not the number added: with 50 upstream ids
                // of which 48 already exist, accepted=50 while addedMissing reports
                // additions.Length.
                int acceptedCount = payload?.BanServerPlayers?.Length ?? 0;
                CurrentStatus.AcceptedCount = acceptedCount;
                // Success time uses a fresh clock reading, whereas failures schedule from the
                // attempt start.
                CurrentStatus.LastSuccessUtc = DateTime.UtcNow;
                CurrentStatus.NextAttemptUtc = Core.CommunityBanSyncPolicy.ComputeNextAttemptUtc(CurrentStatus.LastSuccessUtc.Value, true);
                CurrentStatus.BoundedError = string.Empty;
                WriteCurrentAttestation();
                Plugin.Log?.LogInfo("[GalsaViaCommunityBanList] current upstream validated; accepted=" + acceptedCount + "; existingPreserved=" + skipped + "; addedMissing=" + additions.Length + "; liveActions=0; authorityGrants=0.");
                changed = true;
            }
            finally
            {
                // Runs on every yield break and on exceptions, so the in-flight flag cannot stay
                // set after a run ends.
                RefreshInFlight = false;
                completed?.Invoke(changed);
            }
        }

        private static void Fail(string error, DateTime attemptUtc)
        {
            CurrentStatus.BoundedError = Core.CommunityBanSyncPolicy.BoundError(error);
            CurrentStatus.NextAttemptUtc = Core.CommunityBanSyncPolicy.ComputeNextAttemptUtc(attemptUtc, false);
            WriteCurrentAttestation();
            // An empty bounded error, for example from a source with no error text, is shown as
            // "unavailable".
            Plugin.Log?.LogWarning("[GalsaViaCommunityBanList] refresh rejected safely: " + (CurrentStatus.BoundedError.Length == 0 ? "unavailable" : CurrentStatus.BoundedError) + ". Local native ban pairs were not intentionally changed.");
        }

        private static bool CanApply()
        {
            // False while the config entry has not been bound yet, as well as when it is switched
            // off.
            return Plugin.EnableCommunityBanListSync != null && Plugin.EnableCommunityBanListSync.Value;
        }

        /// <summary>
        /// A null input is parsed as an empty string; a null result becomes "empty document", and
        /// an exception is reduced to its type name.
        /// </summary>
        private static bool TryParsePayload(
            string json,
            out CommunityBanPayload payload,
            out string error)
        {
            payload = null;
            error = string.Empty;

            try
            {
                payload = UnityEngine.JsonUtility.FromJson<CommunityBanPayload>(json ?? string.Empty);
                if (payload != null)
                    return true;
                error = "empty document";
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name;
            }

            return false;
        }
    }

    /// <summary>
    /// Defaults describe a fetch that never happened; Fetch overwrites only the fields each of its
    /// exits reaches.
    /// </summary>
    internal sealed class CommunityBanSourceResult
    {
        internal bool Succeeded { get; set; }
        internal string Payload { get; set; } = string.Empty;
        internal string HttpResult { get; set; } = "not attempted";
        internal string SourceRevision { get; set; } = "unavailable";
        internal string SourceHash { get; set; } = "unavailable";
        internal string Error { get; set; } = string.Empty;
    }

    internal static class CommunityBanSourceClient
    {
        internal const int RequestTimeoutSeconds = 10;
        /// <summary>
        /// Fixed source address; Fetch issues a plain GET to it with no extra headers.
        /// </summary>
        internal const string SourceUrl = "https://raw.githubusercontent.com/community-maintainer/ot-community-banlist/master/BanData.txt";

        /// <summary>
        /// Coroutine with three exits (request failure, size rejection, success), each invoking
        /// completed exactly once.
        /// </summary>
        internal static System.Collections.IEnumerator Fetch(Action<CommunityBanSourceResult> completed)
        {
            var result = new CommunityBanSourceResult();
            using (var request = UnityEngine.Networking.UnityWebRequest.Get(SourceUrl))
            {
                request.timeout = RequestTimeoutSeconds;
                yield return request.SendWebRequest();

                long status = request.responseCode;
                // Gives, e.g., "404 ProtocolError"; when no response arrives, responseCode is 0
                // and only the result name such as "ConnectionError" is kept.
                result.HttpResult = status > 0 ? status + " " + request.result.ToString() : request.result.ToString();
                // Both checks must pass, so a Success result carrying a 304 or other non-2xx code
                // is still treated as a failure.
                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success ||
                    status < 200 || status >= 300)
                {
                    result.Error = Core.CommunityBanSyncPolicy.BoundError("fetch failed: " + request.result + " (HTTP " + status + ")");
                    completed?.Invoke(result);
                    yield break;
                }

                string payload = request.downloadHandler?.text ?? string.Empty;
                // Size is measured on the decoded text re-encoded as UTF-8, not on the raw
                // response bytes; an empty body counts 0 and is rejected.
                int bytes = System.Text.Encoding.UTF8.GetByteCount(payload);
                if (bytes <= 0 || bytes > CommunityBanListController.MaxPayloadBytes)
                {
                    result.Error = "payload size rejected";
                    completed?.Invoke(result);
                    yield break;
                }

                result.Payload = payload;
                result.SourceHash = ComputeSha256(payload);
                // ETag is preferred, with Last-Modified as the fallback; when both are blank,
                // BoundStatusField is given "unavailable" as its fallback.
                string revision = request.GetResponseHeader("ETag");
                if (string.IsNullOrWhiteSpace(revision))
                    revision = request.GetResponseHeader("Last-Modified");
                result.SourceRevision = Core.CommunityBanSyncPolicy.BoundStatusField(revision, "unavailable");
                result.Succeeded = true;
                completed?.Invoke(result);
            }
        }

        private static string ComputeSha256(string value)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty));
                var builder = new System.Text.StringBuilder(bytes.Length * 2);
                // 32 hash bytes become 64 uppercase hex characters.
                for (int i = 0; i < bytes.Length; i++) builder.Append(bytes[i].ToString("X2"));
                return builder.ToString();
            }
        }
    }

    internal static class StatisticsPulsePresentationPolicy
    {
        public static string BuildStreakValue(int currentStreak, int longestStreak)
        {
            // Negative inputs clamp to zero: (-3, 7) gives "🔥 0  •  Best 7".
            return "🔥 " + Math.Max(0, currentStreak) + "  •  Best " + Math.Max(0, longestStreak);
        }
    }
}
