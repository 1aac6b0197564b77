/*
 * Draws a grade badge over an inventory icon and keeps it in step with the settings. On builds the
 * badge once per icon as child images in draw order: dim, outline with glow and ring, border,
 * letter plate, star and tag. It then reuses that badge. Show toggles and recolours those children
 * from the current settings and the pick mark on every call. Pulse animates the outline's alpha,
 * so colour changes keep whatever alpha it set. Sprites draws its textures in code on first use,
 * and GradeStyle holds the one grade colour table and the grade text parser.
 */
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TierLens {
  /// <summary>
  /// The letter on an inventory row, drawn over the icon: a rounded plate with the grade
  /// written on it, a border around the icon in the grade's colour, and the best-pick marks.
  /// </summary>
  internal sealed class GradeBadge : MonoBehaviour {
    /// <summary>
    /// On and Hide both find an existing badge by this child name, so they must use the same one.
    /// </summary>
    const string ObjectName = "TierLensBadge";
    static readonly Color Gold = new(1f, 0.82f, 0.25f);
    static readonly Color Red = new(1f, 0.3f, 0.25f);

    Image border, plate, star, bestTag;
    GameObject outline;
    Image glow, ring;
    Image dim;
    HGTextMeshProUGUI letter, tagText;

    /// <summary>
    /// A second call on the same icon finds the named child and returns its component instead of
    /// adding another badge. Children are created in the order they draw, later siblings over
    /// earlier ones, so the dim sits under everything and the tag over the plate.
    /// </summary>
    public static GradeBadge On(RectTransform icon) {
      var existing = icon.Find(ObjectName);
      if (existing) return existing.GetComponent<GradeBadge>();

      var go = new GameObject(ObjectName, typeof(RectTransform));
      go.transform.SetParent(icon, false);
      // It stands on the icon, it does not take a share of the row.
      go.AddComponent<LayoutElement>().ignoreLayout = true;
      // Anchored to the icon's full rectangle so the badge resizes with it.
      Stretch((RectTransform)go.transform, Vector2.zero, Vector2.one);

      var badge = go.AddComponent<GradeBadge>();

      badge.dim = MakeImage(go.transform, "Dim");
      // Laid at 55% black over the icon when DimOthers marks it as one of the rest.
      badge.dim.color = new Color(0f, 0f, 0f, 0.55f);
      Stretch(badge.dim.rectTransform, Vector2.zero, Vector2.one);

      badge.outline = new GameObject("BestOutline", typeof(RectTransform));
      badge.outline.transform.SetParent(go.transform, false);
      Stretch((RectTransform)badge.outline.transform, Vector2.zero, Vector2.one);
      var glow = badge.glow = MakeImage(badge.outline.transform, "Glow", Sprites.Glow);
      glow.type = Image.Type.Sliced;
      glow.color = Gold;
      Stretch(glow.rectTransform, Vector2.zero, Vector2.one);
      // The halo reaches past the icon's edges.
      glow.rectTransform.offsetMin = new Vector2(-10f, -10f);
      glow.rectTransform.offsetMax = new Vector2(10f, 10f);
      var ring = badge.ring = MakeImage(badge.outline.transform, "Ring", Sprites.ThickFrame);
      ring.type = Image.Type.Sliced;
      ring.color = Gold;
      Stretch(ring.rectTransform, Vector2.zero, Vector2.one);
      // Pulses so the row is findable while the player's eyes are elsewhere.
      badge.outline.AddComponent<Pulse>().Init(glow, ring);

      badge.border = MakeImage(go.transform, "Border");
      badge.border.type = Image.Type.Sliced;
      Stretch(badge.border.rectTransform, Vector2.zero, Vector2.one);

      badge.plate = MakeImage(go.transform, "Plate", Sprites.Plate);
      badge.plate.color = new Color(0.05f, 0.05f, 0.07f, 0.85f);

      badge.star = MakeImage(go.transform, "BestStar", Sprites.Star);
      badge.star.color = new Color(1f, 0.9f, 0.30f);
      // The top left corner of the icon, clear of the letter's plate at the bottom right.
      Stretch(badge.star.rectTransform, new Vector2(-0.1f, 0.58f), new Vector2(0.42f, 1.1f));

      badge.bestTag = MakeImage(go.transform, "BestTag", Sprites.Plate);
      badge.bestTag.type = Image.Type.Sliced;
      badge.bestTag.color = Gold;
      Stretch(badge.bestTag.rectTransform, new Vector2(0.02f, 0.79f), new Vector2(0.62f, 0.99f));
      badge.tagText = MakeText(badge.bestTag.transform, "Text", new Color(0.16f, 0.1f, 0f));
      badge.tagText.text = "BEST";
      // Matches the low-visibility preset; ApplyStyle sets it again on every Show.
      badge.tagText.fontSizeMax = 18f;

      badge.letter = MakeText(badge.plate.transform, "Letter", Color.white);
      return badge;
    }

    /// <param name="mark">The pick's state: the best pick, the one to scrap, one of the others,
    /// or none.</param>
    public void Show(Grade grade, PickMark mark = PickMark.None) {
      // Settings are read on every call, so a changed option shows at the next Show without
      // rebuilding the badge.
      bool letterOn = Plugin.ShowLetter.Value;
      bool borderOn = Plugin.ShowBorder.Value;
      BestPickMarker best = Plugin.BestPick.Value;
      bool scrap = mark == PickMark.Scrap;
      // A scrap pick uses the same marker as the best pick, only recoloured red and relabelled.
      bool bestMark = mark == PickMark.Best || scrap;
      bool glowOn = bestMark && best == BestPickMarker.PulsingOutline;
      bool tagOn = bestMark && best == BestPickMarker.BestTag;
      bool starOn = bestMark && best == BestPickMarker.Star;
      // Dimming applies only to picks marked Other, so the best or scrap pick stays bright.
      bool dimOn = mark == PickMark.Other && best == BestPickMarker.DimOthers;
      // For example with the letter and border off and no marker in play, the whole badge hides
      // even for a graded item.
      bool show = grade != Grade.None && Plugin.Enabled.Value
                  && (letterOn || borderOn || glowOn || tagOn || starOn || dimOn);

      // Deactivating the root hides every child at once, so the hide path resets nothing else.
      gameObject.SetActive(show);
      if (!show) return;
      // On top of the icon, always: the last of its siblings.
      transform.SetAsLastSibling();

      ApplyStyle(Plugin.HighVisibility.Value);

      var color = GradeStyle.ColorOf(grade);
      // The border is switched by enabled rather than SetActive, so its object stays active while
      // drawing nothing.
      border.enabled = borderOn;
      border.color = color;
      // The plate carries the letter, so it goes when the letter does.
      plate.gameObject.SetActive(letterOn);
      letter.text = grade.ToString();
      letter.color = color;
      star.gameObject.SetActive(starOn);
      bestTag.gameObject.SetActive(tagOn);
      outline.SetActive(glowOn);
      // Both cases set every mark colour on each call, because a reused badge may still carry the
      // other mark's colour.
      var markColor = scrap ? Red : Gold;
      SetRgb(glow, markColor);
      SetRgb(ring, markColor);
      bestTag.color = markColor;
      tagText.text = scrap ? "SCRAP" : "BEST";
      // The star's gold differs from Gold and matches the colour it got in On.
      star.color = scrap ? Red : new Color(1f, 0.9f, 0.30f);
      dim.gameObject.SetActive(dimOn);
    }

    // The two presets: a thin frame with a small letter, or a thick frame with a larger one.
    void ApplyStyle(bool high) {
      // The plate stays in the bottom-right corner: about 34% of the icon each way in high
      // visibility, 26% otherwise.
      border.sprite = high ? Sprites.ThickFrame : Sprites.ThinFrame;
      if (high) {
        Stretch(plate.rectTransform, new Vector2(0.64f, 0.02f), new Vector2(0.98f, 0.36f));
      } else {
        Stretch(plate.rectTransform, new Vector2(0.71f, 0.03f), new Vector2(0.97f, 0.29f));
      }
      // These are autosize ceilings; MakeText sets the 6pt floor.
      letter.fontSizeMax = high ? 40f : 30f;
      tagText.fontSizeMax = high ? 24f : 18f;
    }

    // Changes the colour but keeps the image's alpha, which Pulse animates.
    static void SetRgb(Image image, Color color) {
      color.a = image.color.a;
      image.color = color;
    }

    /// <summary>Hides the badge without destroying it: icons are pooled, and a stale letter left on
    /// a recycled icon would be wrong.</summary>
    public static void Hide(RectTransform icon) {
      // Unity's object truth test lets a null or destroyed icon through, and an icon that never
      // got a badge is left alone.
      var existing = icon ? icon.Find(ObjectName) : null;
      if (existing) existing.gameObject.SetActive(false);
    }

    static Image MakeImage(Transform parent, string name, Sprite sprite = null) {
      var go = new GameObject(name, typeof(RectTransform));
      go.transform.SetParent(parent, false);
      var image = go.AddComponent<Image>();
      image.sprite = sprite;
      // Badge pieces ignore UI raycasts, so clicks and hovers pass through to the icon beneath.
      image.raycastTarget = false;
      return image;
    }

    // The game's own font, bold and centred, autosizing down to 6pt so it always fits.
    static HGTextMeshProUGUI MakeText(Transform parent, string name, Color color) {
      var go = new GameObject(name, typeof(RectTransform));
      go.transform.SetParent(parent, false);
      var text = go.AddComponent<HGTextMeshProUGUI>();
      // Falls back to the default language font only when the component came up without one.
      if (!text.font && HGTextMeshProUGUI.defaultLanguageFont) text.font = HGTextMeshProUGUI.defaultLanguageFont;
      text.alignment = TextAlignmentOptions.Center;
      // With no wrapping, a longer word such as SCRAP shrinks to fit instead of breaking onto a
      // second line.
      text.enableWordWrapping = false;
      text.enableAutoSizing = true;
      text.fontSizeMin = 6f;
      text.fontStyle = FontStyles.Bold;
      text.color = color;
      text.raycastTarget = false;
      Stretch(text.rectTransform, Vector2.zero, Vector2.one);
      return text;
    }

    /// <summary>
    /// Places a rect by anchors alone, as fractions of its parent, with offsets zeroed so it
    /// follows the parent's size; a caller that wants a margin sets offsets afterwards.
    /// </summary>
    static void Stretch(RectTransform rect, Vector2 min, Vector2 max) {
      rect.anchorMin = min;
      rect.anchorMax = max;
      rect.offsetMin = Vector2.zero;
      rect.offsetMax = Vector2.zero;
      rect.pivot = new Vector2(0.5f, 0.5f);
    }
  }

  /// <summary>
  /// The outline's breathing: glow and ring alpha follow a 1.4 s sine cycle.
  /// </summary>
  internal sealed class Pulse : MonoBehaviour {
    const float Period = 1.4f;
    Image glow, ring;

    public void Init(Image glowImage, Image ringImage) {
      glow = glowImage;
      ring = ringImage;
    }

    void Update() {
      // unscaledTime keeps the pulse running when the time scale is slowed or zero; t swings from
      // 0 to 1 and back once every 1.4 s.
      float t = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (Mathf.PI * 2f / Period));
      // The glow runs from 0.25 to 0.9 alpha and the ring from 0.6 to 1, so the ring never fades
      // out entirely.
      SetAlpha(glow, Mathf.Lerp(0.25f, 0.9f, t));
      SetAlpha(ring, Mathf.Lerp(0.6f, 1f, t));
    }

    static void SetAlpha(Image image, float alpha) {
      // Skips an image that was never set or has been destroyed.
      if (!image) return;
      var c = image.color;
      c.a = alpha;
      image.color = c;
    }
  }

  /// <summary>
  /// Icon-sized pictures built in code rather than shipped as png files: white, alpha
  /// carrying the shape, so a tint paints them. A thin and a thick frame, a rounded plate,
  /// a star and a soft glow.
  /// </summary>
  internal static class Sprites {
    static Sprite thinFrame, thickFrame, plate, star, glow;
    /// <summary>
    /// Each getter builds its sprite on first use, and again after Unity destroys it, since the
    /// cached field then tests false.
    /// </summary>
    public static Sprite Glow => glow ? glow : (glow = MakeGlow());
    public static Sprite ThinFrame => thinFrame ? thinFrame : (thinFrame = MakeFrame(2));
    public static Sprite ThickFrame => thickFrame ? thickFrame : (thickFrame = MakeFrame(3));
    public static Sprite Plate => plate ? plate : (plate = MakePlate());
    public static Sprite Star => star ? star : (star = MakeStar());

    /// <summary>
    /// The best-pick star's silhouette, five points: a white inner star with a dark rim,
    /// antialiased by 4x4 supersampling.
    /// </summary>
    static Sprite MakeStar() {
      // An outer radius of 31 in a 64 px texture leaves a one-pixel margin; the 6 px gap between
      // the outer and inner stars forms the dark rim.
      var outer = StarPolygon(32f, 32f, 31f, 13f);
      var inner = StarPolygon(32f, 32f, 25f, 10.5f);
      var dark = new Color(0.15f, 0.09f, 0f);
      var texture = NewTexture(64);
      for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
        // 4x4 supersamples, alpha-weighted.
        var col = Color.clear;
        for (int sy = 0; sy < 4; sy++) for (int sx = 0; sx < 4; sx++) {
          float px = x + (sx + 0.5f) / 4f;
          float py = y + (sy + 0.5f) / 4f;
          var c = Inside(inner, px, py)
            ? Color.white              // gold, carried by the image's tint
            : Inside(outer, px, py) ? dark : Color.clear;
          // Colour is averaged weighted by alpha and later divided back by it, so clear samples do
          // not darken edges: a pixel half inside the inner star and half clear comes out white at
          // alpha 0.5, not grey.
          col += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
        }
        col /= 16f;
        texture.SetPixel(x, y, col.a > 0f ? new Color(col.r / col.a, col.g / col.a, col.b / col.a, col.a) : Color.clear);
      }
      texture.Apply();
      return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
    }

    // Star points alternating outer and inner radius, the first one straight up.
    static Vector2[] StarPolygon(float cx, float cy, float outerRadius, float innerRadius) {
      var points = new Vector2[10];
      for (int i = 0; i < 10; i++) {
        // Steps of 36 degrees from 90, with y pointing up as texture rows do, so point 0 is the
        // top tip.
        float angle = Mathf.PI / 2f + i * Mathf.PI / 5f;
        float r = i % 2 == 0 ? outerRadius : innerRadius;
        points[i] = new Vector2(cx + r * Mathf.Cos(angle), cy + r * Mathf.Sin(angle));
      }
      return points;
    }

    // Even-odd crossing test.
    static bool Inside(Vector2[] polygon, float x, float y) {
      bool inside = false;
      for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++) {
        // Counts edges crossed by a ray running right from the point; the first test ensures the
        // edge spans y, so its denominator is never zero.
        if ((polygon[i].y > y) != (polygon[j].y > y) &&
            x < (polygon[j].x - polygon[i].x) * (y - polygon[i].y) / (polygon[j].y - polygon[i].y) + polygon[i].x)
          inside = !inside;
      }
      return inside;
    }

    static Sprite MakeGlow() {
      // A soft halo peaking 10 px inside the edge, falling off faster inward than outward.
      const int size = 48, inner = 10;
      var texture = NewTexture(size);
      for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
        // d is the distance to the nearest edge minus 10: negative in the outer band, about zero
        // at the peak.
        float d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(size - 1 - x, size - 1 - y)) + 0.5f - inner;
        // The divisor is 18 toward the edge and 8 toward the centre: 3 px outward gives alpha
        // about 0.61, 3 px inward about 0.32.
        float alpha = d < 0 ? Mathf.Exp(-d * d / 18f) : Mathf.Exp(-d * d / 8f);
        texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
      }
      texture.Apply();
      // Slice borders of 16 px keep the peak band its own width when stretched; past them alpha is
      // near zero, so stretching the middle adds no glow.
      return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
        new Vector4(16, 16, 16, 16));
    }

    // A solid frame of the given width with one softer pixel on its inner edge.
    static Sprite MakeFrame(int width) {
      const int size = 32;
      var texture = NewTexture(size);
      for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
        // Distance to the nearest edge of the texture.
        int d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(size - 1 - x, size - 1 - y));
        // For example at width 2, pixels 0 and 1 from the edge are opaque, pixel 2 is 35%, and
        // everything further in is clear.
        float a = d < width ? 1f : d == width ? .35f : 0f;
        texture.SetPixel(x, y, new Color(1f, 1f, 1f, a));
      }
      texture.Apply();
      // Slice borders of width plus 1 include the soft pixel, so slicing stretches only the clear
      // middle.
      return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
        new Vector4(width + 1, width + 1, width + 1, width + 1));
    }

    static Sprite MakePlate() {
      const int size = 32;
      const int radius = 7;
      var texture = NewTexture(size);
      for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
        // Distance past a rounded rectangle: nonzero in the corners only.
        float dx = Mathf.Max(0f, Mathf.Max(radius - x - .5f, x + .5f - (size - radius)));
        float dy = Mathf.Max(0f, Mathf.Max(radius - y - .5f, y + .5f - (size - radius)));
        // Corner pixel (0,0) is 6.5 px past the rounding on each axis, about 9.2 in all, and comes
        // out clear; a pixel on a straight edge is at most 6.5 away and stays opaque.
        float a = Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + .5f);
        texture.SetPixel(x, y, new Color(1f, 1f, 1f, a));
      }
      texture.Apply();
      // Slice borders equal to the radius keep the corners round at any plate size.
      return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
        new Vector4(radius, radius, radius, radius));
    }

    static Texture2D NewTexture(int size) {
      // Clamp stops bilinear filtering from blending one edge with the opposite edge; no mipmaps
      // are made.
      return new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
    }
  }

  /// <summary>
  /// Grades as colours and as glyphs, in one place, so the inventory has exactly one colour scheme.
  /// </summary>
  internal static class GradeStyle {
    /// <summary>
    /// Indexes the table by the grade's integer value; None gives transparent instead of an index.
    /// </summary>
    public static Color ColorOf(Grade grade) => grade == Grade.None ? Color.clear : colors[(int)grade];

    /// <summary>
    /// Six hex digits with no leading #, taken from the same table.
    /// </summary>
    public static string Hex(Grade grade) => ColorUtility.ToHtmlStringRGB(ColorOf(grade));

    /// <summary>
    /// Case and surrounding spaces are ignored. "-" succeeds as an explicit no grade, while
    /// anything unknown fails, though both set grade to None.
    /// </summary>
    public static bool TryParse(string text, out Grade grade) {
      switch (text.Trim().ToUpperInvariant()) {
        case "S": grade = Grade.S; return true;
        case "A": grade = Grade.A; return true;
        case "B": grade = Grade.B; return true;
        case "C": grade = Grade.C; return true;
        case "D": grade = Grade.D; return true;
        case "-": grade = Grade.None; return true;
        default: grade = Grade.None; return false;
      }
    }

    // One colour per grade, in the grade's order.
    static readonly Color[] colors = {
      new Color32(0x5B, 0x9B, 0xE0, 0xFF), // blue
      new Color32(0x6F, 0xD9, 0x6F, 0xFF), // green
      new Color32(0xFF, 0xD9, 0x3D, 0xFF), // yellow
      new Color32(0xFF, 0x9A, 0x3D, 0xFF), // orange
      new Color32(0xFF, 0x4F, 0x4F, 0xFF), // red
    };
  }
}
