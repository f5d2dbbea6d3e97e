/*
 * Reads a shared world map (land polygons and border lines) once from an embedded gzip resource,
 * and draws an owner-drawn tooltip legend explaining the Worked Before colours.
 * WorldMapData.Shared loads and caches the map on first use, with Read parsing the stream and
 * ReadLine decoding each point list. In WorkedBeforeLegend, ShowAt records the control's font and
 * DPI scale before showing the tooltip, so the Popup handler (Measure) and the Draw handler
 * (Paint) size and draw with the same metrics.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;

namespace ShackAssistant.Helpers;

/// <summary>
/// Shared world map data: land polygons and borders, read once from the embedded, gzip-compressed
/// WorldMap.bin resource.
/// </summary>
public sealed class WorldMapData
{
  /// <summary>
  /// After the first attempt, Shared returns this cached value even when loading failed, in which
  /// case it is null.
  /// </summary>
  private static WorldMapData _cached;
  private static bool _tried;

  public sealed record Line(float[] Points, float MinLon, float MinLat, float MaxLon, float MaxLat);
  public sealed record Polygon(Line[] Rings);

  public System.Collections.Generic.IReadOnlyList<Polygon> Land { get; }
  public System.Collections.Generic.IReadOnlyList<Line> Borders { get; }

  private WorldMapData(System.Collections.Generic.List<Polygon> land, System.Collections.Generic.List<Line> borders)
  {
    Land = land;
    Borders = borders;
  }

  public static WorldMapData Shared
  {
    get
    {
      if (_tried)
      {
        return _cached;
      }
      // Set before loading, so a missing or bad resource is only tried and logged once.
      _tried = true;

      try
      {
        using var gz = Assembly.GetExecutingAssembly().GetManifestResourceStream("WorldMap.bin");
        if (gz != null)
        {
          _cached = Read(gz);
        }
        else
        {
          AppLogger.App.Warn("World map: resource WorldMap.bin not found");
        }
      }
      catch (Exception ex)
      {
        AppLogger.App.Warn("World map: " + ex.Message);
      }

      return _cached;
    }
  }

  /// <summary>
  /// Checks the four-character tag and the version byte 1 before anything else, throwing
  /// InvalidDataException on a mismatch. It then reads a count of polygons, each with a ring count
  /// and rings, followed by a count of border lines.
  /// </summary>
  public static WorldMapData Read(Stream gz)
  {
    using var gzs = new System.IO.Compression.GZipStream(gz, System.IO.Compression.CompressionMode.Decompress);
    using var r = new BinaryReader(gzs);
    if (new string(r.ReadChars(4)) != "SAWM")
    {
      throw new InvalidDataException("not a world map");
    }
    if (r.ReadByte() != 1)
    {
      throw new InvalidDataException("unknown world map version");
    }

    var land = new System.Collections.Generic.List<Polygon>();
    // A count of zero or less leaves the list empty.
    for (int p = r.ReadInt32(); p-- > 0;)
    {
      var rings = new Line[r.ReadInt32()];
      for (int i = 0; i < rings.Length; i++)
      {
        rings[i] = ReadLine(r);
      }
      land.Add(new Polygon(rings));
    }

    var borders = new System.Collections.Generic.List<Line>();
    for (int b = r.ReadInt32(); b-- > 0;)
    {
      borders.Add(ReadLine(r));
    }

    return new WorldMapData(land, borders);
  }

  /// <summary>
  /// Points are stored as running int deltas, divided by 10000. For example, deltas 1234567 then 10
  /// give 123.4567 and then 123.4577.
  /// </summary>
  private static Line ReadLine(BinaryReader r)
  {
    int n = r.ReadInt32();
    var points = new float[2 * n];
    int lon = 0, lat = 0;
    // The starting bounds lie outside any decoded point, so the first point replaces them. With n
    // = 0 they stay inverted (999 and -999).
    float minLon = 999f, minLat = 999f;
    float maxLon = -999f, maxLat = -999f;
    for (int i = 0; i < n; i++)
    {
      lon += r.ReadInt32();
      lat += r.ReadInt32();
      float x = lon / 1e4f;
      float y = lat / 1e4f;
      points[2 * i] = x;
      points[2 * i + 1] = y;
      if (x < minLon) minLon = x;
      if (x > maxLon) maxLon = x;
      if (y < minLat) minLat = y;
      if (y > maxLat) maxLat = y;
    }
    return new Line(points, minLon, minLat, maxLon, maxLat);
  }
}

public sealed class WorkedBeforeLegend : ToolTip
{
  public readonly record struct Entry(string Tag, Color Back, Color Fore, string Meaning);

  public static readonly Entry[] Entries =
  {
    new Entry("exact_today", Color.FromArgb(255, 120, 120), Color.Black,
      "Exact callsign, same date + band + mode"),
    new Entry("base_today", Color.FromArgb(120, 120, 255), Color.White,
      "Base callsign, same date + band + mode"),
    new Entry("exact_date", Color.FromArgb(255, 180, 100), Color.Black,
      "Exact callsign, same date only"),
    new Entry("", Color.White, Color.Black,
      "Worked before (any date, band or mode)"),
  };

  public const string Title = "Worked Before colours";

  /// <summary>
  /// Any tag not in Entries, including null, falls back to the last entry.
  /// </summary>
  public static Entry For(string tag)
  {
    foreach (var e in Entries)
    {
      if (e.Tag == tag)
      {
        return e;
      }
    }
    return Entries[^1];
  }

  private const TextFormatFlags Flags =
    TextFormatFlags.Left | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;

  /// Effectively no bound.
  private static readonly Size Unbounded = new Size(int.MaxValue, int.MaxValue);

  private Font _font;
  private float _scale = 1f;
  private Control _shownOn;

  public WorkedBeforeLegend()
  {
    OwnerDraw = true;
    UseAnimation = false;
    UseFading = false;

    // Size first, draw second.
    Popup += (s, e) => e.ToolTipSize = Measure(_font ?? SystemFonts.DefaultFont, _scale);
    Draw += (s, e) =>
    {
      e.DrawBackground();
      e.DrawBorder();
      Paint(e.Graphics, e.Bounds, _font ?? SystemFonts.DefaultFont, _scale);
    };
  }

  /// <summary>
  /// A right-button release shows the legend at the click point, and a left-button press hides it.
  /// </summary>
  public void Attach(Control c)
  {
    c.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right) ShowAt(c, e.Location); };
    c.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) HideLegend(); };
    // Hides only when the cursor is really outside the control's client area.
    c.MouseLeave += (s, e) =>
    {
      if (!c.ClientRectangle.Contains(c.PointToClient(Cursor.Position)))
      {
        HideLegend();
      }
    };
  }

  /// <summary>
  /// Captures the font and scale before Show, because the Popup and Draw handlers read them.
  /// </summary>
  public void ShowAt(Control c, Point p)
  {
    _font = c.Font;
    _scale = c.DeviceDpi / 96f;

    Control host = c.FindForm() ?? c;
    // Converts the click point to the client coordinates of the host form, then offsets it by 16
    // scaled pixels; the legend stays up for 10000 ms.
    var at = host.PointToClient(c.PointToScreen(p));
    int px = Px(_scale, 16);

    _shownOn = host;

    Show(Title, host, at.X + px, at.Y + px, 10000);
  }

  public void HideLegend()
  {
    if (_shownOn != null)
    {
      Hide(_shownOn);
    }
  }

  private static int Px(float scale, int v) => (int)Math.Round(v * scale);

  /// <summary>
  /// Must match Paint's layout. At scale 1.5, padding is 12, the box is 24, the gap is 12 and row
  /// spacing is 6. Height is padding + title + spacing (9), plus each row's max(box, text) + 6,
  /// minus the last 6, plus padding.
  /// </summary>
  public static Size Measure(Font font, float scale)
  {
    using var titleFont = new Font(font, FontStyle.Bold);

    int pad = Px(scale, 8);
    int box = Px(scale, 16);
    int gap = Px(scale, 8);
    int between = Px(scale, 4);

    var t = TextRenderer.MeasureText(Title, titleFont, Unbounded, Flags);
    int width = t.Width;
    int height = pad + t.Height + Px(scale, 6);

    foreach (var e in Entries)
    {
      var s = TextRenderer.MeasureText(e.Meaning, font, Unbounded, Flags);
      width = Math.Max(width, box + gap + s.Width);
      height += Math.Max(box, s.Height) + between;
    }

    // Removes the spacing after the last row and adds padding on the left, right and bottom.
    return new Size(width + pad * 2, height - between + pad);
  }

  public static void Paint(Graphics g, Rectangle bounds, Font font, float scale)
  {
    using var titleFont = new Font(font, FontStyle.Bold);
    using var border = new Pen(Color.FromArgb(90, 90, 90));

    int pad = Px(scale, 8);
    int box = Px(scale, 16);
    int gap = Px(scale, 8);
    int between = Px(scale, 4);

    int x = bounds.Left + pad;
    int y = bounds.Top + pad;

    var t = TextRenderer.MeasureText(Title, titleFont, Unbounded, Flags);
    TextRenderer.DrawText(g, Title, titleFont, new Point(x, y), SystemColors.InfoText, Flags);
    y += t.Height + Px(scale, 6);

    foreach (var e in Entries)
    {
      var s = TextRenderer.MeasureText(e.Meaning, font, Unbounded, Flags);
      int rowH = Math.Max(box, s.Height);

      // Centres the colour square vertically within a row whose height is the taller of the box
      // and the text.
      var r = new Rectangle(x, y + (rowH - box) / 2, box, box);
      using (var fill = new SolidBrush(e.Back))
      {
        g.FillRectangle(fill, r);
      }
      // Width and height are reduced by one so the outline falls on the filled square's own
      // pixels.
      g.DrawRectangle(border, r.X, r.Y, r.Width - 1, r.Height - 1);

      TextRenderer.DrawText(g, e.Meaning, font, new Point(x + box + gap, y + (rowH - s.Height) / 2),
        SystemColors.InfoText, Flags);

      y += rowH + between;
    }
  }
}
