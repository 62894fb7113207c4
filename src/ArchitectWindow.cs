/*
 * Draws a scaled IMGUI window for editing the plug-in's presets and keeps game input away from it.
 * The constructor seeds one Editor of field text per setting. Each Draw lays out rows whose
 * toggles and sliders write settings at once, while typed numbers wait in the editors until an
 * Apply, Apply All or Save range button parses and commits them, then calls plugin.Dirty and, for
 * Apply buttons, plugin.Apply. Pointer and focus state gathered in Draw, together with the frame
 * recorded by Close, feed Blocking, KeyboardBlocking and an invisible uGUI canvas sized to the
 * window. Branding supplies the logo from an embedded PNG.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace QuavaVex.LogisticsArchitect
{
    internal sealed class ArchitectWindow : IDisposable
    {
        /// <summary>
        /// Holds the text shown in a setting's fields, separate from the stored value, so
        /// half-typed or invalid input survives between GUI events until a button parses it.
        /// </summary>
        private sealed class Editor
        {
            public string Value;
            public string Min;
            public string Max;
            public string Step;

            /// <summary>
            /// Filled once from the setting; afterwards only a slider move rewrites Value, and Min,
            /// Max and Step change only by typing.
            /// </summary>
            public Editor(Setting s)
            {
                Value = Number(s.Value.Value);
                Min = Number(s.Minimum.Value);
                Max = Number(s.Maximum.Value);
                Step = Number(s.Step.Value);
            }
        }

        /// <summary>
        /// One width for every Apply and Apply All button, so the button column lines up across
        /// presets and rows.
        /// </summary>
        private const float ApplyButtonWidth = 100f;
        private readonly Plugin plugin;
        /// <summary>
        /// Keyed by Setting object; Dictionary.Add in the constructor throws if the same Setting
        /// appears in two presets.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Setting, Editor> editors =
            new System.Collections.Generic.Dictionary<Setting, Editor>();
        /// <summary>
        /// Position and size in unscaled GUI units; screen pixels are these times Scale.
        /// </summary>
        private Rect rect = new Rect(80, 65, 1000, 720);
        private Vector2 scroll;
        private bool ranges;
        /// <summary>
        /// Set on a press inside the window and cleared on any release, so a drag that leaves the
        /// window stays owned by it.
        /// </summary>
        private bool pointerHeld;
        private bool keyboardFocused;
        /// <summary>
        /// Last frame number that keeps the shield and blocking alive after Close; -1 keeps
        /// nothing.
        /// </summary>
        private int blockedThrough = -1;
        public bool Visible { get; private set; }

        public ArchitectWindow(Plugin plugin)
        {
            this.plugin = plugin;
            foreach (var preset in plugin.Settings.Presets)
            {
                foreach (var s in preset.Settings) editors.Add(s, new Editor(s));
            }
        }

        public void Toggle()
        {
            // Closing goes through Close so focus and the grace frame are reset; opening only sets
            // Visible.
            if (Visible) Close();
            else Visible = true;
        }

        public void Close()
        {
            Visible = false;
            pointerHeld = keyboardFocused = false;
            // Close on frame 100 sets 101, so ShieldActive stays true for the rest of this frame
            // and all of the next.
            blockedThrough = Time.frameCount + 1;
            // Drops IMGUI text focus so no field keeps receiving keys once hidden.
            GUIUtility.keyboardControl = 0;
        }

        // IMGUI panels receive clicks and typed keys after the underlying game
        // UI. An invisible canvas covering the panel uses the game's own
        // GraphicRaycaster ordering to keep dragging, buttons, text fields,
        // and scrolling inside this window.
        private GameObject shield;
        private RectTransform shieldRect;

        private bool ShieldActive => Visible || Time.frameCount <= blockedThrough;

        /// <summary>
        /// True only while visible and one of the window's LA.-named fields holds focus.
        /// </summary>
        public bool KeyboardBlocking => Visible && keyboardFocused;

        public bool Blocking
        {
            get
            {
                if (!ShieldActive) return false;
                var mouse = Input.mousePosition;
                float s = Scale;
                // Input.mousePosition has its origin at the bottom-left in pixels, the rect at the
                // top-left in unscaled units: at height 1440, Scale 1.333, a mouse at (400, 1340)
                // maps to (300, 75), inside the default rect.
                var overWindow = rect.Contains(new Vector2(mouse.x / s, (Screen.height - mouse.y) / s));
                // The last argument tells the policy whether the grace frames after Close are
                // still running.
                return InputPolicy.Block(Visible, overWindow, pointerHeld, keyboardFocused,
                    Time.frameCount <= blockedThrough);
            }
        }

        /// <summary>
        /// Screen height over 1080, kept between 0.65 and 1.40: 720 gives 0.667, 600 is raised to
        /// 0.65, 2160 is cut to 1.40.
        /// </summary>
        private float Scale => Mathf.Clamp(Screen.height / 1080f, 0.65f, 1.40f);

        public void UpdateShield()
        {
            // The shield is built once, the first time it is needed, and afterwards only switched
            // on and off.
            if (ShieldActive && shield == null)
            {
                // A dedicated Screen Space Overlay canvas with a high sorting
                // order holds a clear image that covers only the window.
                shield = new GameObject("Logistics Architect modal input shield",
                    typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.GraphicRaycaster));
                UnityEngine.Object.DontDestroyOnLoad(shield);
                var canvas = shield.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 32760;
                var child = new GameObject("Window-only raycast blocker", typeof(RectTransform), typeof(UnityEngine.UI.Image));
                child.transform.SetParent(shield.transform, false);
                var image = child.GetComponent<UnityEngine.UI.Image>();
                image.color = Color.clear;
                image.raycastTarget = true;
                shieldRect = child.GetComponent<RectTransform>();
                // Top-left anchor and pivot let the GUI rect map straight across: x times scale,
                // and y negated because uGUI positions grow upward.
                shieldRect.anchorMin = shieldRect.anchorMax = shieldRect.pivot = new Vector2(0, 1);
            }
            // Draw calls this only while Visible, so switching the shield off after the grace
            // frames depends on calls made from outside Draw.
            if (shield != null && shield.activeSelf != ShieldActive) shield.SetActive(ShieldActive);
            if (shieldRect != null)
            {
                float s = Scale;
                shieldRect.anchoredPosition = new Vector2(rect.x * s, -rect.y * s);
                shieldRect.sizeDelta = new Vector2(rect.width * s, rect.height * s);
            }
        }

        private static string Number(double value)
        {
            // Up to eight decimals, trailing zeros dropped, dot separator: 2.50 prints 2.5 and
            // 0.000000001 prints 0.
            return value.ToString("0.########", CultureInfo.InvariantCulture);
        }

        private static bool Parse(string text, out double value)
        {
            // Accepts sign, decimal point, exponent and surrounding spaces but no thousands
            // separators; a parsed value must also pass Setting.Finite.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && Setting.Finite(value);
        }

        private static Texture2D Solid(Color color)
        {
            // A 1x1 texture used as a flat fill; Apply uploads the pixel. The window keeps these
            // and destroys them in Dispose.
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, color);
            t.Apply();
            return t;
        }

        private static void Background(GUIStyle style, Texture2D texture)
        {
            // Every normal and on state gets the same texture and white text, so hover, press and
            // focus never fall back to the skin's look.
            style.normal.background = style.hover.background = style.active.background = style.focused.background = texture;
            style.onNormal.background = style.onHover.background = style.onActive.background = style.onFocused.background = texture;
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = Color.white;
            style.onNormal.textColor = style.onHover.textColor = style.onActive.textColor = style.onFocused.textColor = Color.white;
        }

        private Texture2D dark, button, field, accent, logo;
        private GUIStyle panelStyle, buttonStyle, fieldStyle, headingStyle, labelStyle, sliderStyle, thumbStyle;

        private void Styles()
        {
            // Runs on the first Draw with panelStyle as the built flag. If LoadIcon throws, the
            // styles are already set, so later calls skip this and the header draws without a
            // logo.
            if (panelStyle != null) return;
            dark = Solid(new Color(.045f, .065f, .11f, 1));
            button = Solid(new Color(.13f, .18f, .27f, 1));
            field = Solid(new Color(.08f, .10f, .15f, 1));
            accent = Solid(new Color(.35f, .75f, .85f, 1));
            panelStyle = new GUIStyle(GUI.skin.window);
            panelStyle.padding = new RectOffset(18, 18, 26, 16);
            Background(panelStyle, dark);
            buttonStyle = new GUIStyle(GUI.skin.button);
            buttonStyle.fontSize = 15;
            buttonStyle.padding = new RectOffset(8, 8, 6, 6);
            Background(buttonStyle, button);
            fieldStyle = new GUIStyle(GUI.skin.textField);
            fieldStyle.fontSize = 15;
            fieldStyle.padding = new RectOffset(5, 5, 5, 5);
            Background(fieldStyle, field);
            labelStyle = new GUIStyle(GUI.skin.label);
            labelStyle.fontSize = 15;
            labelStyle.normal.textColor = Color.white;
            headingStyle = new GUIStyle(labelStyle);
            headingStyle.fontSize = 18;
            headingStyle.fontStyle = FontStyle.Bold;
            sliderStyle = new GUIStyle(GUI.skin.horizontalSlider);
            Background(sliderStyle, button);
            thumbStyle = new GUIStyle(GUI.skin.horizontalSliderThumb);
            Background(thumbStyle, accent);
            thumbStyle.fixedWidth = 14;
            thumbStyle.fixedHeight = 18;
            logo = Branding.LoadIcon();
        }

        // IMGUI is immediate: only the open panel exists while the mod is idle.
        public void Draw()
        {
            if (!Visible) return;
            Styles();
            // GUI state is saved here and restored in finally, so GUI code that runs after this
            // one gets back the matrix, colors and depth it had.
            var oldMatrix = GUI.matrix;
            var oldColor = GUI.color;
            var oldBackground = GUI.backgroundColor;
            int oldDepth = GUI.depth;
            float s = Scale;
            try
            {
                // Everything drawn is scaled by s, while rect stays in unscaled units.
                GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1));
                // Keep the complete scaled UI in ordinary alpha for readable
                // controls and slider rails.
                GUI.backgroundColor = Color.white;
                GUI.color = Color.white;
                // In IMGUI a lower depth draws on top of other GUI code.
                GUI.depth = -10000;
                // Keeps the window on screen in scaled units; when the screen is smaller than the
                // window, Mathf.Max pins it to 0. At 1280x720, s is 0.667, the screen is 1920
                // units wide and x stays within 0 to 920.
                rect.x = Mathf.Clamp(rect.x, 0, Mathf.Max(0, Screen.width / s - rect.width));
                rect.y = Mathf.Clamp(rect.y, 0, Mathf.Max(0, Screen.height / s - rect.height));
                var ev = Event.current;
                bool overIMGUI = rect.Contains(ev.mousePosition);
                // Taken before this event updates pointerHeld, so the release that ends a drag is
                // still treated as part of it below.
                bool dragging = pointerHeld;
                // rawType still reports the event after other GUI code has used it, so presses and
                // releases are tracked either way.
                if (ev.rawType == EventType.MouseDown)
                {
                    // A press outside the window drops text focus from every field.
                    if (overIMGUI) pointerHeld = true;
                    else { GUIUtility.keyboardControl = 0; keyboardFocused = false; }
                }
                // Contents lays out the inside; the returned rect carries any drag from the title
                // strip.
                rect = GUILayout.Window(19471353, rect, Contents,
                    "Logistics Architect — QuavaVex", panelStyle);
                // Focus counts only for controls named with the LA. prefix, which Row gives to
                // each of its text fields.
                keyboardFocused = Visible && GUI.GetNameOfFocusedControl().StartsWith("LA.", StringComparison.Ordinal);
                if (ev.rawType == EventType.MouseUp) pointerHeld = false;
                UpdateShield();
                bool screenPointer = ev.type == EventType.MouseDown || ev.type == EventType.MouseUp
                    || ev.type == EventType.MouseDrag || ev.type == EventType.ScrollWheel;
                bool keyboard = ev.type == EventType.KeyDown || ev.type == EventType.KeyUp;
                // A release after dragging off the window has overIMGUI false and pointerHeld
                // already cleared, but dragging is true, so it is still consumed.
                if ((screenPointer && (overIMGUI || dragging || pointerHeld))
                    || (keyboard && keyboardFocused))
                {
                    // Never let the click/key that crosses the edge reach the
                    // map or UI behind the panel. GUI semantic focus is cleared
                    // on an outside press so keyboard focus dies with IMGUI.
                    ev.Use();
                }
            }
            finally
            {
                GUI.matrix = oldMatrix;
                GUI.color = oldColor;
                GUI.backgroundColor = oldBackground;
                GUI.depth = oldDepth;
            }
        }

        private void Contents(int id)
        {
            GUILayout.BeginHorizontal();
            if (logo != null) GUILayout.Label(logo, GUILayout.Width(54), GUILayout.Height(54));
            GUILayout.BeginVertical();
            GUILayout.Label("Station auto-configuration", headingStyle);
            GUILayout.Label("Apply affects the current planet. Changing presets or slider limits alone does not change existing buildings.", labelStyle);
            GUILayout.EndVertical();
            if (GUILayout.Button("Close", buttonStyle, GUILayout.Width(65))) Close();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Settings are written and marked dirty only when a toggle actually changes, not on
            // every repaint.
            bool enabled = plugin.Settings.Enabled.Value;
            bool newEnabled = GUILayout.Toggle(enabled, "Enable Logistics Architect", GUILayout.Width(215));
            if (newEnabled != plugin.Settings.Enabled.Value)
            {
                plugin.Settings.Enabled.Value = newEnabled;
                plugin.Dirty();
            }
            bool carriers = plugin.Settings.FillCarriers.Value;
            bool newCarriers = GUILayout.Toggle(carriers, "Fill carriers from inventory", GUILayout.Width(230));
            if (newCarriers != plugin.Settings.FillCarriers.Value)
            {
                plugin.Settings.FillCarriers.Value = newCarriers;
                plugin.Dirty();
            }
            ranges = GUILayout.Toggle(ranges, "Edit slider limits (min / max / step)");
            GUILayout.EndHorizontal();
            GUILayout.Label(plugin.Status, labelStyle, GUILayout.Height(40));

            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(535));
            foreach (var preset in plugin.Settings.Presets)
            {
                GUILayout.Space(10);
                GUILayout.BeginHorizontal(GUILayout.ExpandWidth(true));
                GUILayout.Label(preset.Name, headingStyle, GUILayout.Width(510));
                bool on = preset.OnBuild.Value;
                bool next = GUILayout.Toggle(on, "Configure new buildings", GUILayout.Width(220));
                if (next != preset.OnBuild.Value)
                {
                    preset.OnBuild.Value = next;
                    plugin.Dirty();
                }
                GUILayout.FlexibleSpace();
                bool oldEnabled = GUI.enabled;
                // Apply buttons are disabled while plugin.CanApply is false; the previous enabled
                // state is put back after the button.
                GUI.enabled = plugin.CanApply;
                if (GUILayout.Button("Apply All", buttonStyle, GUILayout.Width(ApplyButtonWidth)))
                {
                    // The preset is applied only after CommitAll has stored every value; null is
                    // passed in place of a setting key.
                    if (CommitAll(preset)) plugin.Apply(preset, null);
                }
                GUI.enabled = oldEnabled;
                GUILayout.EndHorizontal();
                foreach (var s in preset.Settings) Row(preset, s);
            }
            GUILayout.EndScrollView();
            GUILayout.Label("Open with the QuavaVex minimap icon  •  Esc closes  •  Carrier targets respect modded building capacities.", labelStyle);
            // Only the top 880 by 25 strip starts a drag, so presses on controls below do not move
            // the window.
            GUI.DragWindow(new Rect(0, 0, 880, 25));
        }

        // Every value of the preset is verified before any setting changes.
        private bool CommitAll(Preset preset)
        {
            // First pass only checks, so one bad field leaves every setting of the preset
            // unchanged.
            foreach (var s in preset.Settings)
            {
                // Boolean settings are skipped because their toggles already wrote the value.
                if (s.Boolean) continue;
                if (!Parse(editors[s].Value, out double value) || !s.ValidValue(value))
                {
                    plugin.Message("Invalid value for " + s.Label + ". Allowed: "
                        + Number(s.HardMin) + " to " + Number(s.HardMax) + ".");
                    return false;
                }
            }
            foreach (var s in preset.Settings)
            {
                if (s.Boolean) continue;
                // Cannot fail here: the same strings passed the first pass.
                Parse(editors[s].Value, out double value);
                s.SetValue(value);
            }
            plugin.Dirty();
            return true;
        }

        private void Row(Preset preset, Setting setting)
        {
            var editor = editors[setting];
            GUILayout.BeginHorizontal(GUILayout.ExpandWidth(true));
            GUILayout.Label(setting.Label, labelStyle, GUILayout.Width(300));
            if (setting.Boolean)
            {
                // A boolean setting is stored as a number; any nonzero value means on, and a
                // change writes 1 or 0.
                bool v = setting.Value.Value != 0;
                bool next = GUILayout.Toggle(v, "Enabled", GUILayout.Width(395));
                if (next != (setting.Value.Value != 0))
                {
                    setting.SetValue(next ? 1 : 0);
                    plugin.Dirty();
                }
            }
            else
            {
                // Unity's thumb is bound to the normalized 0..1 control value.
                // The editable setting still keeps its full precision.
                GUI.changed = false;
                // The slider shows the setting mapped to 0..1 by Normalize; FromSlider maps a
                // moved thumb back before SetValue.
                float current = (float)setting.Normalize();
                float next = GUILayout.HorizontalSlider(current, 0f, 1f, sliderStyle, thumbStyle, GUILayout.Width(225));
                // GUI.changed was cleared just above, so it reports only this slider's change.
                if (GUI.changed)
                {
                    setting.SetValue(setting.FromSlider(next));
                    // The field is rewritten from the stored value, so it shows what SetValue
                    // kept, not the raw slider position.
                    editor.Value = Number(setting.Value.Value);
                    plugin.Dirty();
                }
                // Draw matches this name by its LA. prefix to detect keyboard focus.
                GUI.SetNextControlName("LA." + preset.Kind + "." + setting.Key);
                // Typed text stays in the editor until Apply; it does not change the setting by
                // itself.
                editor.Value = GUILayout.TextField(editor.Value, fieldStyle, GUILayout.Width(105));
                GUILayout.Label(setting.Unit, labelStyle, GUILayout.Width(65));
            }
            GUILayout.FlexibleSpace();
            bool old = GUI.enabled;
            GUI.enabled = plugin.CanApply;
            if (GUILayout.Button("Apply", buttonStyle, GUILayout.Width(ApplyButtonWidth)))
            {
                // Booleans skip parsing; for numbers both the parse and SetValue must succeed,
                // otherwise the message lists HardMin and HardMax.
                if ((setting.Boolean || (Parse(editor.Value, out double value) && setting.SetValue(value))))
                {
                    plugin.Dirty();
                    plugin.Apply(preset, setting.Key);
                }
                else plugin.Message("Invalid " + setting.Label + ": allowed " + Number(setting.HardMin) + " to " + Number(setting.HardMax) + ".");
            }
            GUI.enabled = old;
            GUILayout.EndHorizontal();
            if (ranges && !setting.Boolean)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Space(28);
                GUILayout.Label("Min", labelStyle, GUILayout.Width(35));
                GUI.SetNextControlName("LA." + preset.Kind + "." + setting.Key + ".Min");
                editor.Min = GUILayout.TextField(editor.Min, fieldStyle, GUILayout.Width(120));
                GUILayout.Label("Max", labelStyle, GUILayout.Width(35));
                GUI.SetNextControlName("LA." + preset.Kind + "." + setting.Key + ".Max");
                editor.Max = GUILayout.TextField(editor.Max, fieldStyle, GUILayout.Width(120));
                GUILayout.Label("Step", labelStyle, GUILayout.Width(40));
                GUI.SetNextControlName("LA." + preset.Kind + "." + setting.Key + ".Step");
                editor.Step = GUILayout.TextField(editor.Step, fieldStyle, GUILayout.Width(105));
                if (GUILayout.Button("Save range", buttonStyle, GUILayout.Width(110)))
                {
                    // All three texts must parse before SetRange is called, and SetRange returning
                    // false counts as invalid too.
                    if (Parse(editor.Min, out double lo) && Parse(editor.Max, out double hi)
                        && Parse(editor.Step, out double st) && setting.SetRange(lo, hi, st))
                    {
                        plugin.Dirty();
                        plugin.Message("Slider range saved. Preset and existing facilities were not changed.");
                    }
                    else plugin.Message("Invalid range: use finite minimum < maximum, a positive step, and the setting's physical bounds.");
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Destroys the shield and every created texture; a null entry, such as a logo never
        /// loaded, is skipped.
        /// </summary>
        public void Dispose()
        {
            if (shield != null) UnityEngine.Object.Destroy(shield);
            foreach (var t in new[] { dark, button, field, accent, logo }) if (t != null) UnityEngine.Object.Destroy(t);
        }
    }

    internal static class Branding
    {
        internal static byte[] ReadIcon()
        {
            // Reads the PNG embedded under this resource name into a byte array; a missing
            // resource throws.
            using (Stream source = typeof(Plugin).Assembly.GetManifestResourceStream("QuavaVex.LogisticsArchitect.icon.png"))
            {
                if (source == null) throw new InvalidOperationException("Embedded QuavaVex icon is missing.");
                using (var target = new MemoryStream())
                {
                    source.CopyTo(target);
                    return target.ToArray();
                }
            }
        }

        internal static Texture2D LoadIcon()
        {
            // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the
            // image; on failure the texture is destroyed before throwing.
            var result = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(result, ReadIcon()))
            {
                UnityEngine.Object.Destroy(result);
                throw new InvalidOperationException("Cannot load the embedded QuavaVex icon.");
            }
            return result;
        }
    }
}
