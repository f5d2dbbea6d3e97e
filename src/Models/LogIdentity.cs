using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace ShackAssistant.Models;

// One change in the log: a row by its uid, with the record it carries.
public sealed record LogChange(string Uid, QsoRecord Rec)
{
    public string Origin { get; init; } = "";    // who made this change
    public long   Seq    { get; init; }           // which number on that machine
}

// The memory of a delete.
public sealed record Tomb(string Uid, string Origin, long Seq);

public static class LogIdentity
{
    public static string ThisMachine => Environment.MachineName;

    public static string NewUid() => Guid.NewGuid().ToString("N");

    // What we keep about a row that is no longer in the book.
    public static string Mark(QsoRecord rec) =>
        rec.Origin + "\x01" + rec.OriginSeq.ToString(CultureInfo.InvariantCulture) + "\x01" + Print(rec);

    // Whether two marks carry the same origin and seq, ignoring the fingerprint.
    public static bool SameWriter(string a, string b)
    {
        // The print is hex and never holds \x01, so the last separator sits just before it and the
        // prefix is origin plus seq.
        int i = a.LastIndexOf('\x01');
        int j = b.LastIndexOf('\x01');
        // A mark without a separator never matches, not even itself.
        return i >= 0 && j >= 0 && string.Equals(a[..i], b[..j], StringComparison.Ordinal);
    }

    public static string Print(QsoRecord rec)
    {
        // The fingerprint covers every serialized field, so it changes whenever any of them does.
        string s = JsonConvert.SerializeObject(rec);
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s)));
    }

    // Give every row that does not have one an identity. Anything already written still wins.
    public static int Stamp(IEnumerable<QsoRecord> records) => Stamp(records, 0);

    // New seqs also stay above those of this machine's tombs in the book.
    public static int Stamp(LogBook book) => Stamp(book.Records, HighestGone(book.Gone, ThisMachine));

    static int Stamp(IEnumerable<QsoRecord> records, long floor)
    {
        string machine = ThisMachine;
        // The rows are read into a list once, so the walk for the highest seq and the stamping
        // loop see the same rows.
        IList<QsoRecord> list = records as IList<QsoRecord> ?? records.ToList();

        // New seqs start above both this machine's highest row and the floor: with rows up to 7
        // and a floor of 9, the first new seq is 10.
        long next = Math.Max(Highest(list, machine), floor) + 1;
        int n = 0;
        foreach (QsoRecord rec in list)
        {
            bool changed = false;
            if (rec.Uid.Length == 0)
            {
                rec.Uid = NewUid();
                changed = true;
            }
            // A seq of zero or below counts as never stamped, even when an origin is set.
            if (rec.Origin.Length == 0 || rec.OriginSeq <= 0)
            {
                rec.Origin    = machine;
                rec.OriginSeq = next++;
                changed = true;
            }
            if (changed) n++;
        }
        return n;
    }

    // A shared book only - one that has a logbook id.
    public static int StampShared(LogBook book) => book.LogbookId.Length != 0 ? Stamp(book) : 0;

    public static void Touch(IEnumerable<QsoRecord> records, QsoRecord rec)
    {
        string machine = ThisMachine;
        // Only rows are counted here; tombs do not raise the seq.
        long next = Highest(records, machine) + 1;
        if (rec.Uid.Length == 0) rec.Uid = NewUid();
        rec.Origin    = machine;
        rec.OriginSeq = next;
    }

    public static void TouchAll(IEnumerable<QsoRecord> records, IEnumerable<QsoRecord> changed)
    {
        string machine = ThisMachine;
        // Every changed row gets the next seq in turn, even if already stamped: with 5 as the
        // highest, three rows get 6, 7 and 8.
        long next = Highest(records, machine) + 1;
        foreach (QsoRecord rec in changed)
        {
            if (rec.Uid.Length == 0) rec.Uid = NewUid();
            rec.Origin    = machine;
            rec.OriginSeq = next++;
        }
    }

    // The next seq this machine should use, above both its rows and its tombs.
    public static long Next(LogBook book) =>
        Math.Max(Highest(book.Records, ThisMachine), HighestGone(book.Gone, ThisMachine)) + 1;

    static long Highest(IEnumerable<QsoRecord> records, string machine)
    {
        // Machine names match without regard to case; with no matching row this returns 0, so
        // numbering starts at 1.
        long max = 0;
        foreach (QsoRecord rec in records)
            if (rec.OriginSeq > max && string.Equals(rec.Origin, machine, StringComparison.OrdinalIgnoreCase))
                max = rec.OriginSeq;
        return max;
    }

    // The highest seq a delete on this machine has reached.
    static long HighestGone(IEnumerable<Tomb> gone, string machine)
    {
        long max = 0;
        foreach (Tomb t in gone)
            if (t.Seq > max && string.Equals(t.Origin, machine, StringComparison.OrdinalIgnoreCase))
                max = t.Seq;
        return max;
    }
}
