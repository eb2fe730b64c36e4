/*
 * A Unity component on a minimap icon graphic that, while enabled, turns a left click into a
 * request to open the player's ID card through MiniMapPlayerLabelPatch.OpenIdCardFromMiniMap.
 * Configure stores the player identity, the expected row and the expected transform, and switches
 * the graphic's raycast target on for clicks. It remembers the graphic's own flag so the flag can
 * be restored later. DisableAndDestroy clears that state once and removes the component. OnDestroy
 * restores the flag and unregisters the handler under the icon id given to SetOwnerIconInstanceId.
 */
using System;
using System.Collections.Concurrent;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using PurrNet;

namespace GalsaVia.QoLTweaks.Patches
{
    internal sealed class MiniMapIdCardClickHandler : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// -1 marks no player; DisableAndDestroy resets the index to this value.
        /// </summary>
        private int _playerIndex = -1;
        private string _steamId = string.Empty;
        private string _playerId = string.Empty;
        private PlayerItemController _expectedRow;
        private NetworkTransform _expectedTransform;
        private bool _enabled;
        private bool _raycastCaptured;
        private bool _originalRaycastTarget;
        /// <summary>
        /// Stays zero until SetOwnerIconInstanceId is called. OnDestroy passes it to
        /// UnregisterOwnedHandler.
        /// </summary>
        private int _ownerIconInstanceId;
        /// <summary>
        /// Makes DisableAndDestroy run its clearing and Destroy call only once, however often it is
        /// called.
        /// </summary>
        private bool _destroyRequested;

        internal void SetOwnerIconInstanceId(int iconInstanceId)
        {
            _ownerIconInstanceId = iconInstanceId;
        }

        public void Configure(
            int playerIndex,
            string steamId,
            string playerId,
            PlayerItemController expectedRow,
            NetworkTransform expectedTransform,
            bool enabled)
        {
            _playerIndex = playerIndex;
            // Null ids are stored as empty strings, so the click call never passes null for them.
            _steamId = steamId ?? string.Empty;
            _playerId = playerId ?? string.Empty;
            _expectedRow = expectedRow;
            _expectedTransform = expectedTransform;
            _enabled = enabled;

            Graphic graphic = GetComponent<Graphic>();
            if (graphic == null)
            {
                // Without a Graphic there is no raycast flag to manage. The fields above are still
                // updated.
                return;
            }

            // Only the first Configure reads the original flag. A later call would read back the
            // value this method set itself.
            if (!_raycastCaptured)
            {
                _originalRaycastTarget = graphic.raycastTarget;
                _raycastCaptured = true;
            }

            // If the original flag was false, enabled true gives true and a later enabled false
            // gives false again. An original true stays true either way.
            graphic.raycastTarget = enabled || _originalRaycastTarget;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Ignores clicks while disabled, null events and every button but the left one.
            if (!_enabled || eventData == null || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            MiniMapPlayerLabelPatch.OpenIdCardFromMiniMap(
                _playerIndex,
                _steamId,
                _playerId,
                _expectedRow,
                _expectedTransform);
        }

        internal void DisableAndDestroy()
        {
            if (_destroyRequested)
            {
                return;
            }

            // With _enabled false, a click that still reaches this component returns early in
            // OnPointerClick.
            _enabled = false;
            _playerIndex = -1;
            _steamId = string.Empty;
            _playerId = string.Empty;
            _expectedRow = null;
            _expectedTransform = null;

            Graphic graphic = GetComponent<Graphic>();
            if (graphic != null && _raycastCaptured)
            {
                graphic.raycastTarget = _originalRaycastTarget;
            }

            _destroyRequested = true;
            // Destroy is normally end-of-frame. Stop immediately so chat refresh
            // cannot leave a same-frame second owner for a replacement label.
            enabled = false;
            UnityEngine.Object.Destroy(this);
        }

        private void OnDestroy()
        {
            // Runs on every destroy path, including the Destroy call at the end of
            // DisableAndDestroy, so the flag is restored even when the object goes away without
            // that call.
            Graphic graphic = GetComponent<Graphic>();
            if (graphic != null && _raycastCaptured)
            {
                graphic.raycastTarget = _originalRaycastTarget;
            }

            MiniMapPlayerLabelPatch.UnregisterOwnedHandler(
                _ownerIconInstanceId,
                this);
        }
    }
}
