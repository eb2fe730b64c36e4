/*
 * Builds the menu window's IMGUI styles from the current UI theme, caches them, and holds the
 * window's starting state: edit buffers, status text and static thanks data. EnsureStyles returns
 * early while its cached styles still match the theme key and the runtime texture generation and
 * those textures are alive. Otherwise it rebuilds every style in a fixed order, because later
 * styles are copied from earlier ones. It reads GUI.skin, so it has to run during an OnGUI pass.
 */
using System;
using System.Collections.Generic;
using GalsaVia.QoLTweaks.Core;
using GalsaVia.QoLTweaks.Data;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    internal sealed partial class QolMenuWindow : MonoBehaviour
    {
        /// <summary>
        /// The window starts at x 120, y 95 and is 960 by 720.
        /// </summary>
        private Rect _windowRect = new Rect(120f, 95f, 960f, 720f);
        private string _message = "Manage GalsaVia QoL features without memorizing slash commands.";
        /// <summary>
        /// Text buffers for editable settings start empty rather than null, so they can be passed
        /// straight to IMGUI text fields.
        /// </summary>
        private string _sweepIntervalText = string.Empty;
        private string _reconnectRejoinHoldText = string.Empty;
        private string _flyPrecisionText = string.Empty;
        private string _hostMotdText = string.Empty;
        private string _fishingAidReactionText = string.Empty;
        private string _fishingAidClicksText = string.Empty;
        private string _fishingAidReleaseText = string.Empty;
        /// <summary>
        /// Width in pixels reserved for the label beside a text setting.
        /// </summary>
        private float _textSettingLabelWidth = 170f;
        private string _pingHighlightText = string.Empty;
        private string _pingMentionText = string.Empty;
        private string _pingSoundModeText = string.Empty;
        private string _chatOutlineIntensityText = string.Empty;
        private string _chatUiScaleText = string.Empty;
        private string _menuUiScaleText = string.Empty;
        private string _toastHoldText = string.Empty;
        private string _toastScaleText = string.Empty;
        private string _chatFontSizeText = string.Empty;
        private string _chatWindowHeightText = string.Empty;
        private string _chatHistoryRowsText = string.Empty;
        private string _localChatRangeText = string.Empty;
        private string _chatOutlineColorText = string.Empty;
        private string _blackChatOutlineColorText = string.Empty;
        private string _chatLimitText = string.Empty;
        private string _profileLimitText = string.Empty;
        private string _sessionLimitText = string.Empty;
        private string _selfSpeedText = string.Empty;
        private string _selfJumpText = string.Empty;
        private string _selfGravityText = string.Empty;
        private string _selectedSafetySteamId = string.Empty;
        private string _safetyRosterQuery = string.Empty;
        private string _selectedBannedSteamId = string.Empty;
        private string _offlineBanSteamIdText = string.Empty;
        /// <summary>
        /// Theme key the current styles were built for; its empty start value never matters,
        /// because _windowStyle is still null on the first call and forces a build.
        /// </summary>
        private string _renderedThemeKey = string.Empty;
        private string _stateLabel = "Saved";
        private string _stateDetail = "Loaded saved menu values.";
        private readonly StatisticsPulseReader _statisticsPulseReader = new StatisticsPulseReader();
        private string _statisticsPulseUnavailableReason = "Press Refresh to load the game's saved stats.";
        private string _statisticsPulseNote = "Achievements are counted only when you press Refresh.";
        /// <summary>
        /// The ordinal comparer makes keys case-sensitive and culture-independent, so two keys that
        /// differ only in case are kept apart.
        /// </summary>
        private readonly Dictionary<string, string> _settingUndoValues = new Dictionary<string, string>(StringComparer.Ordinal);

        public QolMenuWindow()
        {
        }

        /// <summary>
        /// Rebuilds all cached styles when any of the cache checks fails, and costs only a few
        /// comparisons when nothing has changed.
        /// </summary>
        private void EnsureStyles()
        {
            // The theme is reassigned on every call, even when the cache is kept, so _theme always
            // reflects GalsaViaUiTheme.Current.
            _theme = GalsaViaUiTheme.Current;
            // Styles are reused only if they exist, were built for the same theme key and texture
            // generation, and the runtime textures still exist; failing any one check rebuilds
            // everything.
            if (_windowStyle != null
                && string.Equals(_renderedThemeKey, _theme.Key, StringComparison.Ordinal)
                && _renderedTextureGeneration == GalsaViaUiTheme.RuntimeTextureGeneration
                && GalsaViaUiTheme.AreRuntimeTexturesAlive())
            {
                return;
            }

            // For example, a theme switch changes the key and a texture reset bumps the
            // generation; either one makes the next call rebuild.
            _renderedThemeKey = _theme.Key;
            _windowBackgroundTexture = GalsaViaUiTheme.GetSolidTexture(_theme.Window);

            // Top padding of 46 compared with 14 at the bottom leaves extra space above the
            // window's content.
            _windowStyle = new GUIStyle(GUI.skin.window)
            {
                padding = new RectOffset(16, 16, 46, 14),
                normal =
                {
                    background = _windowBackgroundTexture,
                    textColor = _theme.LabelText
                }
            };

            _headerBoxStyle = new GUIStyle(GUI.skin.box)
            {
                normal =
                {
                    background = GalsaViaUiTheme.GetSolidTexture(_theme.Header)
                }
            };

            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                normal = { textColor = _theme.HeaderText }
            };

            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                normal = { textColor = _theme.LabelText }
            };

            // The text color is 35 percent of the way from the small-text color toward the label
            // color; richText is off, so markup in messages shows literally.
            _smallStyle = new GUIStyle(GUI.skin.label)
            {
                richText = false,
                fontSize = 15,
                fontStyle = FontStyle.Bold,
                wordWrap = true,
                normal = { textColor = Color.Lerp(_theme.SmallText, _theme.LabelText, 0.35f) }
            };

            // The neutral button style must exist first, because the four state button styles
            // below are built from it.
            _buttonStyle = GalsaViaUiTheme.CreateNeutralButtonStyle(GUI.skin.button, _theme, 13);

            _activeButtonStyle = GalsaViaUiTheme.CreateStateButtonStyle(
                _buttonStyle,
                _theme.ActiveAccent,
                _theme.FieldFocusedBorder,
                _theme.ActiveStateText,
                13);

            _enabledButtonStyle = GalsaViaUiTheme.CreateStateButtonStyle(
                _buttonStyle,
                _theme.EnabledAccent,
                Color.Lerp(_theme.EnabledAccent, Color.white, 0.28f),
                _theme.EnabledButtonText,
                13);

            _disabledButtonStyle = GalsaViaUiTheme.CreateStateButtonStyle(
                _buttonStyle,
                _theme.DisabledAccent,
                Color.Lerp(_theme.DisabledAccent, Color.white, 0.20f),
                _theme.DisabledButtonText,
                13);

            // Unlike the enabled and disabled borders, which are blended toward white, the
            // experimental border is blended 25 percent toward black.
            _experimentalButtonStyle = GalsaViaUiTheme.CreateStateButtonStyle(
                _buttonStyle,
                _theme.ExperimentalAccent,
                Color.Lerp(_theme.ExperimentalAccent, Color.black, 0.25f),
                _theme.ExperimentalButtonText,
                13);

            _boxStyle = new GUIStyle(GUI.skin.box)
            {
                padding = new RectOffset(12, 12, 10, 10),
                normal =
                {
                    background = GalsaViaUiTheme.GetSolidTexture(_theme.Panel),
                    textColor = _theme.LabelText
                }
            };

            // Base section box; the accented and experimental boxes below are copied from it, so
            // it must be built before them.
            _sectionBoxStyle = new GUIStyle(GUI.skin.box)
            {
                padding = new RectOffset(14, 14, 12, 12),
                margin = new RectOffset(0, 0, 0, 0),
                border = new RectOffset(1, 1, 1, 1),
                normal =
                {
                    background = GalsaViaUiTheme.GetPanelTexture(_theme.SectionPanel, _theme.SectionBorder),
                    textColor = _theme.LabelText
                }
            };

            _comfortSectionBoxStyle = CreateAccentedSectionStyle(_theme.ComfortAccent);
            _chatSectionBoxStyle = CreateAccentedSectionStyle(_theme.ChatAccent);
            _identitySectionBoxStyle = CreateAccentedSectionStyle(_theme.IdentityAccent);
            _personalizationSectionBoxStyle = CreateAccentedSectionStyle(_theme.PersonalizationAccent);
            _accessibilitySectionBoxStyle = CreateAccentedSectionStyle(_theme.AccessibilityAccent);

            // Built like an accented section, but it uses the theme's experimental border color
            // instead of an accent.
            _experimentalBoxStyle = new GUIStyle(_sectionBoxStyle)
            {
                normal =
                {
                    background = GalsaViaUiTheme.GetPanelTexture(_theme.SectionPanel, _theme.ExperimentalBorder),
                    textColor = _theme.LabelText
                }
            };

            _sectionHeaderStyle = new GUIStyle(_labelStyle)
            {
                fontSize = 17,
                normal = { textColor = _theme.LabelText }
            };

            // Copies the small style but turns richText back on, so only navigation hints
            // interpret markup.
            _navigationHintStyle = new GUIStyle(_smallStyle)
            {
                richText = true
            };

            // Right padding is 56 while the left is 14, keeping footer text clear of the window's
            // right side.
            _footerBoxStyle = new GUIStyle(GUI.skin.box)
            {
                padding = new RectOffset(14, 56, 10, 10),
                border = new RectOffset(1, 1, 1, 1),
                normal =
                {
                    background = GalsaViaUiTheme.GetPanelTexture(_theme.FooterBackground, _theme.FooterBorder),
                    textColor = _theme.FooterText
                }
            };

            _footerTextStyle = new GUIStyle(GUI.skin.label)
            {
                richText = false,
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                wordWrap = true,
                normal = { textColor = _theme.FooterText }
            };

            _textFieldStyle = GalsaViaUiTheme.CreateTextInputStyle(GUI.skin.textField, _theme, 14, true);

            // The generation is recorded last, so if an earlier step throws, the stored generation
            // stays stale and the next call rebuilds.
            _renderedTextureGeneration = GalsaViaUiTheme.RuntimeTextureGeneration;
        }

        /// <summary>
        /// Copies _sectionBoxStyle, so it may only be called after that style is built in
        /// EnsureStyles.
        /// </summary>
        private GUIStyle CreateAccentedSectionStyle(Color accent)
        {
            // Only the background changes: the section panel color keeps the accent as its border,
            // while padding, margin and border sizes are inherited.
            return new GUIStyle(_sectionBoxStyle)
            {
                normal =
                {
                    background = GalsaViaUiTheme.GetPanelTexture(_theme.SectionPanel, accent),
                    textColor = _theme.LabelText
                }
            };
        }

        /// <summary>
        /// Sets the same text color for all eight normal and "on" states, so label color does not
        /// shift on hover, press, focus or toggle.
        /// </summary>
        private static void SetAllStateTextColors(GUIStyle style, Color text)
        {
            style.normal.textColor = text;
            style.hover.textColor = text;
            style.active.textColor = text;
            style.focused.textColor = text;
            style.onNormal.textColor = text;
            style.onHover.textColor = text;
            style.onActive.textColor = text;
            style.onFocused.textColor = text;
        }

        /// <summary>
        /// Fixed credits shown as thanks cards, each with a name, a received title and one message.
        /// </summary>
        private static readonly ThanksCard[] CommunityCrewCards = new ThanksCard[]
        {
            new ThanksCard(
                "quiet_tester",
                "Quality \"the sacrifice\" Tester",
                "Large-lobby QA, crash logs, and patient reconnect testing when things go sideways."),
            new ThanksCard(
                "Morgan",
                "Partner in Crime ♥",
                "GalsaVia's trusted co-conspirator for testing, experiments, and keeping GalsaVia honest.")
        };

        /// <summary>
        /// Built once during static initialization by rolling the ledger transactions up per
        /// identity, and shared by all window instances.
        /// </summary>
        private static readonly SupporterIdentityRollup[] SupporterRollups =
            SupporterLedgerPolicy.RollUp(SupporterLedgerData.Transactions);

        /// <summary>
        /// Immutable display record for one thanks entry.
        /// </summary>
        private sealed class ThanksCard
        {
            internal ThanksCard(string name, string received, params string[] messages)
            {
                Name = name;
                Received = received;
                // A null params array becomes an empty one, so Messages can always be enumerated
                // without a null check.
                Messages = messages ?? Array.Empty<string>();
            }

            internal string Name { get; }
            internal string Received { get; }
            internal IReadOnlyList<string> Messages { get; }
        }

        /// <summary>
        /// Five of the six values share names with the accented section styles built in
        /// EnsureStyles; Experimental shares its name with the separate experimental box style.
        /// </summary>
        private enum FeatureSectionTone
        {
            Comfort,
            Chat,
            Identity,
            Personalization,
            Experimental,
            Accessibility
        }
    }
}
