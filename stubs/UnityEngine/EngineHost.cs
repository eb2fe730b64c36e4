// Stand-in for the Unity player loop host (Unity engine): EngineHost drives frames, input, IMGUI clicks/typing and UI presses for the example and tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>One control drawn in an OnGUI pass.</summary>
    public sealed class GuiRecord
    {
        public string Window { get; }
        public string Kind { get; }
        public string Text { get; }
        /// <summary>False for a control drawn while GUI.enabled was off: greyed out, a click does nothing.</summary>
        public bool Enabled { get; }

        public GuiRecord(string window, string kind, string text, bool enabled = true)
        {
            Window = window;
            Kind = kind;
            Text = text;
            Enabled = enabled;
        }

        public override string ToString() => Kind + ": " + Text + (Enabled ? string.Empty : " (disabled)");
    }

    public static class EngineHost
    {
        public static float FrameSeconds { get; set; } = 1f / 30f;
        public static TextWriter Output { get; set; } = Console.Out;
        public static string WebBaseAddress { get; set; }

        public static Vector3 MousePosition
        {
            get => InputState.mousePosition;
            set => InputState.mousePosition = value;
        }

        public static IReadOnlyList<GuiRecord> LastGuiPass => Gui.lastPass;

        public static void Step()
        {
            Time.Advance(FrameSeconds);
            InputState.BeginFrame();

            foreach (MonoBehaviour mb in Engine.behaviours.ToArray())
            {
                if (Engine.IsLive(mb) && Engine.started.Add(mb)) Engine.SendMessage(mb, "Start");
            }
            var updating = Engine.behaviours.Where(mb => Engine.started.Contains(mb)).ToArray();
            foreach (MonoBehaviour mb in updating)
            {
                if (Engine.IsLive(mb)) Engine.SendMessage(mb, "Update");
            }
            Coroutines.StepAll();
            foreach (MonoBehaviour mb in updating)
            {
                if (Engine.IsLive(mb)) Engine.SendMessage(mb, "LateUpdate");
            }
            Gui.RunPasses();
            Engine.FlushDestroyQueue();
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++) Step();
        }

        public static void RunSeconds(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / FrameSeconds - 1e-4));
            RunFrames(frames);
        }

        public static void PressKey(KeyCode key) => InputState.pendingPress.Add(key);
        public static void HoldKey(KeyCode key) => InputState.pendingHold.Add(key);
        public static void ReleaseKey(KeyCode key) => InputState.pendingRelease.Add(key);
        /// <summary>Turns the mouse wheel by <paramref name="delta"/> notches (positive is away from the player) for one frame.</summary>
        public static void Scroll(float delta) => InputState.pendingScroll += delta;

        /// <summary>Clicks the <paramref name="occurrence"/>-th IMGUI button or toggle (1 = first) whose text contains the text.</summary>
        public static void ClickGui(string textContains, int occurrence = 1)
        {
            Gui.pendingClick = textContains;
            Gui.pendingClickOccurrence = occurrence;
        }
        public static void TypeGui(int fieldIndex, string text) => Gui.pendingTyping[fieldIndex] = text;

        public static string DescribeLastGuiPass()
        {
            var sb = new StringBuilder();
            foreach (GuiRecord r in Gui.lastPass)
            {
                if (r.Kind == "window") sb.Append("window: ").AppendLine(r.Text);
                else sb.Append(r.Window != null ? "  " : string.Empty).AppendLine(r.ToString());
            }
            return sb.ToString();
        }

        /// <summary>The Unity UI labels (TextMesh Pro) active in the scene, each after its object's name.</summary>
        public static string DescribeActiveUiTexts()
        {
            var sb = new StringBuilder();
            foreach (TMPro.TMP_Text label in Engine.LiveObjects(typeof(TMPro.TMP_Text), false).Cast<TMPro.TMP_Text>())
            {
                if (label.isActiveAndEnabled && label.text.Length > 0) sb.Append("ui ").Append(label.name).Append(": ").AppendLine(label.text);
            }
            return sb.ToString();
        }

        public static bool Press(string nameOrText, bool right = false)
        {
            GameObject target = null;
            foreach (GameObject go in Engine.LiveObjects(typeof(GameObject), false).Cast<GameObject>())
            {
                if (go.name.IndexOf(nameOrText, StringComparison.OrdinalIgnoreCase) >= 0 && HasClickTarget(go)) { target = go; break; }
            }
            if (target == null)
            {
                foreach (Component c in Engine.LiveObjects(typeof(Component), false).Cast<Component>())
                {
                    string text = c is TMPro.TMP_Text tmp ? tmp.text : c is UI.Text t ? t.text : null;
                    if (text == null || text.IndexOf(nameOrText, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    for (Transform tr = c.transform; tr != null && target == null; tr = tr.parent)
                    {
                        if (HasClickTarget(tr.gameObject)) target = tr.gameObject;
                    }
                    if (target != null) break;
                }
            }
            if (target == null) return false;
            var data = new PointerEventData(EventSystem.current)
            {
                button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left
            };
            // Only a click goes to the chosen object, with no raycast and no pointer down or up,
            // so an object covered by other UI still gets it, unlike a real press through Unity's
            // EventSystem.
            ExecuteEvents.Execute<IPointerClickHandler>(target, data, (h, d) => h.OnPointerClick((PointerEventData)d));
            return true;
        }

        private static bool HasClickTarget(GameObject go) =>
            go.GetComponents<IPointerClickHandler>().Any(h => (!(h is Behaviour b) || b.enabled) && !(h is UI.Selectable s && !s.IsInteractable()));

        public static void Quit()
        {
            foreach (MonoBehaviour mb in Engine.behaviours.ToArray())
            {
                if (mb.IsAlive) Engine.SendMessage(mb, "OnApplicationQuit");
            }
            Engine.DestroyAll(true);
            Coroutines.Clear();
            PlayerPrefs.Save();
        }

        /// <summary>Keeps PlayerPrefs in this file between runs, and reads what it holds now.</summary>
        public static void KeepPlayerPrefsIn(string file) => PlayerPrefs.Load(file);

        public static void Reset()
        {
            Engine.ResetState();
            Coroutines.Clear();
            Time.ResetClock();
            InputState.Reset();
            PlayerPrefs.Load(null);
            Gui.Reset();
            SceneManager.ResetScene();
            WebBaseAddress = null;
            // The screen always resets to a fixed 1920 by 1080 here, whatever display is present,
            // whereas Unity reports the real window size.
            Screen.width = 1920;
            Screen.height = 1080;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Application.runInBackground = false;
            EventSystem.current = null;
            Unity.Services.Vivox.VivoxServiceInternal.Instance.Clear();
        }

        public static void SetActiveScene(int buildIndex, string name) => SceneManager.SetActive(new Scene(buildIndex, name));
    }
}
