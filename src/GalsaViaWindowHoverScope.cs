/*
 * Tracks the screen rectangles of IMGUI windows with the frame they were last seen, and picks one
 * hovered window per frame by priority. Windows call RegisterWindow during their GUI pass and
 * UnregisterWindow when they go away. Queries look only at fresh stamps and at hover state from
 * the current frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GalsaVia.QoLTweaks
{
    internal static class GalsaViaWindowHoverScope
    {
        private readonly struct WindowRectStamp
        {
            internal WindowRectStamp(Rect rect, int frame) { Rect = rect; Frame = frame; }
            internal Rect Rect { get; }
            internal int Frame { get; }
        }

        private static int _hoveredWindowId;
        private static int _hoveredPriority;
        /// <summary>
        /// -1 means no window is hovered, because no frame count equals it.
        /// </summary>
        private static int _hoveredFrame = -1;
        private static readonly Dictionary<int, WindowRectStamp> WindowRects =
            new Dictionary<int, WindowRectStamp>();

        /// <summary>
        /// Counts a rectangle only if it was registered within the last two frames: one stamped at
        /// frame 100 still counts at 102 but not at 103, so a window that stops registering soon
        /// stops matching.
        /// </summary>
        internal static bool IsPointOverAnyWindow(Vector2 point)
        {
            int now = Time.frameCount;
            foreach (WindowRectStamp stamp in WindowRects.Values)
            {
                if (now - stamp.Frame <= 2 && stamp.Rect.Contains(point)) return true;
            }
            return false;
        }

        internal static bool IsScreenMouseOverAnyWindow()
        {
            Vector3 mouse = Input.mousePosition;
            // Input.mousePosition measures y up from the bottom while GUI rectangles measure y
            // down from the top, so y is flipped.
            return IsPointOverAnyWindow(new Vector2(mouse.x, Screen.height - mouse.y));
        }

        internal static void RegisterWindow(int windowId, Rect screenRect, int priority)
        {
            WindowRects[windowId] = new WindowRectStamp(screenRect, Time.frameCount);
            Event current = Event.current;
            if (current == null || !screenRect.Contains(current.mousePosition)) return;

            int frame = Time.frameCount;
            // On a new frame the first window containing the mouse wins outright. Later windows in
            // that frame replace it at equal or higher priority, so ties go to the last one
            // registered.
            if (_hoveredFrame != frame || priority >= _hoveredPriority)
            {
                _hoveredWindowId = windowId;
                _hoveredPriority = priority;
                _hoveredFrame = frame;
            }
        }

        internal static bool IsWindowHovered(int windowId)
        {
            return _hoveredFrame == Time.frameCount && _hoveredWindowId == windowId;
        }

        internal static void UnregisterWindow(int windowId)
        {
            WindowRects.Remove(windowId);
            if (_hoveredFrame == Time.frameCount && _hoveredWindowId == windowId)
            {
                _hoveredWindowId = 0;
                _hoveredPriority = 0;
                _hoveredFrame = -1;
            }
        }
    }
}
