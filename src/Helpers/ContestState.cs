namespace ShackAssistant.Helpers;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ShackAssistant.Models;

/// <summary>
/// The contest being logged: its rules, its section list, the duplicate rule and the serial
/// it sends next.
/// </summary>
public sealed class ContestState
{
    private readonly AppSettings _settings;

    /// <summary>Count of the given contest's QSOs in the selected log.</summary>
    public System.Func<string, int>? CountInLog;

    /// <summary>QSOs in the selected log, all contests.</summary>
    public System.Func<int>? QsosInLog;

    /// <summary>
    /// The exchanges already sent in that contest's QSOs in the selected log - where <c>{#}</c> picks up.
    /// </summary>
    public System.Func<string, IReadOnlyList<string>>? SentExchanges;

    /// <summary>
    /// The exchanges already sent in that contest's QSOs in the selected log ON ONE BAND - where a per-band numbering contest
    /// takes the next number from. Null when the callback is not wired: a per-band contest then shows its
    /// configured serial as it is.
    /// </summary>
    public System.Func<string, string, IReadOnlyList<string>>? SentExchangesOnBand;

    /// <summary>Names in the selected log.</summary>
    public System.Func<IReadOnlyList<string>>? NamesInLog;

    /// <summary>
    /// The (band, mode) of every QSO already in the log with this callsign - what <see cref="DupeFor"/> checks against.
    /// </summary>
    public System.Func<string, IReadOnlyList<(string Band, string Mode)>>? WorkedBands;

    /// <summary>The most recent QSO already in the log in the given contest.</summary>
    public System.Func<string, QsoRecord?>? PreviousQso;

    /// <summary>
    /// The next number the shared contest serial hands out, advancing it (null where there is no shared counter) -
    /// <see cref="Reserve"/> asks for it once per contact.
    /// </summary>
    public System.Func<string, long?>? NextSharedSerial;

    /// <summary>
    /// The number the shared contest serial would hand out next, without advancing it. Null where there is no shared counter.
    /// </summary>
    public System.Func<string, long?>? PeekSharedSerial;

    /// <summary>Whether the selected log is one whose serials are shared with another station.</summary>
    public System.Func<bool>? SharesSerials;

    /// <summary>Fires when a logged or wiped contact lets go of its reserved shared serial; a wiped
    /// one passes the number it gives back, a logged one null, as its number stays in use.</summary>
    public System.Action<long?>? ReservationDropped;

    /// <summary>Saves the logbook with the contest in it.</summary>
    public System.Action? SaveLog;

    private ContestProfile? _pendingRules;
    private string? _reserved;
    private string? _provisional;
    private SerialSource? _serials;
    private string? _serialNote;

    public event Action? Changed;

    /// <summary>The value a box fed by <paramref name="feeds"/> had in the previous QSO.</summary>
    public static string ValueOf(QsoRecord? prev, string feeds)
    {
        if (prev is null) return "";
        Func<QsoRecord, string>? own = OwnField(feeds);
        // A feed name without its own record field falls back to the received exchange.
        return own is null ? prev.ReceivedExchange.Trim() : own(prev).Trim();
    }

    /// <summary>The QSO record's own field a feed name stands for, or null for one it has none of.</summary>
    public static Func<QsoRecord, string>? OwnField(string feeds) => feeds switch
    {
        "CQZ" => r => r.CqZone,
        "ITUZ" => r => r.ItuZone,
        "State" => r => r.State,
        "ArrlSect" => r => r.ArrlSect,
        "Locator" => r => r.Locator,
        "Name" => r => r.Name,
        _ => null,
    };

    public static string OwnFieldValue(QsoRecord? rec, string feeds)
    {
        Func<QsoRecord, string>? own = rec is null ? null : OwnField(feeds);
        return own is null ? "" : own(rec!).Trim();
    }

    public static bool MainRcvIsSerial(ContestProfile? p) =>
        p is not null && p.Fields.Any(f => f.Key == "RcvExchange");

    /// <summary>The definition's <c>MultWindowType</c> - which section list the contest's boxes are checked against. Empty when it has none.</summary>
    public string SectionType { get; private set; } = "";

    public string DefinitionNote { get; private set; } = "";

    /// <summary>The revision of the definition this install is carrying, if it says.</summary>
    public string HaveRevision { get; private set; } = "";

    public ContestState(AppSettings settings) => _settings = settings;

    public ContestProfile? Current { get; private set; }

    public SectionList? Sections { get; private set; }

    /// <summary>
    /// Whether the current contest EXPECTS a section list but none was found.
    /// </summary>
    public bool SectionsMissing
        => SectionType.Length > 0 && Sections is null;

    public void Adopt(ContestProfile? contest)
    {
        RefreshFromDefinition(contest);
        // Feeds are assigned after the refresh, which may have filled empty rules from the
        // definition file.
        if (contest is not null)
            CtdFile.AssignFeeds(contest.Raw, contest.Fields, null);
        // A new contest starts with no serial source, note, reservation, provisional serial or
        // pending rules from the previous one.
        _serials = null;
        _serialNote = null;
        _reserved = null;
        _provisional = null;
        _pendingRules = null;
        Current = contest;
        SectionType = contest is null ? "" : MultiplierType(contest);
        Sections = contest is null ? null : SectionList.FindFor(_settings.CtdFolder, contest.SourceFile, SectionType);
        if (SectionsMissing)
            AppLogger.App.Warn($"Contest {contest!.Name}: section list '{SectionType}' not found under {_settings.CtdFolder}");
        Fire();
    }

    /// <summary>
    /// Takes another contest definition in - at once when <paramref name="now"/>, else kept until the
    /// contact in hand is logged or dropped. False when nothing changed.
    /// </summary>
    public bool Follow(ContestProfile? contest, bool now)
    {
        // With no contest on either side there is no contact to protect, so the definition is
        // adopted outright.
        if (contest is null || Current is null)
        {
            Adopt(contest);
            return true;
        }
        // Profiles are compared by their full JSON form, so any changed property counts as a new
        // definition.
        if (Same(contest, Current))
        {
            // Receiving the running definition again cancels any earlier pending change.
            _pendingRules = null;
            return false;
        }
        if (!now)
        {
            // A later definition replaces an earlier pending one; only the last is kept.
            _pendingRules = contest;
            return true;
        }
        _pendingRules = null;
        TakeRules(contest);
        return true;
    }

    public bool RulesPending => _pendingRules is not null;

    private void ApplyPendingRules()
    {
        ContestProfile? pending = _pendingRules;
        if (pending is null) return;
        _pendingRules = null;
        TakeRules(pending);
    }

    private void TakeRules(ContestProfile contest)
    {
        RefreshFromDefinition(contest);
        Current = contest;
        // The provisional serial is cleared but a reservation is kept, so the contact in hand
        // keeps its number under the new rules.
        _provisional = null;
        SectionType = MultiplierType(contest);
        Sections = SectionList.FindFor(_settings.CtdFolder, contest.SourceFile, SectionType);
        Fire();
    }

    private static bool Same(ContestProfile a, ContestProfile b) =>
        JsonConvert.SerializeObject(a) == JsonConvert.SerializeObject(b);

    public static bool DefinitionMissing(ContestProfile? contest, string ctdFolder)
    {
        if (contest is null || contest.SourceFile.Trim().Length == 0) return false;
        return CtdFile.Resolve(ctdFolder, contest.SourceFile, CtdFile.FilesIn(ctdFolder)) is null;
    }

    public static bool CannotRun(ContestProfile? contest, string ctdFolder) =>
        RulesAbsent(contest) && DefinitionMissing(contest, ctdFolder);

    private void RefreshFromDefinition(ContestProfile? contest)
    {
        RulesMissing = false;
        HaveRevision = "";
        DefinitionDiffers = false;
        DefinitionNote = "";
        TookInDefinition = false;
        if (contest is null) return;
        if (contest.SourceFile.Trim().Length == 0) return;

        List<string> files = CtdFile.FilesIn(_settings.CtdFolder);
        string? found = CtdFile.Resolve(_settings.CtdFolder, contest.SourceFile, files);
        if (found is null)
        {
            // A missing file matters only when the logbook carries no rules of its own; rules in
            // the logbook still let the contest run.
            RulesMissing = contest.Raw.Count == 0;
            if (RulesMissing)
                AppLogger.App.Warn($"Contest {contest.Name}: {contest.SourceFile} is not in {_settings.CtdFolder} and the logbook carries no rules - the contest cannot run on this machine");
            return;
        }

        CtdFile definition;
        try
        {
            definition = CtdFile.Load(Path.Combine(_settings.CtdFolder, found));
        }
        catch (Exception e)
        {
            AppLogger.App.Exception("Contest " + contest.Name + ": reading " + contest.SourceFile, e);
            RulesMissing = contest.Raw.Count == 0;
            return;
        }

        HaveRevision = definition.Revision;
        // A logbook with no rules takes the file's rules in directly, and no difference note is
        // made.
        if (contest.Raw.Count == 0)
        {
            TakeInDefinition(contest, definition);
            TookInDefinition = true;
            AppLogger.App.Info("Contest " + contest.Name + ": took in " + contest.SourceFile
                + (definition.Revision.Length > 0 ? " revision " + definition.Revision : "")
                + " - the logbook carried no rules of its own");
            return;
        }

        // Where the logbook has rules, the file is only compared; the logbook's rules stay as they
        // are until updated on request.
        DefinitionNote = DifferenceNote(contest, definition, HaveRevision);
        DefinitionDiffers = DefinitionNote.Length > 0;
        if (DefinitionDiffers)
            AppLogger.App.Info("Contest " + contest.Name + ": " + DefinitionNote);
    }

    /// <summary>
    /// The contest's boxes beyond the RST and exchange ones. <c>Exchange1</c> counts as one only where a
    /// <c>RcvExchange</c> box exists; otherwise it is the main received exchange.
    /// </summary>
    public static List<ContestField> ExtraFields(ContestProfile? p)
    {
        var extra = new List<ContestField>();
        if (p is null || p.Fields.Count == 0) return extra;

        // Exchange1 is an extra box only beside a RcvExchange box; alone, it is the main received
        // exchange.
        bool hasRcv = p.Fields.Any(f => f.Key == "RcvExchange");
        foreach (ContestField field in p.Fields)
        {
            if (field.Key is "SentRst" or "RcvRst" or "SentExchange" or "RcvExchange") continue;
            if (field.Key != "Exchange1" || hasRcv)
                extra.Add(field);
        }
        return extra;
    }

    public static void ApplyNamedFields(QsoRecord rec, IEnumerable<(string Feeds, string Value)> boxes)
    {
        foreach ((string feeds, string value) in boxes)
        {
            string text = (value ?? "").Trim();
            switch (feeds)
            {
                case "CQZ": rec.CqZone = text; break;
                case "ITUZ": rec.ItuZone = text; break;
                case "State": rec.State = text; break;
                case "ArrlSect": rec.ArrlSect = text; break;
                case "Locator": rec.Locator = text; break;
                case "Name": rec.Name = text; break;
            }
        }
    }

    public static string MainRcvFeeds(ContestProfile? p)
    {
        if (p is null) return "";
        ContestField? main = p.Fields.FirstOrDefault(f => f.Key == "RcvExchange");
        if (main is not null) return main.Feeds;

        // This point is reached only with no RcvExchange box, so hasRcv is false here and the
        // result is the feed of Exchange1, or empty without one.
        bool hasRcv = p.Fields.Any(f => f.Key == "RcvExchange");
        ContestField? first = p.Fields.FirstOrDefault(f => f.Key == "Exchange1");
        return hasRcv || first is null ? "" : first.Feeds;
    }

    public static string SectionFeeds(ContestProfile? p) =>
        p?.Fields.FirstOrDefault(f => f.Key == "Section")?.Feeds ?? "";

    internal static void TakeInDefinition(ContestProfile contest, CtdFile definition)
    {
        contest.Fields = new List<ContestField>(definition.Fields);
        contest.DupeType = definition.DupeType;
        contest.RequireFields = definition.RequireFields;
        contest.NumericFields = definition.NumericFields;
        contest.Raw = new Dictionary<string, string>(definition.Raw, StringComparer.OrdinalIgnoreCase);
    }

    public static CtdFile? LoadDefinition(ContestProfile? c, string ctdFolder)
    {
        if (c is null || c.SourceFile.Trim().Length == 0) return null;
        string? found = CtdFile.Resolve(ctdFolder, c.SourceFile, CtdFile.FilesIn(ctdFolder));
        if (found is null) return null;
        try
        {
            return CtdFile.Load(Path.Combine(ctdFolder, found));
        }
        catch (Exception e)
        {
            AppLogger.App.Exception("Contest " + c.Name + ": reading " + c.SourceFile, e);
            return null;
        }
    }

    internal static List<string> DifferenceDetail(ContestProfile contest, CtdFile definition)
    {
        var lines = new List<string>();
        var fromDefinition = new ContestProfile();
        TakeInDefinition(fromDefinition, definition);

        string carried = (contest.SourceRevision ?? "").Trim();
        string offered = (definition.Revision ?? "").Trim();
        if (!carried.Equals(offered, StringComparison.OrdinalIgnoreCase))
            lines.Add("revision: " + Show(carried) + " -> " + Show(offered));

        string boxesNow = string.Join(", ", contest.Fields.Select(f => f.Label));
        string boxesThen = string.Join(", ", fromDefinition.Fields.Select(f => f.Label));
        if (boxesNow != boxesThen)
            lines.Add("entry boxes: " + Show(boxesNow) + " -> " + Show(boxesThen));

        if (contest.DupeType != fromDefinition.DupeType)
            lines.Add($"duplicate rule: {contest.DupeType} -> {fromDefinition.DupeType}");
        if (contest.RequireFields != fromDefinition.RequireFields)
            lines.Add($"boxes required: {contest.RequireFields} -> {fromDefinition.RequireFields}");
        if (contest.NumericFields != fromDefinition.NumericFields)
            lines.Add($"boxes numeric: {contest.NumericFields} -> {fromDefinition.NumericFields}");

        // Blank values and documentation keys are dropped before comparing, so they never show as
        // added, removed or changed rules.
        Dictionary<string, string> mine = Meaningful(contest.Raw);
        Dictionary<string, string> fromFile = Meaningful(fromDefinition.Raw);
        List<string> added = fromFile.Keys.Where(k => !mine.ContainsKey(k))
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        List<string> removed = mine.Keys.Where(k => !fromFile.ContainsKey(k))
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        List<string> changed = fromFile.Keys.Where(k => mine.TryGetValue(k, out string? v) && v != fromFile[k])
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();

        if (added.Count > 0) lines.Add("rules added: " + Some(added, 12));
        if (removed.Count > 0) lines.Add("rules removed: " + Some(removed, 12));
        if (changed.Count > 0) lines.Add("rules changed: " + Some(changed, 12));
        return lines;
    }

    private static string Show(string s) => s.Length != 0 ? s : "(none)";

    /// <summary>
    /// With more than the cap, the first keys are listed and the rest counted, for example 15 keys
    /// give 12 names and ", and 3 more".
    /// </summary>
    private static string Some(List<string> keys, int cap = 12) =>
        keys.Count > cap
            ? string.Join(", ", keys.Take(cap)) + $", and {keys.Count - cap} more"
            : string.Join(", ", keys);

    private static Dictionary<string, string> Meaningful(Dictionary<string, string> raw) =>
        raw.Where(kv => kv.Value.Trim().Length > 0 && !CtdFile.IsDocumentation(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Replaces the logbook's rules with the definition file's and saves. False when there is no file to take.</summary>
    public bool UpdateFromDefinition()
    {
        if (Current is null) return false;
        CtdFile? definition = LoadDefinition(Current, _settings.CtdFolder);
        if (definition is null) return false;

        TakeInDefinition(Current, definition);
        Current.SourceRevision = definition.Revision;
        HaveRevision = definition.Revision;
        DefinitionDiffers = false;
        DefinitionNote = "";
        TookInDefinition = false;
        AppLogger.App.Info("Contest " + Current.Name + ": updated from " + Current.SourceFile
            + (definition.Revision.Length > 0 ? " revision " + definition.Revision : "") + " on request");
        SectionType = MultiplierType(Current);
        Sections = SectionList.FindFor(_settings.CtdFolder, Current.SourceFile, SectionType);
        Save();
        return true;
    }

    internal static string DifferenceNote(ContestProfile contest, CtdFile definition, string? haveRevision)
    {
        var fromDefinition = new ContestProfile();
        TakeInDefinition(fromDefinition, definition);
        // Fingerprints are compared on a profile built from the file alone, so both sides are read
        // the same way.
        bool readsDifferently = ContestFingerprint.Rules(fromDefinition) != ContestFingerprint.Rules(contest);
        string carried = (contest.SourceRevision ?? "").Trim();
        string have = (haveRevision ?? "").Trim();
        // A revision difference counts only when both sides name one; a blank on either side is
        // not a difference.
        bool otherRevision = carried.Length > 0 && have.Length > 0
            && !carried.Equals(have, StringComparison.OrdinalIgnoreCase);
        if (!readsDifferently && !otherRevision) return "";

        string file = ContestFingerprint.FileName(contest);
        string how = readsDifferently && otherRevision
            ? "is revision " + have + " and reads differently"
            : readsDifferently ? "reads differently" : "is revision " + have;
        string logbook = carried.Length > 0 ? ", this logbook carries " + carried : "";
        return $"{file} on this machine {how}{logbook} - the logbook is unchanged; File -> Contest updates it.";
    }

    public static string MultiplierType(ContestProfile c) =>
        c.Raw.TryGetValue("MultWindowType", out string? type) ? type.Trim() : "";

    public bool IsMultiplier(string? exchange)
    {
        string text = (exchange ?? "").Trim();
        if (text.Length == 0) return false;
        // With no section list every non-blank exchange counts; with one, only listed sections do.
        return Sections is null || Sections.Contains(text);
    }

    /// <summary>
    /// A contest runs when its rules are present, or when it still has entry boxes despite missing
    /// rules.
    /// </summary>
    public bool On => Current is not null && (!RulesMissing || Current.Fields.Count > 0);

    public bool CanScore => Current is not null && !RulesMissing;

    public static bool RulesAbsent(ContestProfile? c) =>
        c is not null && c.SourceFile.Trim().Length > 0 && c.Raw.Count == 0;

    public bool RulesMissing { get; private set; }

    public bool DefinitionDiffers { get; private set; }

    public bool TookInDefinition { get; private set; }

    public string RunningLabel
    {
        get
        {
            if (Current is null || RulesMissing) return "";
            // The revision is put in the label only when the file's revision is known and the
            // logbook reads the same as it.
            return HaveRevision.Length <= 0 || DefinitionDiffers
                ? ContestFingerprint.Label(Current, null)
                : ContestFingerprint.Label(Current, HaveRevision);
        }
    }

    public string Name => Current?.Name ?? "";

    public string Rendered => !On ? "" : ContestProfiles.Render(Current!.SendTemplate, Serial);

    /// <summary>
    /// The reserved serial wins over the provisional one, which wins over the contest's own
    /// counter; a contact in hand keeps the number it was given even after the log moves on.
    /// </summary>
    private string Serial => _reserved ?? _provisional ?? Current!.NextSerial;

    public bool SharedSerials => NextSharedSerial is not null && (SharesSerials?.Invoke() ?? false);

    /// <summary>
    /// Per-band numbering never claims from the shared counter, since one shared sequence cannot
    /// give a separate count per band.
    /// </summary>
    public bool ClaimsSerial => SharedSerials && HasSerial && !NumbersByBand;

    public bool HasReservation => _reserved is not null;

    /// <summary>Takes a serial from the shared logbook for the contact in hand, or counts locally when it cannot be asked.</summary>
    public void Reserve()
    {
        ContestProfile? contest = Current;
        // Only one serial is reserved per contact: a second call while one is held returns without
        // asking the shared counter again, so the shared count is not advanced twice.
        if (contest is null || !ClaimsSerial || _reserved is not null) return;

        // A shared counter that is not wired, answers null or answers zero or less falls through
        // to local counting below.
        if (FromShared(contest.SendTemplate) is long next)
        {
            SerialsAre(SerialSource.Shared, "");
            // Format takes the contest's own serial as the pattern, so for example a counter of 7
            // against a configured "001" would keep the same look.
            _reserved = ContestProfiles.Format(next, contest.NextSerial);
            return;
        }
        SerialsAre(SerialSource.Own, Name + ": the shared logbook could not be asked for a serial - counting on this machine, so numbers may clash with the other one.");
        // Counting locally starts from the last peeked number when there is one, so the local
        // guess follows what the shared log last offered.
        _reserved = _provisional ?? contest.NextSerial;
    }

    public void DropReservation()
    {
        string? held = _reserved;
        _reserved = null;
        // A wiped entry gives its held serial back to the shared count.
        if (held is not null) ReservationDropped?.Invoke(long.TryParse(held, out long n) ? n : null);
        ApplyPendingRules();
    }

    public void AdoptReservation(long n)
    {
        ContestProfile? contest = Current;
        if (contest is null || !ClaimsSerial || _reserved is null) return;
        _reserved = ContestProfiles.Format(n, contest.NextSerial);
    }

    public void ProvisionalFromLog()
    {
        ContestProfile? contest = Current;
        if (!SharedSerials || _reserved is not null || contest is null) return;
        if (!ContestProfiles.HasSerial(contest.SendTemplate)) return;

        long? peek = PeekSharedSerial?.Invoke(contest.SendTemplate);
        // A missing or non-positive peek leaves the provisional serial as it was rather than
        // clearing it.
        if (peek is not long next || next <= 0) return;
        string serial = ContestProfiles.Format(next, contest.NextSerial);
        // Returning on an unchanged value leaves state untouched; nothing fires here either way.
        if (_provisional == serial) return;
        _provisional = serial;
    }

    /// <summary>Whether the contest numbers its QSOs per band - always for <c>QsoNumbersByBand=1</c>, for multi-operator entries with 2.</summary>
    public bool NumbersByBand
    {
        get
        {
            ContestProfile? contest = Current;
            if (contest is null || !contest.Raw.TryGetValue("QsoNumbersByBand", out string? value)) return false;
            // Value 2 counts per band only where the operator category contains MULTI; any value
            // other than 1 or 2 means one sequence for the whole contest.
            return value.Trim() switch
            {
                "1" => true,
                "2" => (contest.CatOperator ?? "").Contains("MULTI", StringComparison.OrdinalIgnoreCase),
                _ => false,
            };
        }
    }

    public string RenderedFor(string band)
    {
        ContestProfile? contest = Current;
        // Without per-band numbering, a band or a wired callback, this falls back to the
        // single-sequence rendering.
        if (!On || contest is null || !NumbersByBand || band.Trim().Length == 0) return Rendered;
        IReadOnlyList<string>? sent = SentExchangesOnBand?.Invoke(contest.Name, band.Trim());
        if (sent is null) return Rendered;
        return ContestProfiles.Render(contest.SendTemplate, ContestProfiles.NextFromExchanges(contest.SendTemplate, sent));
    }

    public bool HasSerial => Current is not null && ContestProfiles.HasSerial(Current.SendTemplate);

    public SerialSource Serials => _serials.GetValueOrDefault();

    public string? TakeSerialNote()
    {
        // The note is handed out once and then cleared.
        string? note = _serialNote;
        _serialNote = null;
        return note;
    }

    private void SerialsAre(SerialSource src, string note)
    {
        // The note is set only when the source changes, so the warning about counting locally is
        // raised once per switch, not once per contact.
        if (_serials == src) return;
        _serials = src;
        if (note.Length > 0) _serialNote = note;
    }

    private long? FromShared(string template)
    {
        if (NextSharedSerial is null) return null;
        long? next = NextSharedSerial(template);
        if (next is null || next.GetValueOrDefault() <= 0) return null;
        return next;
    }

    /// <summary>
    /// Whether a callsign was already worked under the contest's duplicate rule, with the bands (or band and mode)
    /// it was worked on.
    /// </summary>
    public (Dupe Kind, IReadOnlyList<string> Worked) DupeFor(string? callsign, string? band, string? mode)
    {
        (Dupe, IReadOnlyList<string>) none = (Dupe.No, Array.Empty<string>());
        string call = (callsign ?? "").Trim().ToUpperInvariant();
        // Calls under three characters are treated as too short to check, so partial typing raises
        // no dupe.
        if (!On || WorkedBands is null || call.Length < 3) return none;
        // Duplicate rule 4 never reports a dupe.
        if (Current!.DupeType == 4) return none;

        IReadOnlyList<(string Band, string Mode)> worked = WorkedBands(call);
        if (worked.Count == 0) return none;

        band = (band ?? "").Trim();
        mode = (mode ?? "").Trim();
        // Rule 1 makes any earlier contact a dupe, rule 3 needs the same band and mode, and every
        // other rule compares the band alone.
        bool dupe = Current.DupeType switch
        {
            1 => true,
            3 => worked.Any(w => w.Band.Equals(band, StringComparison.OrdinalIgnoreCase)
                                 && w.Mode.Equals(mode, StringComparison.OrdinalIgnoreCase)),
            _ => worked.Any(w => w.Band.Equals(band, StringComparison.OrdinalIgnoreCase)),
        };
        // Under rule 3 the list shows band and mode together, for example "20m CW"; otherwise
        // blank bands are left out.
        List<string> where = Current.DupeType == 3
            ? worked.Select(w => (w.Band + " " + w.Mode).Trim()).Distinct().ToList()
            : worked.Select(w => w.Band).Where(b => b.Length > 0).Distinct().ToList();
        // Elsewhere means the call is in the log but this band, or band and mode, is still open.
        return (dupe ? Dupe.Yes : Dupe.Elsewhere, where);
    }

    public void Save()
    {
        SaveLog?.Invoke();
        Fire();
    }

    /// <summary>Moves the serial on (or back) by <paramref name="by"/>. False where it cannot be moved.</summary>
    public bool StepSerial(int by)
    {
        ContestProfile? contest = Current;
        if (contest is null || !ContestProfiles.HasSerial(contest.SendTemplate)) return false;
        // Per-band serials are read from the log for each band, so there is no single counter to
        // step.
        if (NumbersByBand) return false;
        if (SharedSerials)
        {
            // A shared counter only moves forward, so stepping back is refused with a note.
            if (by < 0)
            {
                _serialNote = Name + ": the serial is handed out by the shared logbook, so it cannot be put back by hand.";
                return false;
            }
            // Stepping forward on a shared log lets go of the held number without giving it back
            // and takes a fresh one from the shared counter.
            _reserved = null;
            ApplyPendingRules();
            Reserve();
            return true;
        }
        contest.NextSerial = ContestProfiles.Step(contest.NextSerial, by);
        Save();
        return true;
    }

    public void OnLogged()
    {
        if (!On) return;
        // On a shared log the counter already advanced when the number was reserved, so nothing is
        // stepped here; the reservation is released and the next number is peeked.
        if (SharedSerials)
        {
            _reserved = null;
            ReservationDropped?.Invoke(null);
            // Pending rules are applied after the logged contact lets go of its serial, so that
            // contact was logged under the rules it was entered with.
            ApplyPendingRules();
            ProvisionalFromLog();
            return;
        }
        // Rules are taken before stepping so the step saves the counter of the contest now in
        // force.
        ApplyPendingRules();
        StepSerial(1);
    }

    /// <summary>The next serial read from the log, with the contest's QSO count and the names in the log. Null where there is none to read.</summary>
    public (string Next, int Qsos, int Names)? SerialFromLog()
    {
        ContestProfile? contest = Current;
        if (!On || contest is null || !ContestProfiles.HasSerial(contest.SendTemplate)) return null;
        IReadOnlyList<string>? sent = SentExchanges?.Invoke(contest.Name);
        if (sent is null) return null;
        return (ContestProfiles.NextFromExchanges(contest.SendTemplate, sent),
            CountInLog?.Invoke(contest.Name) ?? 0,
            NamesInLog?.Invoke().Count ?? 0);
    }

    public string? SerialLineNow()
    {
        if (SerialFromLog() is not (string, int, int) fromLog) return null;
        int qsos = fromLog.Qsos;
        string serial = Serial;
        if (qsos != 0)
            return $"{Name}: {qsos} QSO(s) in this logbook - the next serial will be {serial}.";
        return Name + ": no QSOs in this logbook yet - the first serial will be " + serial + ".";
    }

    public string? SyncSerialFromLog()
    {
        if (SerialFromLog() is not (string, int, int) fromLog) return null;
        string next = fromLog.Next;
        int qsos = fromLog.Qsos;

        // On a shared log the number read from the log becomes only a provisional guess; the
        // shared counter itself is left alone.
        if (SharedSerials)
        {
            _reserved = null;
            _provisional = next;
            if (qsos != 0)
                return $"{Name}: {qsos} QSO(s) in this logbook - the next serial will be {next}.";
            return Name + ": no QSOs in this logbook yet - the first serial will be " + next + ".";
        }

        // On a local counter, a number that matches the stored one returns null and saves nothing.
        if (next == Current!.NextSerial.Trim()) return null;
        AdoptSerial(next);
        if (qsos != 0)
            return $"{Name}: {qsos} QSO(s) in this logbook — next serial is {next}.";
        return Name + ": no QSOs in this logbook yet — serial starts at " + next + ".";
    }

    public void AdoptSerial(string next)
    {
        ContestProfile? contest = Current;
        if (contest is null) return;
        contest.NextSerial = next;
        Save();
    }

    public void Fire() => Changed?.Invoke();

    public enum Dupe
    {
        No = 0,
        Elsewhere = 1,
        Yes = 2,
    }

    public enum SerialSource
    {
        Own = 0,
        Shared = 1,
    }
}
