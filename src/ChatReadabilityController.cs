/*
 * A per-frame watcher that calls ChatReadabilityPatch.RefreshVisibleChat only when one of its
 * tracked inputs has changed since the last refresh. The inputs are the plugin's chat settings,
 * the UIManager message-panel state, the screen size and the patch's refresh request version. The
 * _last fields hold the inputs as they were at the last refresh. On a separate five-second
 * schedule it calls PruneDestroyedState, whether or not any chat presentation is active.
 */
using GalsaVia.QoLTweaks.Patches;
using PurrNet;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    internal sealed class ChatReadabilityController : MonoBehaviour
    {
        /// <summary>
        /// The defaults are false and zero, and zero percent differs from the neutral 100. So on
        /// the first frame chatPresentationWasApplied is true, the comparison fails, and one
        /// refresh runs that records real values.
        /// </summary>
        private bool _lastReadability;
        private bool _lastBackdrop;
        private int _lastChatScalePercent;
        private int _lastChatFontPercent;
        private int _lastChatHeightPercent;
        private bool _lastMessagePanelHidden;
        private bool _lastMessagePanelActivated;
        private int _lastScreenWidth;
        private int _lastScreenHeight;
        private int _lastRefreshRequestVersion;
        /// <summary>
        /// This holds Time.unscaledTime, not scaled time, so pruning keeps its schedule while the
        /// game is paused or time-scaled.
        /// </summary>
        private float _nextDestroyedStatePruneAt;
        private const float DestroyedStatePruneIntervalSeconds = 5f;

        private void Update()
        {
            bool readability = Plugin.ShouldApplyChatReadability;
            bool backdrop = Plugin.ShouldApplyPersistentChatBackdrop;
            int chatScale = Plugin.LockedChatUiScalePercent;
            int chatFont = Plugin.LockedChatFontSizePercent;
            int chatHeight = Plugin.LockedChatWindowHeightPercent;
            // Presentation counts as active when either toggle is on or any locked percent differs
            // from 100.
            bool chatPresentationActive = readability || backdrop ||
                chatScale != 100 || chatFont != 100 || chatHeight != 100;
            bool chatPresentationWasApplied = _lastReadability || _lastBackdrop ||
                _lastChatScalePercent != 100 || _lastChatFontPercent != 100 ||
                _lastChatHeightPercent != 100;
            // This path is taken only when nothing is applied now and nothing was applied at the
            // last refresh. When settings return to neutral, one more full pass still runs,
            // because the recorded values are not yet neutral, so the refresh can undo the old
            // presentation. After that frame this early path takes over.
            if (!chatPresentationActive && !chatPresentationWasApplied)
            {
                if (Time.unscaledTime >= _nextDestroyedStatePruneAt)
                {
                    _nextDestroyedStatePruneAt = Time.unscaledTime +
                        DestroyedStatePruneIntervalSeconds;
                    ChatReadabilityPatch.PruneDestroyedState();
                }
                return;
            }
            // Pruning follows the same five-second schedule on the active path, so it runs at most
            // once per interval either way.
            if (Time.unscaledTime >= _nextDestroyedStatePruneAt)
            {
                _nextDestroyedStatePruneAt = Time.unscaledTime +
                    DestroyedStatePruneIntervalSeconds;
                ChatReadabilityPatch.PruneDestroyedState();
            }
            UIManager ui = MonoSingleton<UIManager>.I;
            // A missing UIManager counts as a panel that is neither hidden nor activated.
            bool hidden = ui != null && ui.IsMessagePanelHidden;
            bool activated = ui != null && ui.IsMessagePanelActivated;
            int screenWidth = Screen.width;
            int screenHeight = Screen.height;
            // The patch's version counter lets other code force a refresh when none of the other
            // inputs changed.
            int refreshRequestVersion = ChatReadabilityPatch.RefreshRequestVersion;
            // Unless at least one of the ten inputs differs from its recorded value, the frame
            // does no UI work.
            if (readability == _lastReadability && backdrop == _lastBackdrop &&
                chatScale == _lastChatScalePercent &&
                chatFont == _lastChatFontPercent &&
                chatHeight == _lastChatHeightPercent &&
                hidden == _lastMessagePanelHidden &&
                activated == _lastMessagePanelActivated &&
                screenWidth == _lastScreenWidth &&
                screenHeight == _lastScreenHeight &&
                refreshRequestVersion == _lastRefreshRequestVersion)
            {
                return;
            }

            // The snapshot is recorded before the refresh, so the same inputs on the next frame
            // take the early return above.
            _lastReadability = readability;
            _lastBackdrop = backdrop;
            _lastChatScalePercent = chatScale;
            _lastChatFontPercent = chatFont;
            _lastChatHeightPercent = chatHeight;
            _lastMessagePanelHidden = hidden;
            _lastMessagePanelActivated = activated;
            _lastScreenWidth = screenWidth;
            _lastScreenHeight = screenHeight;
            _lastRefreshRequestVersion = refreshRequestVersion;
            ChatReadabilityPatch.RefreshVisibleChat();
        }
    }
}
