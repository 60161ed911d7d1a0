/*
 * Edits a colour through an IMGUI picker that combines a saturation/value square, a hue strip,
 * three RGB sliders and a six-character hex field. All of these share the hue, saturation, value,
 * current colour and hex text fields. Draw builds or refreshes the textures and then reads each
 * control in turn. A change from the square or the strip rebuilds the colour from HSV, while
 * slider and hex edits go through SetColor so that HSV follows them. Dispose destroys the two
 * textures.
 */
namespace RaccoonHeist
{
  using UnityEngine;

  /// <summary>
  /// Colour picker drawn with IMGUI. It keeps the usual square +
  /// hue slider, but adds RGB and HEX entry so exact colours can be used.
  /// </summary>
  public sealed class HeistColorPicker : System.IDisposable
  {
    const int SquareW = 128;
    const int SquareH = 96;

    /// <summary>
    /// Reused for every repaint of the square instead of allocating a new array per hue change.
    /// </summary>
    readonly Color[] pixels = new Color[SquareW * SquareH];
    Texture2D square;
    Texture2D spectrum;
    float hue;
    float saturation;
    float value;
    Color current;
    string hex;
    /// <summary>
    /// Starts at -1, which is outside the 0..1 hue range, so the first call to Textures always
    /// paints the square.
    /// </summary>
    float paintedHue = -1f;

    public void SetColor(Color color)
    {
      current = color;
      Color.RGBToHSV(color, out float newHue, out saturation, out value);
      // For a grey colour the hue carries no information, so the previous hue is kept and the
      // strip marker and square do not jump.
      if (saturation > .001f) hue = newHue;
      hex = ColorUtility.ToHtmlStringRGB(color);
    }

    void Textures()
    {
      if (square == null)
      {
        square = Texture(SquareW, SquareH);
        spectrum = Texture(256, 1);
        for (var x = 0; x < 256; x++) spectrum.SetPixel(x, 0, Color.HSVToRGB(x / 255f, 1, 1));
        spectrum.Apply();
      }
      // The square is repainted only when the hue has moved. Along x, saturation runs from 0 to 1,
      // so x=127 gives 127/127 = 1. Value rises with y, which puts bright colours at the top.
      if (Mathf.Approximately(hue, paintedHue)) return;
      for (var y = 0; y < SquareH; y++)
        for (var x = 0; x < SquareW; x++)
          pixels[y * SquareW + x] = Color.HSVToRGB(hue, x / (SquareW - 1f), y / (SquareH - 1f));
      square.SetPixels(pixels);
      square.Apply();
      paintedHue = hue;
    }

    static Texture2D Texture(int width, int height)
    {
      var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
      {
        hideFlags = HideFlags.HideAndDontSave
      };
      texture.wrapMode = TextureWrapMode.Clamp;
      texture.filterMode = FilterMode.Bilinear;
      return texture;
    }

    /// <summary>
    /// Takes the hot control on a left press inside rect and keeps it until mouse up, so a drag
    /// that leaves rect still reports a position, clamped to the edge. The y result is flipped: a
    /// point a quarter of the way down gives 0.75.
    /// </summary>
    static bool Drag(Rect rect, out Vector2 point)
    {
      var id = GUIUtility.GetControlID(FocusType.Passive);
      var e = Event.current;
      point = default;
      if (!GUI.enabled) return false;
      if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition))
        GUIUtility.hotControl = id;
      if (GUIUtility.hotControl != id) return false;
      if (e.type == EventType.MouseUp)
      {
        GUIUtility.hotControl = 0;
        e.Use();
        return false;
      }
      if (e.type != EventType.MouseDown && e.type != EventType.MouseDrag) return false;
      point = new Vector2(
        Mathf.Clamp01((e.mousePosition.x - rect.x) / rect.width),
        Mathf.Clamp01(1 - ((e.mousePosition.y - rect.y) / rect.height)));
      e.Use();
      return true;
    }

    static void Fill(Rect rect, Color color)
    {
      var old = GUI.color;
      GUI.color = color;
      GUI.DrawTexture(rect, Texture2D.whiteTexture);
      GUI.color = old;
    }

    public bool Draw(HeistControllerMenu navigation, GUIStyle label, GUIStyle field, out Color color)
    {
      Textures();
      var changed = false;
      var squareRect = GUILayoutUtility.GetRect(1, 164, GUILayout.ExpandWidth(true));
      GUI.DrawTexture(squareRect, square);
      if (Drag(squareRect, out var point))
      {
        saturation = point.x;
        value = point.y;
        changed = true;
      }
      // Places the marker at the current saturation and value, inverting y to match Drag.
      var cursor = new Vector2(
        squareRect.x + saturation * squareRect.width,
        squareRect.y + (1 - value) * squareRect.height);
      Fill(new Rect(cursor.x - 5, cursor.y - 5, 10, 10), Color.black);
      Fill(new Rect(cursor.x - 3, cursor.y - 3, 6, 6), Color.white);

      GUILayout.Space(8);
      var hueRect = GUILayoutUtility.GetRect(1, 20, GUILayout.ExpandWidth(true));
      GUI.DrawTexture(hueRect, spectrum);
      if (Drag(hueRect, out point))
      {
        hue = point.x;
        changed = true;
      }
      Fill(new Rect(hueRect.x + hue * hueRect.width - 2, hueRect.y - 2, 4, hueRect.height + 4), Color.white);
      if (changed)
      {
        current = Color.HSVToRGB(hue, saturation, value);
        hex = ColorUtility.ToHtmlStringRGB(current);
      }

      GUILayout.Space(10);
      var rgb = current;
      rgb.r = navigation.Slider("RED", rgb.r, label, 255);
      rgb.g = navigation.Slider("GREEN", rgb.g, label, 255);
      rgb.b = navigation.Slider("BLUE", rgb.b, label, 255);
      // The colour is reapplied through SetColor only when a slider actually moved, which keeps
      // HSV in step with the RGB values.
      if (rgb != current)
      {
        SetColor(rgb);
        changed = true;
      }

      GUILayout.Space(8);
      GUILayout.BeginHorizontal();
      GUILayout.Label("HEX #", label, GUILayout.Width(58), GUILayout.Height(34));
      var text = GUILayout.TextField(hex, 6, field, GUILayout.Height(34));
      GUILayout.EndHorizontal();
      // Partial or invalid text stays in the field so typing can continue. The colour changes only
      // once six characters parse as hex.
      if (text != hex)
      {
        hex = text;
        if (hex.Length == 6 && ColorUtility.TryParseHtmlString("#" + hex, out Color parsed))
        {
          SetColor(parsed);
          changed = true;
        }
      }
      color = current;
      return changed;
    }

    /// <summary>
    /// The textures use HideAndDontSave, so they are destroyed here explicitly.
    /// </summary>
    public void Dispose()
    {
      if (square != null) Object.Destroy(square);
      if (spectrum != null) Object.Destroy(spectrum);
    }
  }
}
