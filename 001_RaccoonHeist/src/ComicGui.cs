/*
 * Builds its styles by copying the current GUI.skin label, button and text field styles, then
 * changing font, size, padding and text colour. Buttons and fields get flat one-pixel backgrounds,
 * so they draw as solid blocks of colour. Panel and Fill are static and tint Unity's white texture
 * through GUI.color, so they work without an instance. The constructor needs GUI.skin, and only
 * Dispose frees the five textures each instance allocates.
 */
using System;
using UnityEngine;

namespace RaccoonHeist.Comic
{
    /// <summary>
    /// Paper-and-ink IMGUI skin for the in-run menus, HUD panels and prompts. It reads GUI.skin, so
    /// it is built inside OnGUI, and Dispose frees the button and field textures it made.
    /// </summary>
    public sealed class ComicGui : IDisposable
    {
        public static readonly Color Paper = new Color(0.96f, 0.94f, 0.85f);
        public static readonly Color Ink = new Color(0.07f, 0.07f, 0.09f);
        public static readonly Color Yellow = new Color(1f, 0.82f, 0.16f);

        // Panels get a 3 unit ink outline; the optional drop shadow sits 6 units down and right.
        private const float Outline = 3f, ShadowOffset = 6f;

        public readonly GUIStyle Title, Body, Caption, Button, Secondary, Field, Hud;
        private readonly Texture2D buttonFill, buttonHover, secondaryFill, secondaryHover, fieldFill;

        public ComicGui(Font display)
        {
            Title = new GUIStyle(GUI.skin.label) { font = display, fontSize = 42, fontStyle = FontStyle.Bold, richText = false };
            Title.normal.textColor = Ink;
            Body = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true, richText = false };
            Body.normal.textColor = Ink;
            // Caption and Hud copy Body, so they inherit its ink text colour; turning off word
            // wrap keeps them to one line.
            Caption = new GUIStyle(Body) { fontSize = 13, fontStyle = FontStyle.Bold, wordWrap = false, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(8, 8, 2, 2) };
            Hud = new GUIStyle(Body) { fontSize = 14, fontStyle = FontStyle.Bold, wordWrap = false, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(18, 10, 4, 4) };

            buttonFill = Solid(Yellow);
            // Moves each channel 35% of the way to white; blue, for example, goes from 0.16 to
            // 0.16 + 0.84 × 0.35 ≈ 0.45.
            buttonHover = Solid(Color.Lerp(Yellow, Color.white, 0.35f));
            secondaryFill = Solid(new Color(1f, 1f, 0.97f));
            secondaryHover = Solid(Color.Lerp(Yellow, Paper, 0.55f));
            fieldFill = Solid(Color.white);

            // A zero border stops nine-slicing, so the one-pixel texture stretches over the whole
            // button.
            Button = new GUIStyle(GUI.skin.button) { font = display, fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(14, 14, 6, 6), border = new RectOffset(0, 0, 0, 0), richText = false };
            Skin(Button, buttonFill, buttonHover);
            // Copies Button with its font cleared, so it uses the skin's default font; the Skin
            // call then replaces the copied yellow backgrounds.
            Secondary = new GUIStyle(Button) { font = null, fontSize = 15 };
            Skin(Secondary, secondaryFill, secondaryHover);
            Field = new GUIStyle(GUI.skin.textField) { fontSize = 17, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(10, 10, 6, 6), border = new RectOffset(0, 0, 0, 0), richText = false };
            // Passing the same texture twice keeps the field white on hover and focus.
            Skin(Field, fieldFill, fieldFill);
        }

        private static void Skin(GUIStyle style, Texture2D fill, Texture2D hover)
        {
            style.normal.background = fill;
            // Hovered, pressed and focused controls all share one look.
            style.hover.background = style.active.background = style.focused.background = hover;
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = Ink;
        }

        private static Texture2D Solid(Color color)
        {
            // HideAndDontSave keeps the texture through scene loads and unused-asset unloading, so
            // only Dispose frees it.
            var texture = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixel(0, 0, color);
            // Apply uploads the pixel to the GPU; until then the texture would not draw the chosen
            // colour.
            texture.Apply();
            return texture;
        }

        /// <summary>An inked panel: outline, colour inside, and with shadow a dark offset copy behind it.</summary>
        public static void Panel(Rect rect, Color color, bool shadow = false)
        {
            // Drawn first so it sits behind the panel; for a rect at (10,10), the shadow starts at
            // (16,16) in ink at 75% alpha.
            if (shadow) Fill(new Rect(rect.x + ShadowOffset, rect.y + ShadowOffset, rect.width, rect.height), new Color(Ink.r, Ink.g, Ink.b, 0.75f));
            Fill(rect, Ink);
            // Insets by the outline on every side: 100×50 at (10,10) becomes 94×44 at (13,13),
            // leaving a 3-unit ink frame.
            Fill(new Rect(rect.x + Outline, rect.y + Outline, rect.width - 2 * Outline, rect.height - 2 * Outline), color);
        }

        public static void Fill(Rect rect, Color color)
        {
            var old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            // Restoring the tint keeps later controls from drawing in this colour.
            GUI.color = old;
        }

        public void Dispose()
        {
            foreach (var texture in new[] { buttonFill, buttonHover, secondaryFill, secondaryHover, fieldFill })
                if (texture != null) UnityEngine.Object.Destroy(texture);
        }
    }
}
