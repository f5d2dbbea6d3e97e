using ShackAssistant.Helpers.Awards;
using ShackAssistant.Models;

namespace ShackAssistant.Helpers
{
    // A decoded message is matched against the user's WANTED list and the
    // award needs (new DXCC/band/mode, CQ and ITU zone, continent, grid,
    // prefix, first callsign) into a set of hit ids. The user's enabled
    // DecodeAlertRules decide which of those hits fire.

    /// <summary>
    /// Pure classifier over a message, its lookup context and the worked
    /// index. No UI, no logging, no I/O.
    /// </summary>
    public static class DecodeAlertEngine
    {
        /// <summary>
        /// Every hit except TOME needs a call. Without one, or when the lookup finds nothing, the
        /// verdict carries an empty country and continent and zone 0.
        /// </summary>
        public static DecodeVerdict Evaluate(
            DecodeInfo info, string band, string group,
            DecodeAlertIndex idx, AwardContext ctx,
            DecodeAlertSettings set, string myContinent)
        {
            var hits = new HashSet<string>();
            string country = "", continent = "";
            var cqz = 0;

            // Index keys are "kind:value", with "|band" for band and "@group" for mode, e.g.
            // "dxcc:291|20m". An empty value, band or group never counts as new.
            bool IsNew(string kind, string v)
                => v.Length > 0 && !idx.Worked(kind + ":" + v);
            bool IsNewOnBand(string kind, string v)
                => v.Length > 0 && band.Length > 0 && !idx.Worked($"{kind}:{v}|{band}");
            bool IsNewOnMode(string kind, string v)
                => v.Length > 0 && group.Length > 0 && !idx.Worked($"{kind}:{v}@{group}");

            if (info.ToMe) hits.Add("TOME");

            var call = info.Call;
            if (call != null)
            {
                // The base call lets a portable station match its home call.
                var baseCall = QsoRecord.BaseOf(call);
                var r = ctx.Lookup(call);
                country = r?.Country ?? "";
                continent = (r?.Continent ?? "").ToUpperInvariant();
                cqz = r?.CqZone ?? 0;
                var entity = r?.EntityCode ?? "";
                // Numeric entity codes are normalised so "050" and "50" build the same key.
                // Non-numeric codes stay as they are.
                if (int.TryParse(entity, out var ei)) entity = ei.ToString();

                // WANTED — by call, prefix, entity, grid or CQ zone.
                var w = set.Wanted;
                var prefix = WpxPrefix.Of(call);
                // Calls match on base call, but prefixes match the start of the full call. A
                // wanted grid matches on leading characters, so "JN" covers "JN58".
                var wanted = w.Calls.Any(c => QsoRecord.BaseOf(c.Trim().ToUpperInvariant()) == baseCall)
                    || w.Prefixes.Any(p => p.Trim().Length > 0
                        && call.StartsWith(p.Trim().ToUpperInvariant(), StringComparison.Ordinal))
                    || (entity.Length > 0 && w.Entities.Any(e =>
                        e.Trim() == entity
                        || (country.Length > 0
                            && e.Trim().Equals(country, StringComparison.OrdinalIgnoreCase))))
                    || (info.Grid.Length == 4 && w.Grids.Any(g =>
                        g.Trim().ToUpperInvariant() is { Length: > 0 } gg
                        && info.Grid.StartsWith(gg, StringComparison.Ordinal)))
                    || (cqz > 0 && w.CqZones.Any(z => z.Trim() == cqz.ToString()));
                if (wanted) hits.Add("WANTED");

                // DXCC: a new entity, otherwise new on this band / mode, or
                // worked on this band but not yet confirmed.
                if (IsNew("dxcc", entity))
                {
                    hits.Add("NEWDXCC");
                }
                else
                {
                    if (IsNewOnBand("dxcc", entity)) hits.Add("NEWDXCCBAND");
                    if (IsNewOnMode("dxcc", entity)) hits.Add("NEWDXCCMODE");
                    // This needs both a worked entry and a missing confirmation under the same
                    // band key.
                    if (entity.Length > 0 && band.Length > 0
                        && idx.Worked("dxcc:" + entity + "|" + band)
                        && !idx.Confirmed("dxcc:" + entity + "|" + band))
                        hits.Add("DXCCUNCFM");
                }

                if (cqz > 0)
                {
                    // A zone never worked at all reports only NEWCQZ, not the band hit as well.
                    if (IsNew("cqz", cqz.ToString())) hits.Add("NEWCQZ");
                    else if (IsNewOnBand("cqz", cqz.ToString())) hits.Add("NEWCQZBAND");
                }

                var ituz = r?.ItuZone ?? 0;
                if (ituz > 0 && IsNew("ituz", ituz.ToString())) hits.Add("NEWITUZ");

                // New continent on this band.
                if (continent.Length > 0 && IsNewOnBand("cont", continent))
                    hits.Add("NEWCONTBAND");

                // Grid square on this band, and field.
                if (info.Grid.Length == 4)
                {
                    if (IsNewOnBand("grid", info.Grid))
                        hits.Add("NEWGRIDBAND");
                    // The field is the first two characters of the four-character grid, e.g.
                    // "JN58" gives "JN". It is not tracked per band.
                    if (IsNew("field", info.Grid[..2])) hits.Add("NEWFIELD");
                }

                // WPX prefix.
                if (prefix.Length > 0)
                {
                    if (IsNew("pfx", prefix)) hits.Add("NEWPFX");
                    else if (IsNewOnBand("pfx", prefix)) hits.Add("NEWPFXBAND");
                }

                // First callsign — by the whole base call.
                if (IsNew("call", baseCall))
                {
                    hits.Add("NEWCALL");
                }
                else
                {
                    // NEWCALLMODE is reported only when the call is not also new on this band.
                    if (IsNewOnBand("call", baseCall)) hits.Add("NEWCALLBAND");
                    else if (IsNewOnMode("call", baseCall)) hits.Add("NEWCALLMODE");

                    // Worked before on this band and mode.
                    if (band.Length > 0 && group.Length > 0 && idx.Worked($"call:{baseCall}|{band}@{group}"))
                        hits.Add("WORKEDB4");
                }

                // CQ aimed at another continent.
                if (info.Kind == DecodeKind.Cq)
                {
                    var aim = DecodeMessage.AimedAt(info.Modifier);
                    // This fires only when the CQ names a target and our own continent is known.
                    if (aim != null && myContinent.Length > 0 && aim != myContinent)
                        hits.Add("NOTFORME");
                }
            }

            // CqOnly rules fire only on CQ messages, except TOME, which fires on any message.
            // Fired rules keep the order of set.Rules.
            var fired = set.Rules
                .Where(r => r.Enabled && hits.Contains(r.Id) && (!r.CqOnly || info.Kind == DecodeKind.Cq || r.Id == "TOME"))
                .ToList();
            return new DecodeVerdict(info, fired, country, continent, cqz);
        }
    }
}
