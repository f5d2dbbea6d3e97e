using Newtonsoft.Json;

namespace ShackAssistant.Helpers;

/// <summary>
/// Templates persist as one JSON array in the settings folder; the app never works with an empty
/// list.
/// </summary>
public static class QslCardStore
{
    private static string FilePath => Path.Combine(AppSettings.SettingsFolder, "qsl_cards.json");

    public static List<QslCardTemplate> Load()
    {
        try
        {
            // A missing file, an unreadable file, null JSON or an empty array all fall through to
            // a single built-in default, so callers always get at least one template.
            if (File.Exists(FilePath))
            {
                var list = JsonConvert.DeserializeObject<List<QslCardTemplate>>(
                    File.ReadAllText(FilePath));
                if (list != null && list.Count > 0)
                {
                    // Migration runs on every load and is idempotent, because a card that already
                    // has marks returns early.
                    foreach (var c in list)
                        MigrateMaskMarks(c);
                    return list;
                }
            }
        }
        catch { }
        return new List<QslCardTemplate> { QslCardTemplate.Default() };
    }

    // Up-level a card saved before the generic mask-mark list existed: lift its
    // single printed-mask block (the old Please/TNX cover fields) into the list
    // once, so a pre-existing card keeps printing its mask + cover mark. A card
    // that already has a mark list is left alone; one with no mask gets the seed list.
    private static void MigrateMaskMarks(QslCardTemplate t)
    {
        // JSON without a MaskMarks property can leave the list null, so it is created before the
        // count check.
        t.MaskMarks ??= new();
        if (t.MaskMarks.Count > 0) return;

        bool hadMask = t.CoverEnabled || t.PleaseCover?.HasArea == true
                                      || t.TnxCover?.HasArea == true;
        if (hadMask)
        {
            // A mask may be enabled with only one cover area set; the missing side becomes a
            // zero-size rect rather than a null.
            var please = t.PleaseCover ?? new CardRect();
            var tnx = t.TnxCover ?? new CardRect();
            t.MaskMarks.Add(new MaskMarkItem { Name = "Please QSL",
                When = MaskMarkWhen.QslNotReceived, Enabled = t.CoverEnabled,
                Xmm = please.Xmm, Ymm = please.Ymm, Wmm = please.Wmm, Hmm = please.Hmm });
            t.MaskMarks.Add(new MaskMarkItem { Name = "TNX QSL",
                When = MaskMarkWhen.QslReceived, Enabled = t.CoverEnabled,
                Xmm = tnx.Xmm, Ymm = tnx.Ymm, Wmm = tnx.Wmm, Hmm = tnx.Hmm });
        }
        else
        {
            QslCardTemplate.SeedMaskMarks(t.MaskMarks);
        }
    }

    /// <summary>
    /// Write failures are swallowed, so a failed save leaves the previous file and reports nothing
    /// to the caller.
    /// </summary>
    public static void Save(IEnumerable<QslCardTemplate> templates)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.SettingsFolder);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(templates, Formatting.Indented));
        }
        catch { }
    }
}
