using System.Runtime.InteropServices;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShackAssistant.Helpers.Audio;

namespace ShackAssistant.Helpers;

/// <summary>
/// One saved keying setup per rig profile: keying and PTT ports, timing and the
/// sound cards. Picking a rig profile restores its setup; leaving one captures
/// the live settings into it first. Anything the radio supplies (bandwidth,
/// frequency) is read live on every press and is not stored here.
/// </summary>
public sealed class KeyProfileBook
{
  /// <summary>
  /// These values also serve as settings section names and as the mode names that Fields and
  /// Missing take.
  /// </summary>
  public const string Cw = "cw", Rtty = "rtty";
  public const string Sstv = "sstv", Bleeps = "bleeps";
  // The fields a profile records, per mode, in file order.
  static readonly Field[] CwFields = new[]
  {
    new Field(Cw,"key_port",""), new Field(Cw,"key_line","RTS"),
    new Field("ptt_cw","mode","none"), new Field("ptt_cw","port",""),
    new Field(Cw,"tx_delay_ms","120"), new Field(Cw,"ptt_tail_ms","300"), new Field(Cw,"use_ptt","true"),
  };
  static readonly Field[] RttyFields = new[]
  {
    new Field(Rtty,"key_port",""), new Field(Rtty,"key_line","RTS"),
    new Field(Rtty,"fsk_invert","false"),
    new Field("ptt_rtty","mode","none"), new Field("ptt_rtty","port",""),
    new Field(Rtty,"tx_delay_ms","120"), new Field(Rtty,"ptt_tail_ms","300"), new Field(Rtty,"use_ptt","true"),
  };
  // DVK: its own WAV card, the mic mute and the shared PTT mode and line.
  static readonly Field[] DvkFields = new[]
  {
    new Field(Cw,"wav_device",""), new Field("dvk","mute_mic","false"),
    new Field("ptt","mode","none"), new Field("ptt","port",""),
  };
  // SSTV: PTT, timing and the two clock calibration values (rx_ppm, tx_ppm).
  static readonly Field[] SstvFields = new[]
  {
    new Field("ptt_sstv","mode","none"), new Field("ptt_sstv","port",""),
    new Field("sstv","tx_delay_ms","120"), new Field("sstv","ptt_tail_ms","300"), new Field("sstv","use_ptt","true"),
    new Field("sstv","rx_ppm","0"), new Field("sstv","tx_ppm","0"),
  };
  static readonly Field[] BleepsFields = new[]
  {
    new Field("ptt_bleeps","mode","none"), new Field("ptt_bleeps","port",""),
    new Field("bleeps","tx_delay_ms","120"), new Field("bleeps","ptt_tail_ms","300"), new Field("bleeps","use_ptt","true"),
  };

  // The sound card pair, stored under cw/*.
  public static readonly Field[] AudioFields = new[]
  {
    new Field(Cw,"device",""), new Field(Cw,"tx_device",""),
  };

  /// <summary>
  /// Keys are trimmed rig profile names, compared without case. Load fills this by parsing, so the
  /// comparer set here is kept.
  /// </summary>
  [JsonProperty("rigs")]
  Dictionary<string, Dictionary<string, string>> _rigs = new(StringComparer.OrdinalIgnoreCase);
  [JsonIgnore]
  string _file = "";

  /// <summary>
  /// Any mode not listed here, including null, gets the CW fields.
  /// </summary>
  public static IReadOnlyList<Field> Fields(string mode) => mode switch
  {
    Rtty => RttyFields, Sstv => SstvFields, Bleeps => BleepsFields, _ => CwFields,
  };
  static IEnumerable<Field> AllFields =>
    CwFields.Concat(RttyFields).Concat(SstvFields).Concat(BleepsFields)
      .Concat(AudioFields).Concat(DvkFields);
  /// <summary>
  /// Null counts as not busy.
  /// </summary>
  public static Func<bool>? KeyMasterBusy;

  // A rig profile owns the whole keying setup. Picking one restores everything
  // it recorded; leaving one captures the live settings into it first.
  public static event Action? RigChanging;
  public static event Action? RigFollowed;

  /// <summary>Your rig profile switched: capture the live settings into the
  /// profile it was, then apply the one it became, with one profiles file
  /// written. Loads from the file, not from a shared copy: a sibling window
  /// may have saved since this one loaded.</summary>
  public static void FollowRig(AppSettings s, string was)
  {
    // This only warns. The switch still goes ahead.
    if (KeyMasterBusy?.Invoke() == true)
      AppLogger.App.Warn("Mode Master: the rig profile changed while Mode Master was sending.");
    var book = Load(s);
    var came = s.LastPreset;
    // The old setup is captured only when it had no name or its profile still exists. A deleted or
    // renamed profile is not brought back.
    if (RigKey(was).Length == 0 || s.GetPresetNames().Contains(RigKey(was), StringComparer.OrdinalIgnoreCase))
      book.Capture(s, was);
    // Raised after the old setup is saved and before the new one is written into the live
    // settings.
    RigChanging?.Invoke();
    // A rig profile with no setup yet takes the live settings.
    if (!book.Apply(s, came)) book.Capture(s, came);
    book.Save();
    RigFollowed?.Invoke();
  }

  /// <summary>Startup restoration is a rig change from nowhere.</summary>
  public static void RaiseChanging() => RigChanging?.Invoke();
  public static void RaiseFollowed() => RigFollowed?.Invoke();

  /// <summary>Captures the live settings into the current rig profile's setup.</summary>
  public static void StoreCurrent(AppSettings s)
  {
    var book = Load(s);
    book.Capture(s, s.LastPreset);
    book.Save();
  }

  /// <summary>Warns and refuses a rig profile change while Mode Master is sending.</summary>
  public static bool RefuseRigSwitch(IWin32Window owner)
  {
    if (KeyMasterBusy?.Invoke() != true) return false;
    MessageBox.Show(owner, "Mode Master is sending. Change the rig profile when it is done:\n" +
      "Mode Master's keying, audio and PTT change with it.",
      "Rig profile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    return true;
  }

  public static bool HasSetup(AppSettings s, string rig) => Load(s).Has(rig);

  public static void RenameRig(AppSettings s, string rig, string newName)
  {
    var book = Load(s);
    // Does nothing when the old name has no setup. Any setup already stored under the new name is
    // replaced.
    if (!book._rigs.TryGetValue(RigKey(rig), out var dict)) return;
    book._rigs.Remove(RigKey(rig));
    book._rigs[RigKey(newName)] = dict;
    book.Save();
  }

  public static void DeleteRig(AppSettings s, string rig)
  {
    var book = Load(s);
    // The file is written only when a setup was actually removed.
    if (book.Remove(rig)) book.Save();
  }

  /// <summary>Promotes older live settings once: rtty's sound cards fill cw's
  /// empty ones, and the SSTV and bleeps PTT are seeded from the modes they
  /// used to share.</summary>
  public static void AdoptLive(AppSettings s)
  {
    AdoptSharedAudio(
      (sec, k) => s.Get(sec, k, ""),
      (k, v) => s.Set(Cw, k, v));
    // SSTV goes first, so bleeps copies from SSTV values that are already seeded from RTTY.
    AdoptSstvPtt(s);
    AdoptBleepsPtt(s);
  }

  static void AdoptBleepsPtt(AppSettings s)
  {
    // Runs only while ptt_bleeps has no mode key. Once seeded, later calls leave it alone.
    if (s.GetSectionKeys("ptt_bleeps").Contains("mode", StringComparer.OrdinalIgnoreCase)) return;
    s.Set("ptt_bleeps", "mode", s.Get("ptt_sstv", "mode", "none"));
    s.Set("ptt_bleeps", "port", s.Get("ptt_sstv", "port", ""));
    // These fallbacks match the defaults in the field tables.
    foreach (var k in new[] { "tx_delay_ms", "ptt_tail_ms", "use_ptt" })
      s.Set(Bleeps, k, s.Get(Sstv, k, k == "use_ptt" ? "true" : k == "tx_delay_ms" ? "120" : "300"));
  }

  static void AdoptSstvPtt(AppSettings s)
  {
    if (s.GetSectionKeys("ptt_sstv").Contains("mode", StringComparer.OrdinalIgnoreCase)) return;
    s.Set("ptt_sstv", "mode", s.Get("ptt_rtty", "mode", "none"));
    s.Set("ptt_sstv", "port", s.Get("ptt_rtty", "port", ""));
    foreach (var k in new[] { "tx_delay_ms", "ptt_tail_ms", "use_ptt" })
      s.Set(Sstv, k, s.Get(Rtty, k, k == "use_ptt" ? "true" : k == "tx_delay_ms" ? "120" : "300"));
  }

  // One sound card pair, kept under cw: where cw has none, rtty's is taken.
  static void AdoptSharedAudio(Func<string, string, string> get, Action<string, string> set)
  {
    foreach (var k in new[] { "device", "tx_device" })
      if (get(Cw, k).Trim().Length == 0 && get(Rtty, k).Trim() is { Length: > 0 } v) set(k, v);
  }

  public static string DefaultFile => Path.Combine(AppSettings.SettingsFolder, "keymaster_profiles.json");

  /// <summary>The label shown for a rig profile.</summary>
  public static string RigLabel(string rig) =>
    string.IsNullOrWhiteSpace(rig) ? "no rig profile" : rig.Trim();
  // Setups are keyed by the trimmed rig profile name.
  static string RigKey(string rig) => (rig ?? "").Trim();

  public static KeyProfileBook Load(AppSettings s, string? file = null)
  {
    // Runs on every load. The guards and the fill-only-empty rule keep repeated calls from
    // changing anything twice.
    AdoptLive(s);
    file ??= DefaultFile;
    var book = new KeyProfileBook { _file = file };
    // With no file, the book is empty but keeps its path, so Save creates the file.
    if (!File.Exists(file)) return book;
    try
    {
      var root = JObject.Parse(File.ReadAllText(file));
      bool old = false;
      if (root["rigs"] is JObject rigs)
      {
        // Keyed by the rig profile name.
        foreach (var p in rigs.Properties())
          if (p.Value is JObject values)
          {
            // v1 wrote each profile as TWO name lists; v2 writes one per rig.
            if (values["cw"] is JArray || values["rtty"] is JArray)
            {
              old = true;
              book._rigs[RigKey(p.Name)] = FromLists(
                values["cw"] as JArray, (string?)values["active_cw"],
                values["rtty"] as JArray, (string?)values["active_rtty"]);
            }
            else
              book._rigs[RigKey(p.Name)] = values.Properties()
                .Where(p => p.Value.Type == JTokenType.String)
                .ToDictionary(p => p.Name, p => (string)p.Value!, StringComparer.OrdinalIgnoreCase);
          }
      }
      foreach (var dict in book._rigs.Values)
      {
        // Fields added after a setup was saved are taken from the live settings.
        foreach (var f in DvkFields.Concat(SstvFields))
          if (!dict.ContainsKey(f.Id)) dict[f.Id] = s.Get(f.Section, f.Key, f.Default);
        // Bleeps fields a setup lacks take its SSTV values, which bleeps once shared.
        foreach (var f in BleepsFields)
          if (!dict.ContainsKey(f.Id))
          {
            // For example, "ptt_bleeps/mode" becomes "ptt_sstv/mode" and "bleeps/tx_delay_ms"
            // becomes "sstv/tx_delay_ms". The SSTV fill above has to run first.
            var from = f.Id.Replace("ptt_bleeps/", "ptt_sstv/").Replace("bleeps/", "sstv/");
            dict[f.Id] = dict.TryGetValue(from, out var v) ? v : s.Get(f.Section, f.Key, f.Default);
          }
        AdoptSharedAudio((sec, k) => dict.TryGetValue(sec + "/" + k, out var v) ? v : "",
          (k, v) => dict["cw/" + k] = v);
      }
      // A v1 file's top-level lists become the current rig profile's setup.
      if (root[Cw] is JArray || root[Rtty] is JArray)
      {
        old = true;
        var live = RigKey(s.LastPreset);
        if (!book._rigs.ContainsKey(live))
          book._rigs[live] = FromLists(
            root[Cw] as JArray, s.Get(Cw, "profile", ""),
            root[Rtty] as JArray, s.Get(Rtty, "profile", ""));
      }
      // Only a v1 file is rewritten here. Fields filled in for a v2 file are written at the next
      // Save.
      if (old)
      {
        // The v1 file is kept beside the rewritten one.
        try { if (!File.Exists(file + ".v1")) File.Copy(file, file + ".v1"); }
        catch { }
        AppLogger.App.Info("Mode Master profiles: the named profiles became one setup per rig profile " +
          $"({book._rigs.Count}).");
        book.Save();
      }
    }
    catch (Exception e)
    {
      AppLogger.App.Exception("Mode Master profiles: could not read " + file, e);
      // The returned book holds whatever was read before the failure. The next Save replaces the
      // file, so the unreadable copy is kept as .bad.
      try { File.Copy(file, file + ".bad", true); } catch { }
    }
    return book;
  }

  // Merges each list's active (or else first) profile into one setup.
  static Dictionary<string, string> FromLists(JArray? cw, string? activeCw, JArray? rtty, string? activeRtty)
  {
    var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    var names = new[] { (cw, activeCw), (rtty, activeRtty) };
    // RTTY is merged after CW, so a key present in both ends up with RTTY's value.
    foreach (var (list, active) in names)
    {
      var ps = (list ?? new JArray()).OfType<JObject>().ToList();
      // The active name is trimmed and matched without case. A null or empty list adds nothing.
      var p = ps.FirstOrDefault(o => string.Equals((string?)o["name"], (active ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? ps.FirstOrDefault();
      if (p?["values"] is JObject values)
        foreach (var kv in values.Properties())
          if (kv.Value.Type == JTokenType.String) d[kv.Name] = (string)kv.Value!;
    }
    return d;
  }

  /// <summary>Atomic + try: an unwritable settings dir is a real case.</summary>
  public bool Save()
  {
    try
    {
      // Writing to a temp file and then moving it means a failed write leaves the old file as it
      // was.
      var tmp = _file + ".tmp";
      File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented));
      File.Move(tmp, _file, true);
      return true;
    }
    catch (Exception e)
    {
      AppLogger.App.Exception("Mode Master profiles: could not write " + _file, e);
      return false;
    }
  }

  // ---- values
  public bool Has(string rig) => _rigs.ContainsKey(RigKey(rig));

  /// <summary>Record the CURRENT keying settings as one rig profile's setup,
  /// superseding whatever was there.</summary>
  public void Capture(AppSettings s, string rig)
  {
    var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // Every field is recorded, defaults included, and the old setup is replaced as a whole.
    foreach (var f in AllFields) dict[f.Id] = s.Get(f.Section, f.Key, f.Default);
    _rigs[RigKey(rig)] = dict;
  }

  /// <summary>Write a rig profile's recorded values into the settings map. Fields
  /// the setup does not hold take that field's default. Returns false when the
  /// rig profile has none.</summary>
  public bool Apply(AppSettings s, string rig)
  {
    if (!_rigs.TryGetValue(RigKey(rig), out var dict)) return false;
    foreach (var f in AllFields)
      s.Set(f.Section, f.Key, dict.TryGetValue(f.Id, out var v) && v is not null ? v : f.Default);
    return true;
  }

  /// <summary>Forget one rig profile's setup; the live settings are left as they are.</summary>
  public bool Remove(string rig) => _rigs.Remove(RigKey(rig));

  /// <summary>One rig profile's setup as a reader, or null when it has none.</summary>
  public Func<string, string, string, string>? SourceFor(string rig)
    => !_rigs.TryGetValue(RigKey(rig), out var d)
      ? null
      : (sec, key, def) => d.TryGetValue(sec + "/" + key, out var v) && v != null ? v : def;

  /// <summary>Every field a profile can record.</summary>
  public static IEnumerable<Field> Every => AllFields;

  /// <summary>What a rig profile's setup names that is not present among the
  /// given sound cards and ports: card in, card out, keying port and PTT port.</summary>
  public List<string> Missing(string rig, string mode, IReadOnlyList<string> inputs,
    IReadOnlyList<string> outputs, IReadOnlyList<string> ports)
  {
    var names = new List<string>();
    if (!_rigs.TryGetValue(RigKey(rig), out var d)) return names;
    // Ports are compared after StripPort is applied.
    var stripped = ports.Select(SerialLines.StripPort).ToList();
    string Val(string id) => d.TryGetValue(id, out var v) ? (v ?? "").Trim() : "";
    bool HasPort(string port) => stripped.Contains(port, StringComparer.OrdinalIgnoreCase);
    // An unknown mode is checked against CW's PTT settings.
    string ptt = mode == Rtty ? "ptt_rtty" : mode == Sstv ? "ptt_sstv" : mode == Bleeps ? "ptt_bleeps" : "ptt_cw";
    var card = Val("cw/device");
    if (card.Length > 0 && AudioDeviceName.IndexIn(inputs, card) < 0) names.Add("sound card in: " + card);
    var pair = Val("cw/tx_device");
    if (pair.Length > 0 && AudioDeviceName.IndexIn(outputs, pair) < 0) names.Add("sound card out: " + pair);
    // SSTV and bleeps record no key_port, so no keying port is ever reported for them.
    var key = Val(mode + "/key_port");
    if (key.Length > 0 && !HasPort(key)) names.Add("keying port: " + key);
    var pin = Val(ptt + "/mode");
    var pp = Val(ptt + "/port");
    // Only "rts" or "dtr" (exact lowercase) uses a port. Other modes leave the port unchecked.
    if ((pin is "rts" or "dtr") && pp.Length > 0 && !HasPort(pp)) names.Add("PTT port: " + pp);
    return names;
  }

  /// <summary>One recorded setting: its section, key and default value.</summary>
  public readonly record struct Field(string Section, string Key, string Default)
  {
    /// <summary>
    /// For example, ("ptt_cw", "mode") gives "ptt_cw/mode", the key used in the saved file.
    /// </summary>
    public string Id => Section + "/" + Key;
  }
}
