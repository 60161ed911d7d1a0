/*
 * Lets IMGUI screens be driven by a gamepad. Update reads the D-pad or left stick and the south
 * button into a selected row index, a one-shot sideways step and a one-shot submit flag. The
 * drawing methods then consume these. Drawing must sit between Begin and End: each Button, Slider
 * or Row takes the next index from count, and End stores the total so the next Update can wrap the
 * selection. Steps and submits take effect only during the Repaint event and are cleared once
 * used, so one press acts on one row once.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace RaccoonHeist
{
    // Keeps existing comic IMGUI screens usable without mouse hover. The menu
    // drawer registers a row selection or value step instead of executing it.
    public sealed class HeistControllerMenu
    {
        /// <summary>
        /// previousCount is the row total from the last completed pass. Update wraps against it
        /// because count is being rebuilt while drawing.
        /// </summary>
        private int selected, count, previousCount, lastVertical, lastHorizontal;
        private float nextVertical, nextHorizontal;
        private bool submit;
        private int horizontal;
        private string hint;

        public void Reset()
        {
            previousCount = count = selected = 0;
            submit = false;
            horizontal = 0;
        }

        public void Begin()
        {
            // Keeps the larger of the stored total and the rows counted since the last End, so a
            // pass that never reached End still widens the wrap range.
            previousCount = Mathf.Max(previousCount, count);
            count = 0;
            hint = "";
        }

        public void Update()
        {
            var pad = Gamepad.current;
            submit = false;
            horizontal = 0;
            // Without a pad or window focus, the selection is kept, and submit and the sideways
            // step stay cleared for this frame.
            if (pad == null || !Application.isFocused) return;
            var dpad = pad.dpad.ReadValue();
            // The D-pad takes priority. The stick is read only when the D-pad is near centre, with
            // squared magnitude below 0.1.
            if (dpad.sqrMagnitude < .1f) dpad = pad.leftStick.ReadValue();
            // Pushing up moves to a lower row index, so positive y maps to -1. The 0.55 threshold
            // ignores light diagonal drift.
            int vertical = dpad.y > .55f ? -1 : dpad.y < -.55f ? 1 : 0;
            int side = dpad.x > .55f ? 1 : dpad.x < -.55f ? -1 : 0;
            if (Repeat(vertical, ref lastVertical, ref nextVertical))
                selected = (selected + vertical + Mathf.Max(1, previousCount)) % Mathf.Max(1, previousCount);
            if (Repeat(side, ref lastHorizontal, ref nextHorizontal)) horizontal = side;
            submit = pad.buttonSouth.wasPressedThisFrame;
        }

        /// <summary>
        /// Returns true on the frame a direction first appears. While it is held, it returns true
        /// again after 0.35 s and then every 0.09 s. It always returns false when centred.
        /// </summary>
        private static bool Repeat(int direction, ref int previous, ref float next)
        {
            bool changed = direction != previous;
            previous = direction;
            if (direction == 0 || (!changed && Time.unscaledTime < next)) return false;
            next = Time.unscaledTime + (changed ? .35f : .09f);
            return true;
        }

        private bool Activate(int index)
        {
            // Restricting this to Repaint means the earlier Layout pass cannot use up the press.
            // Clearing submit means one press activates one row only.
            if (!GUI.enabled || index != selected || !submit || Event.current.type != EventType.Repaint)
                return false;
            submit = false;
            return true;
        }

        public bool Button(string title, GUIStyle style, params GUILayoutOption[] options)
        {
            int index = count++;
            // Either a mouse click or a controller submit on the selected row returns true.
            return GUILayout.Button((index == selected ? ">  " : "") + title, style, options) || Activate(index);
        }

        public void End()
        {
            previousCount = count;
            // If the page now has fewer rows, the selection is pulled back onto the last one. With
            // no rows it becomes 0.
            selected = Mathf.Clamp(selected, 0, Mathf.Max(0, count - 1));
        }

        public float Slider(string title, float value, GUIStyle label, int steps = 255)
        {
            int index = count++;
            GUILayout.BeginHorizontal();
            GUILayout.Label((index == selected ? "> " : "") + title, label,
                GUILayout.Width(70f), GUILayout.Height(25f));
            value = GUILayout.HorizontalSlider(value, 0f, 1f, GUILayout.Height(25f));
            // Shows value times steps, rounded, and adds a percent sign only when steps is 100.
            int stepValue = Mathf.RoundToInt(value * steps);
            GUILayout.Label(stepValue + (steps == 100 ? "%" : ""), label,
                GUILayout.Width(42f), GUILayout.Height(25f));
            GUILayout.EndHorizontal();
            // One stick step moves the value by 1/steps, which is about 0.0039 with the default
            // 255. It is applied after the slider is drawn, so the new value shows on the next
            // pass.
            if (GUI.enabled && index == selected && Event.current.type == EventType.Repaint && horizontal != 0)
            {
                value = Mathf.Clamp01(value + horizontal / (float)steps);
                horizontal = 0;
            }
            return value;
        }

        /// <summary>
        /// Returns -1, 0 or +1. The mouse buttons select the row and give their sign. On Repaint
        /// the selected row takes the pending sideways step, and a submit counts as +1.
        /// </summary>
        private int Row(string title, string value, string help, Comic.ComicGui gui)
        {
            int index = count++;
            // The hint is taken while rows are drawn, so the label drawn after them in the same
            // pass shows the help for the current row.
            if (index == selected) hint = help;
            GUILayout.BeginHorizontal();
            GUILayout.Label((index == selected ? "> " : "   ") + title, gui.Body,
                GUILayout.Width(200f), GUILayout.Height(24f));
            int delta = 0;
            if (GUILayout.Button("-", gui.Secondary, GUILayout.Width(30f), GUILayout.Height(22f)))
            {
                selected = index;
                delta = -1;
            }
            GUILayout.Label(value, gui.Caption, GUILayout.ExpandWidth(true), GUILayout.Height(24f));
            if (GUILayout.Button("+", gui.Secondary, GUILayout.Width(30f), GUILayout.Height(22f)))
            {
                selected = index;
                delta = 1;
            }
            GUILayout.EndHorizontal();
            if (index == selected && Event.current.type == EventType.Repaint)
            {
                if (horizontal != 0)
                {
                    delta = horizontal;
                    horizontal = 0;
                }
                if (Activate(index)) delta = 1;
            }
            return delta;
        }

        // Complete controller-only drawer for the existing comic settings pages.
        public bool DrawSettings(HeistControllerSettings settings, Comic.ComicGui gui)
        {
            Begin();
            GUILayout.Label("CONTROLLER", gui.Title, GUILayout.Height(52f));
            GUILayout.Label("D-pad / stick: select   Left / right: adjust   B: back",
                gui.Body, GUILayout.Height(30f));
            // Each numeric setting adds its step size times the row result, then clamps to the
            // same limits Load uses. For example, 240 + 15 gives 255 °/s, and 600 cannot go
            // higher.
            settings.Horizontal = Mathf.Clamp(settings.Horizontal + 15 * Row("Horizontal sensitivity",
                settings.Horizontal.ToString("0") + "°/s", "Full-stick turn speed. Small stick movements stay precise.", gui), 60f, 600f);
            settings.Vertical = Mathf.Clamp(settings.Vertical + 15 * Row("Vertical sensitivity",
                settings.Vertical.ToString("0") + "°/s", "Tune vertical aiming independently of horizontal turns.", gui), 60f, 480f);
            settings.Ads = Mathf.Clamp(settings.Ads + .05f * Row("Aim sensitivity",
                settings.Ads.ToString("0.00") + "x", "Sensitivity while aiming with LT / L2.", gui), .2f, 1.5f);
            // Cycles 0 → 1 → 2 → 0. Adding 3 keeps the result non-negative when stepping left: (0
            // - 1 + 3) % 3 = 2.
            settings.Curve = (settings.Curve + Row("Response curve", settings.Curve == 0 ? "RESPONSIVE" :
                settings.Curve == 1 ? "STANDARD" : "LINEAR", "Responsive: immediate center, precise mid-stick, fast full-stick turns.", gui) + 3) % 3;
            settings.MoveDeadzone = Mathf.Clamp(settings.MoveDeadzone + .01f * Row("Left stick deadzone",
                settings.MoveDeadzone.ToString("0.00"), "Lower until movement drift starts, then raise slightly.", gui), 0f, .3f);
            settings.LookDeadzone = Mathf.Clamp(settings.LookDeadzone + .01f * Row("Right stick deadzone",
                settings.LookDeadzone.ToString("0.00"), "Lower until camera drift starts, then raise slightly.", gui), 0f, .3f);
            settings.OuterDeadzone = Mathf.Clamp(settings.OuterDeadzone + .01f * Row("Stick maximum input",
                settings.OuterDeadzone.ToString("0.00"), "Lower if your stick cannot reach full turn speed.", gui), .8f, 1f);
            settings.TriggerThreshold = Mathf.Clamp(settings.TriggerThreshold + .01f * Row("Trigger threshold",
                settings.TriggerThreshold.ToString("0.00"), "How far to squeeze before aiming or firing. Release rearms semi-auto fire.", gui), .05f, .5f);
            settings.Assist = Mathf.Clamp01(settings.Assist + .1f * Row("Aim assist",
                settings.Assist.ToString("0%"), "While aiming: slows near visible zombies and gently helps track their movement.", gui));
            settings.Vibration = Mathf.Clamp01(settings.Vibration + .1f * Row("Vibration",
                settings.Vibration.ToString("0%"), "Weapon, damage, melee, landing and reload feedback. Zero disables vibration.", gui));
            // For on/off rows, any nonzero result flips the value, so left, right or submit all
            // toggle it.
            if (Row("Invert vertical look", settings.InvertY ? "ON" : "OFF",
                "Invert controller look; mouse settings remain independent.", gui) != 0) settings.InvertY = !settings.InvertY;
            if (Row("Sprint", settings.ToggleSprint ? "CLICK TO TOGGLE" : "HOLD",
                "Click left stick to sprint. Stopping, aiming or crouching ends toggle sprint.", gui) != 0) settings.ToggleSprint = !settings.ToggleSprint;
            if (Row("Crouch", settings.ToggleCrouch ? "TOGGLE" : "HOLD",
                "B / Circle crouches. Choose hold or press to toggle.", gui) != 0) settings.ToggleCrouch = !settings.ToggleCrouch;
            GUILayout.Space(4f);
            GUILayout.Label(hint, gui.Body, GUILayout.Height(40f));
            // Numeric fields are copied from a fresh instance's initial values. Curve and the
            // three flags are set directly to values that match those initial values.
            if (Button("RESET DEFAULTS", gui.Secondary, GUILayout.Height(28f)))
            {
                var defaults = new HeistControllerSettings();
                settings.Horizontal = defaults.Horizontal;
                settings.Vertical = defaults.Vertical;
                settings.Ads = defaults.Ads;
                settings.MoveDeadzone = defaults.MoveDeadzone;
                settings.LookDeadzone = defaults.LookDeadzone;
                settings.OuterDeadzone = defaults.OuterDeadzone;
                settings.TriggerThreshold = defaults.TriggerThreshold;
                settings.Assist = defaults.Assist;
                settings.Vibration = defaults.Vibration;
                settings.Curve = 0;
                settings.InvertY = false;
                settings.ToggleSprint = true;
                settings.ToggleCrouch = false;
            }
            bool save = Button("SAVE & BACK", gui.Button, GUILayout.Height(32f));
            // Must run after all fifteen rows and buttons, so the next Update wraps over this
            // page's full row total.
            End();
            return save;
        }
    }
}
