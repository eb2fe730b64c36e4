/*
 * Attaches click actions to chat rows right after the game builds them. Each prefix records the
 * instance IDs of the target container's children before AddMessageUI or AddNotification runs. The
 * matching postfix compares that list with the children afterwards and, when the reconciliation
 * policy reports exactly one created row, puts a ChatMessageInteractionController on it with the
 * sanitized text, an optional detected URL and the sender context. Message rows are also recorded
 * to the session audit whatever the copy setting is. The controller sends right clicks, modifier
 * left clicks and native button clicks through ChatClickActionPolicy, which picks one of copy,
 * two-step link open, scoped player evidence or opening the native ID card, all under one shared
 * cooldown.
 */
using System;
using GalsaVia.QoLTweaks.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GalsaVia.QoLTweaks.Patches
{
    [HarmonyPatch(typeof(TextChannelManager))]
    internal static class ChatCopyMessagePatch
    {
        [HarmonyPrefix]
        [HarmonyPatch(nameof(TextChannelManager.AddMessageUI), new Type[] { typeof(string), typeof(string), typeof(bool), typeof(int), typeof(bool) })]
        private static void AddMessageUI_Prefix(bool isLocal, out ChatRowCreationSnapshot __state)
        {
            // Local messages land in the local content transform and everything else in the global
            // one; with no UIManager instance the container is null and the snapshot comes back
            // empty.
            Transform container = isLocal ? MonoSingleton<UIManager>.I?.TextContentLocalTransform : MonoSingleton<UIManager>.I?.TextContentGlobalTransform;
            // Harmony hands __state from this prefix to the postfix of the same call, so the
            // before-list belongs to this one message.
            __state = CaptureRows(container);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(TextChannelManager.AddMessageUI), new Type[] { typeof(string), typeof(string), typeof(bool), typeof(int), typeof(bool) })]
        private static void AddMessageUI_Postfix(string userName, string text, bool isLocal, int senderIndex, bool sendByPlayer, ChatRowCreationSnapshot __state)
        {
            // Hidden control lines return before the audit call and before attachment, so they are
            // neither recorded nor made clickable.
            if (GalsaVia.QoLTweaks.Core.HiddenControlLinePolicy.IsHiddenControlLine(text)) return;
            // The sender context is read as it stands at this moment; it is passed unchanged to
            // both the audit and the row controller.
            var senderContext = ChatSenderContextPatch.CurrentSenderContext;
            // Audit recording comes before the ShouldApplyChatCopy check, so chat is recorded even
            // when chat copy is turned off.
            SessionAuditController.RecordChat(userName, text, isLocal, senderIndex, senderContext);
            if (!Plugin.ShouldApplyChatCopy) return;

            // Catching here means a failure while attaching only logs a warning and does not
            // escape from the game's AddMessageUI call.
            try
            {
                AttachToCreatedRow(__state, text, senderContext);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Chat Copy could not attach click handler: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(TextChannelManager.AddNotification), new Type[] { typeof(string) })]
        private static void AddNotification_Prefix(out ChatRowCreationSnapshot __state)
        {
            // Notifications are only looked for in the global content container.
            __state = CaptureRows(MonoSingleton<UIManager>.I?.TextContentGlobalTransform);
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(TextChannelManager.AddNotification), new Type[] { typeof(string) })]
        private static void AddNotification_Postfix(string text, ChatRowCreationSnapshot __state)
        {
            SessionAuditController.RecordNotification(text);
            if (!Plugin.ShouldApplyChatCopy) return;
            try
            {
                // Notifications carry no sender, so the controller gets a null context and has no
                // sender binding for identity actions.
                AttachToCreatedRow(__state, text, null);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Chat Copy could not attach to local notification: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Holds the container and the child instance IDs taken before a row is created; a null ID
        /// array is stored as empty so later comparisons need no null check.
        /// </summary>
        private sealed class ChatRowCreationSnapshot
        {
            internal ChatRowCreationSnapshot(Transform container, int[] beforeInstanceIds)
            {
                Container = container;
                BeforeInstanceIds = beforeInstanceIds ?? Array.Empty<int>();
            }

            internal Transform Container { get; }
            internal int[] BeforeInstanceIds { get; }
        }

        /// <summary>
        /// When the container is missing or chat copy is off, the children are not walked and an
        /// empty ID list is returned.
        /// </summary>
        private static ChatRowCreationSnapshot CaptureRows(Transform container)
        {
            if (container == null || !Plugin.ShouldApplyChatCopy) return new ChatRowCreationSnapshot(container, Array.Empty<int>());
            int[] ids = new int[container.childCount];
            // Instance IDs are stored rather than Transform references, so the before and after
            // lists compare as plain integers.
            for (int i = 0; i < container.childCount; i++) ids[i] = container.GetChild(i).GetInstanceID();
            return new ChatRowCreationSnapshot(container, ids);
        }

        /// <summary>
        /// Finds the single row created by the patched call and sets up its controller; it returns
        /// without attaching anything if no exact row is found, the sanitized text is blank, or the
        /// row has vanished.
        /// </summary>
        private static void AttachToCreatedRow(ChatRowCreationSnapshot snapshot, string sourceText, AuthoritativeChatSenderContext senderContext)
        {
            Transform container = snapshot?.Container;
            // An empty container means the game created nothing visible.
            if (container == null || container.childCount <= 0) return;
            int[] after = new int[container.childCount];
            for (int i = 0; i < container.childCount; i++)
            {
                after[i] = container.GetChild(i).GetInstanceID();
            }

            // The decision about which child is new belongs to ChatRowReconciliationPolicy; if it
            // cannot name one created row exactly, nothing is attached rather than risking the
            // wrong row.
            var reconciliation = ChatRowReconciliationPolicy.Resolve(snapshot.BeforeInstanceIds, after);
            if (!reconciliation.HasExactCreatedRow)
            {
                return;
            }

            // Both the clipboard payload and the URL detection use the sanitized text, not the raw
            // message.
            string payload = ChatCopySanitizer.ToClipboardText(sourceText);
            if (string.IsNullOrWhiteSpace(payload)) return;
            // The URL stays empty when link opening is off or no URL is found, and an empty URL
            // turns off both link colouring and the link actions.
            string safeUrl = Plugin.ShouldApplyChatUrlLinks && ChatUrlDetector.TryGetFirstUrl(payload, out var detectedUrl) ? detectedUrl : string.Empty;

            GameObject targetObject = null;
            // The created row is found again by its ID, because the reconciliation result holds
            // only the ID and not the Transform.
            for (int i = 0; i < container.childCount; i++)
            {
                Transform child = container.GetChild(i);
                if (child.GetInstanceID() != reconciliation.CreatedRowInstanceId) continue;
                targetObject = child.gameObject;
                break;
            }
            if (targetObject == null) return;

            // URLs are colourized only when a URL was detected, so rows without links keep their
            // text unchanged.
            if (!string.IsNullOrWhiteSpace(safeUrl)) ApplyLinkVisuals(targetObject);
            GameObject surfaceObject = ResolveInteractionSurface(targetObject);
            // An existing controller is reused, so attaching twice re-initializes it instead of
            // stacking a second click handler.
            ChatMessageInteractionController controller = surfaceObject.GetComponent<ChatMessageInteractionController>() ?? surfaceObject.AddComponent<ChatMessageInteractionController>();
            controller.Initialize(payload, safeUrl, senderContext);
        }

        /// <summary>
        /// Returns the object that actually receives clicks in the row: the first click-handling
        /// behaviour (inactive ones included) whose own object has a Graphic with raycastTarget on,
        /// or else the row itself. The controller is skipped so an earlier attachment cannot choose
        /// itself.
        /// </summary>
        private static GameObject ResolveInteractionSurface(GameObject messageRow)
        {
            if (messageRow == null) return null;

            MonoBehaviour[] behaviours = messageRow.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null || behaviour is ChatMessageInteractionController) continue;
                if (!(behaviour is IPointerClickHandler)) continue;

                Graphic graphic = behaviour.GetComponent<Graphic>();
                if (graphic != null && graphic.raycastTarget) return behaviour.gameObject;
            }
            return messageRow;
        }

        /// <summary>
        /// Rewrites each TMP text in the row, inactive ones included, for which ChatLinkFormatter
        /// reports a colourized version; other texts are left as they are.
        /// </summary>
        private static void ApplyLinkVisuals(GameObject messageRow)
        {
            if (messageRow == null) return;

            TMP_Text[] texts = messageRow.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text text = texts[i];
                if (text == null) continue;
                if (ChatLinkFormatter.TryColorizeUrls(text.text, out string visualText))
                {
                    text.text = visualText;
                }
            }
        }
    }

    /// <summary>
    /// Per-row click handler holding the copy text, the detected URL and the sender binding. Its
    /// state is per row, so a pending link confirmation on one row does not carry over to another.
    /// </summary>
    internal sealed class ChatMessageInteractionController : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Minimum unscaled time between two acted-on clicks; ignored clicks do not reset it.
        /// </summary>
        private const float ClickCooldownSeconds = 0.25f;
        /// <summary>
        /// How long a first link click stays pending; a second click inside this window opens the
        /// URL.
        /// </summary>
        private const float LinkConfirmationSeconds = 10f;

        private string _payload = string.Empty;
        private string _safeUrl = string.Empty;
        /// <summary>
        /// The pending URL and its deadline (_pendingOpenUntil) make up the two-step link open.
        /// </summary>
        private string _pendingOpenUrl = string.Empty;
        private AuthoritativeChatSenderContext _sender;
        private float _lastActionTime;
        private float _pendingOpenUntil;
        private Button _nativeButton;
        private bool _nativeButtonListenerRegistered;

        /// <summary>
        /// Resets the pending link on every call, so a row that is initialized again needs a fresh
        /// first click before its link opens.
        /// </summary>
        internal void Initialize(string payload, string safeUrl, AuthoritativeChatSenderContext sender)
        {
            _payload = payload ?? string.Empty;
            _safeUrl = safeUrl ?? string.Empty;
            // A sender without a captured exact tuple is dropped to null, so every sender-bound
            // action sees no binding at all.
            _sender = sender != null && sender.ExactTupleCaptured ? sender : null;
            _pendingOpenUrl = string.Empty;
            _pendingOpenUntil = 0f;
            // The raycast surface is ensured before the button listener is hooked, so the object
            // can receive pointer events either way.
            EnsureRaycastSurface();
            RegisterNativeButtonClick();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null) return;

            // A right click always reaches the policy; a left click only does so with Shift, Ctrl
            // or Alt held. A plain left click is handled only through a native Button, if there is
            // one.
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                HandleClick(true);
                return;
            }

            if (eventData.button == PointerEventData.InputButton.Left && HasAnyModifierHeld())
            {
                HandleClick(false);
            }
        }

        /// <summary>
        /// Native Button clicks count as left clicks; the modifier keys are read later in
        /// HandleClick.
        /// </summary>
        private void HandleNativeButtonClick()
        {
            HandleClick(false);
        }

        private static bool HasAnyModifierHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) ||
                   Input.GetKey(KeyCode.RightShift) ||
                   Input.GetKey(KeyCode.LeftControl) ||
                   Input.GetKey(KeyCode.RightControl) ||
                   Input.GetKey(KeyCode.LeftAlt) ||
                   Input.GetKey(KeyCode.RightAlt);
        }

        /// <summary>
        /// Gathers the mouse button, the modifier keys and this row's state, lets
        /// ChatClickActionPolicy choose an action, then runs it under the cooldown.
        /// </summary>
        private void HandleClick(bool isRightButton)
        {
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            ChatClickDecision decision = ChatClickActionPolicy.Decide(new ChatClickContext
            {
                IsRightButton = isRightButton,
                ShiftHeld = shift,
                ControlHeld = control,
                AltHeld = alt,
                HasPayload = !string.IsNullOrWhiteSpace(_payload),
                LinkOpeningEnabled = Plugin.ShouldApplyChatUrlLinks,
                HasSafeUrl = !string.IsNullOrWhiteSpace(_safeUrl),
                HasSenderBinding = _sender != null && _sender.ExactTupleCaptured
            });

            // Ignore exits before the cooldown check, so stray clicks do not block the next real
            // one.
            if (decision.Action == ChatClickAction.Ignore) return;
            // Uses unscaled time so pausing or time scaling does not stretch the cooldown; e.g.
            // actions at 5.00s and 5.10s mean the second is dropped, while one at 5.30s runs. The
            // copy setting is checked again here because it may have changed since the row was set
            // up.
            if (!Plugin.ShouldApplyChatCopy || Time.unscaledTime - _lastActionTime < ClickCooldownSeconds) return;
            // The time is stamped before the action runs, so Denied outcomes also start the
            // cooldown.
            _lastActionTime = Time.unscaledTime;

            switch (decision.Action)
            {
                case ChatClickAction.CopyMessage:
                    CopyMessage();
                    break;
                case ChatClickAction.GuardedSafeLink:
                    HandleGuardedSafeLink();
                    break;
                case ChatClickAction.CopyScopedIdentityEvidence:
                    CopyScopedIdentityEvidence();
                    break;
                case ChatClickAction.OpenNativeIdCard:
                    OpenNativeIdCard();
                    break;
                case ChatClickAction.Denied:
                    NotifyDenied(decision.Reason);
                    break;
            }
        }

        private void CopyMessage()
        {
            GUIUtility.systemCopyBuffer = _payload;
            PlayClickCue();
            // When the row has a URL, the notification also explains the Shift-click link flow.
            Plugin.AddLocalNotification(string.IsNullOrWhiteSpace(_safeUrl)
                ? Plugin.FormatGalsaViaAction("Copied", "chat text.", false)
                : Plugin.FormatGalsaViaAction("Copied", "chat text. Shift-left-click once copies/warns; Shift-left-click again opens the link.", true));
        }

        /// <summary>
        /// First click copies the URL and arms a 10s window; a matching click inside that window
        /// opens it. E.g. a click at t=20 sets the deadline to 30, a click at 29.5 opens, but a
        /// click at 31 copies again and moves the deadline to 41.
        /// </summary>
        private void HandleGuardedSafeLink()
        {
            // The URL comparison ignores case; the deadline is inclusive, so a click exactly at
            // the deadline still opens.
            bool confirmedOpen = string.Equals(_pendingOpenUrl, _safeUrl, StringComparison.OrdinalIgnoreCase) &&
                                 Time.unscaledTime <= _pendingOpenUntil;
            if (confirmedOpen)
            {
                Application.OpenURL(_safeUrl);
                // The pending state is cleared after opening, so a third click starts over with a
                // copy.
                _pendingOpenUrl = string.Empty;
                _pendingOpenUntil = 0f;
                PlayClickCue();
                Plugin.AddLocalNotification(Plugin.FormatGalsaViaAction("Opening chat link", "Be careful with random links.", true));
            }
            else
            {
                GUIUtility.systemCopyBuffer = _safeUrl;
                _pendingOpenUrl = _safeUrl;
                _pendingOpenUntil = Time.unscaledTime + LinkConfirmationSeconds;
                PlayClickCue();
                Plugin.AddLocalNotification(Plugin.FormatGalsaViaAction("Link copied", "Be careful with random links. Shift-left-click the same link again within 10s to open.", true));
            }
        }

        /// <summary>
        /// Copies evidence about the sender only if the live row still resolves to the captured
        /// tuple and ScopedSenderEvidencePolicy agrees; every failure goes to NotifyDenied.
        /// </summary>
        private void CopyScopedIdentityEvidence()
        {
            if (!TryResolveCurrentSender(out NativeIdCardTarget resolved))
            {
                NotifyDenied("the exact sender tuple changed; use the native player panel and a fresh local audit snapshot");
                return;
            }

            LobbySafetyAccessState accessState = SteamIdModerationController.GetLocalAccessState(out bool privateViewAvailable, out string privateReason);
            // Only Host and HelperReady count as privileged; the private-view outputs are not used
            // here.
            bool privileged = accessState == LobbySafetyAccessState.Host || accessState == LobbySafetyAccessState.HelperReady;
            // UniqueCurrentAgreement and FreshAtClick are passed as true on the strength of the
            // resolve that has just passed, and the tuple match is checked again for the policy.
            bool built = ScopedSenderEvidencePolicy.TryBuild(new ScopedSenderEvidenceContext
            {
                HasSenderBinding = _sender.ExactTupleCaptured,
                UniqueCurrentAgreement = true,
                FreshAtClick = true,
                ExactTupleMatches = ExactTupleMatches(resolved),
                PrivilegedObserver = privileged,
                SteamId = resolved.SteamId,
                PlayerId = resolved.PlayerId,
                NativeRowIndex = resolved.PlayerIndex,
                SessionRowCorrelator = _sender.SessionRowCorrelator
            }, out string evidence, out string denial);

            if (!built)
            {
                NotifyDenied(denial);
                return;
            }

            // The clipboard is written only after the policy has built the evidence.
            GUIUtility.systemCopyBuffer = evidence;
            PlayClickCue();
            Plugin.AddLocalNotification(Plugin.FormatGalsaViaAction("Player details copied", "For reference only. Check the player in the player list before taking any action.", true));
        }

        private void OpenNativeIdCard()
        {
            if (_sender == null)
            {
                NotifyDenied("this row has no exact player-sender binding");
                return;
            }

            // The stored tuple and the caller kind go to NativeIdCardController; a false result
            // means the live player row no longer matches what was captured.
            if (!NativeIdCardController.TryOpen("chat-row", _sender.SteamId, _sender.NativeRowIndex, _sender.PlayerId, _sender.Row, _sender.NetworkTransform, true, CurrentCallerKind()))
            {
                NotifyDenied("the exact sender tuple changed; reopen the current player panel before trying again");
                return;
            }
            PlayClickCue();
        }

        /// <summary>
        /// Needs three things: a bound sender, a successful current-row resolve for
        /// "chat-evidence", and an exact match of the resolved target against the stored tuple.
        /// </summary>
        private bool TryResolveCurrentSender(out NativeIdCardTarget target)
        {
            target = null;
            return _sender != null &&
                   NativeIdCardController.TryResolveCurrentRow("chat-evidence", _sender.SteamId, _sender.NativeRowIndex, _sender.PlayerId, _sender.Row, _sender.NetworkTransform, true, CurrentCallerKind(), out target, out NativeIdCardResolutionDecision _, false) &&
                   ExactTupleMatches(target);
        }

        /// <summary>
        /// Strings compare ordinally and the row and network transform by reference, so a rebuilt
        /// row object fails even if its IDs are the same.
        /// </summary>
        private bool ExactTupleMatches(NativeIdCardTarget target)
        {
            return _sender != null &&
                   target != null &&
                   target.PlayerIndex == _sender.NativeRowIndex &&
                   string.Equals(target.SteamId, _sender.SteamId, StringComparison.Ordinal) &&
                   string.Equals(target.PlayerId, _sender.PlayerId, StringComparison.Ordinal) &&
                   ReferenceEquals(target.Row, _sender.Row) &&
                   ReferenceEquals(target.NetworkTransform, _sender.NetworkTransform);
        }

        /// <summary>
        /// Anything other than Host or HelperReady, including unknown states, maps to OrdinaryUser.
        /// </summary>
        private static NativeIdCardCallerKind CurrentCallerKind()
        {
            LobbySafetyAccessState accessState = SteamIdModerationController.GetLocalAccessState(out _, out _);
            if (accessState == LobbySafetyAccessState.Host)
            {
                return NativeIdCardCallerKind.Host;
            }
            if (accessState == LobbySafetyAccessState.HelperReady)
            {
                return NativeIdCardCallerKind.AuthenticatedHelper;
            }
            return NativeIdCardCallerKind.OrdinaryUser;
        }

        /// <summary>
        /// Only the category from ChatActionDenialLogPolicy is logged, never the raw reason text,
        /// and nothing is shown to the player.
        /// </summary>
        private static void NotifyDenied(string reason)
        {
            string category = ChatActionDenialLogPolicy.CategorizeReason(reason);
            Plugin.Log?.LogWarning("Chat row action stayed locked: " + category + ".");
        }

        /// <summary>
        /// A missing SFXManager is skipped through the null-conditional, and any exception is
        /// logged by type name only.
        /// </summary>
        private static void PlayClickCue()
        {
            try
            {
                MonoSingleton<SFXManager>.I?.PlayUIClick();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Chat row click cue skipped safely: " + ex.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Makes sure the controller's object has a Graphic that receives raycasts, either by
        /// turning on the existing one or by adding a nearly invisible white Image.
        /// </summary>
        private void EnsureRaycastSurface()
        {
            Graphic existingGraphic = GetComponent<Graphic>();
            if (existingGraphic == null)
            {
                Image hitTarget = gameObject.AddComponent<Image>();
                hitTarget.color = new Color(1f, 1f, 1f, 0.001f);
                hitTarget.raycastTarget = true;
            }
            else
            {
                existingGraphic.raycastTarget = true;
            }
        }

        /// <summary>
        /// Hooks the Button on the same object at most once per controller; without a Button, plain
        /// left clicks do nothing.
        /// </summary>
        private void RegisterNativeButtonClick()
        {
            if (_nativeButtonListenerRegistered)
            {
                return;
            }

            Button button = GetComponent<Button>();
            if (button == null)
            {
                return;
            }

            _nativeButton = button;
            button.onClick.AddListener(HandleNativeButtonClick);
            _nativeButtonListenerRegistered = true;
        }

        /// <summary>
        /// The listener is removed so the Button no longer calls into this destroyed controller.
        /// </summary>
        private void OnDestroy()
        {
            if (_nativeButtonListenerRegistered && _nativeButton != null)
            {
                _nativeButton.onClick.RemoveListener(HandleNativeButtonClick);
            }

            _nativeButton = null;
            _nativeButtonListenerRegistered = false;
        }

    }
}
