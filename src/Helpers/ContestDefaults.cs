namespace ShackAssistant.Helpers;

/// <summary>On first use this drops plain, generic contest definitions into the <c>.ctd</c> folder, so
/// there is something there to pick, and a custom rule can start as a COPY rather than a blank page.
///
/// <para><b>Generic on purpose.</b> None of these is the rule set of a named event; they are examples
/// to copy and change — the multiplier, the points and the name must be the contest's own.</para>
///
/// <para><b>Never overwrites.</b> A file already present is the operator's and is left as it is.</para></summary>
public static class ContestDefaults
{
    /// <summary>(file name, text) — written verbatim.</summary>
    public static readonly (string name, string text)[] Files =
    {
        ("Serial.ctd", Serial), ("Serial-Locator.ctd", SerialLocator), ("VHF-Serial.ctd", VhfSerial),
    };

    /// <summary>
    /// Written to disk just as it stands, CRLF line endings included; the keys are whatever the
    /// .ctd format reads, and only this file gives them.
    /// </summary>
    private const string Serial =
"[Author]\r\nAuthorName=ShackAssistant\r\n" +
"[File]\r\nComment=A plain serial-number contest: send RST and a running number, receive the same.\r\n" +
"Comment2=Use this as a starting point - copy it, rename it, and change what the rules ask for.\r\n" +
"[Contest]\r\nName=SERIAL\r\nDisplayName=Serial number (generic)\r\nCabrilloName=\r\nMode=MIXED\r\nRevision=1.00\r\n\r\n" +
"EntryWindowInfo=SNTText, 450, RCVText, 450, SntNrText, 500, RcvNrText, 500\r\n" +
"FrameText=Snt Rcv Nr-S Nr-R\r\nDefaultContestExchange=001\r\nQsoErrorString=Any_not_Empty\r\nDupeType=2\r\n\r\n" +
"PointsPerContact=1\r\nMultSqlString=N/A\r\nIsMultPer=0\r\n";

    private const string SerialLocator =
"[Author]\r\nAuthorName=ShackAssistant\r\n" +
"[File]\r\nComment=RST, a running number and the locator. The locator lands in the logbook's own Locator column,\r\n" +
"Comment2=not in the exchange text, so it exports and searches like any other locator.\r\n" +
"[Contest]\r\nName=SERIALLOC\r\nDisplayName=Serial number + locator (generic)\r\nCabrilloName=\r\nMode=MIXED\r\nRevision=1.00\r\n\r\n" +
"EntryWindowInfo=SNTText, 450, RCVText, 450, SntNrText, 500, RcvNrText, 500, GridSquareText, 700\r\n" +
"FrameText=Snt Rcv Nr-S Nr-R Loc\r\nDefaultContestExchange=001\r\nQsoErrorString=Any_not_Empty\r\nDupeType=2\r\n\r\n" +
"PointsPerContact=1\r\nMultSqlString=N/A\r\nIsMultPer=0\r\n";

    /// <summary>
    /// The only default with a multiplier: IsMultPer=1 and MultSqlString=Grid, as the Comment lines
    /// above explain.
    /// </summary>
    private const string VhfSerial =
"[Author]\r\nAuthorName=ShackAssistant\r\n" +
"[File]\r\nComment=The VHF shape: RST, a running number and the locator, with the large squares as multipliers,\r\n" +
"Comment2=counted once per band. That is how most VHF contests score; change the points and the\r\n" +
"Comment3=multiplier below if yours differs.\r\nComment4=SAMult=Grid6 would count the FULL six-character locator instead of the large square.\r\n" +
"[Contest]\r\nName=VHFSERIAL\r\nDisplayName=VHF serial number + locator (generic)\r\nCabrilloName=\r\nMode=MIXED\r\nRevision=1.00\r\n\r\n" +
"EntryWindowInfo=SNTText, 450, RCVText, 450, SntNrText, 500, RcvNrText, 500, GridSquareText, 700\r\n" +
"FrameText=Snt Rcv Nr-S Nr-R Loc\r\nDefaultContestExchange=001\r\nQsoErrorString=Any_not_Empty\r\nDupeType=2\r\n\r\n" +
"PointsPerContact=1\r\nMultiplier1Name=Square\r\nMultSqlString=Grid\r\nIsMultPer=1\r\n";

    /// <summary>Runs once. Returns how many definitions were written.</summary>
    public static int Seed(AppSettings settings)
    {
        try
        {
            // Once the flag is set, defaults are never written again, even if the operator deletes
            // them later.
            if (settings.GetBool("contest", "defaults_seeded", false)) return 0;

            string folder = settings.CtdFolder;
            // A blank or missing folder returns early, before the flag is set, so seeding is tried
            // again on a later run once the folder exists.
            if (folder.Trim().Length == 0 || !Directory.Exists(folder)) return 0;

            int wrote = 0;
            foreach (var (file, text) in Files)
            {
                string path = Path.Combine(folder, file);
                // Files are checked one at a time, so a partly seeded folder gets only what it
                // lacks.
                if (File.Exists(path)) continue;                    // never overwrite the operator's
                File.WriteAllText(path, text);
                wrote++;
            }

            // Recorded EVEN when everything already existed, so later runs don't write them again.
            settings.Set("contest", "defaults_seeded", true);
            settings.Save();
            AppLogger.App.Info($"Contest defaults: {wrote} definition(s) written to {folder}");
            return wrote;
        }
        catch (Exception ex)
        {
            // Any failure is logged and 0 returned. A failure that comes before the flag is saved
            // leaves the flag unset, so seeding runs again next time.
            AppLogger.App.Exception("Contest defaults", ex);
            return 0;
        }
    }
}
