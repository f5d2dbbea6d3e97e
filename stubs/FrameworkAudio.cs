// Stand-in: further members of .NET 5+ that net48 and Mono lack, used by the audio and digital-mode code,
// written as the framework names them (C# 14 extension members), so the project's calls stay as written.
using System.Globalization;

namespace System
{
    public static class FrameworkAudioShims
    {
        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(ArgumentOutOfRangeException)
        {
            public static void ThrowIfNegativeOrZero(int value, [Runtime.CompilerServices.CallerArgumentExpression(nameof(value))] string? paramName = null)
            {
                if (value <= 0) throw new ArgumentOutOfRangeException(paramName, value, "The value must be positive.");
            }
        }

        extension(string)
        {
            public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
        }

        extension(string s)
        {
            /// <summary>The text's characters, a surrogate pair kept whole.</summary>
            public Collections.Generic.IEnumerable<string> EnumerateRunes()
            {
                // Yields each rune as a string and a lone surrogate as itself, whereas .NET yields
                // Rune values and turns a lone surrogate into U+FFFD.
                for (int i = 0; i < s.Length; i++)
                    yield return char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]) ? s.Substring(i++, 2) : s[i].ToString();
            }
        }

        extension<T>(Span<T> span) where T : IComparable<T>
        {
            public void Sort()
            {
                var copy = span.ToArray();
                Array.Sort(copy);
                copy.CopyTo(span);
            }
        }
    }
}

namespace System.Linq
{
    public static class LinqShims
    {
        extension<TFirst>(Collections.Generic.IEnumerable<TFirst> first)
        {
            public Collections.Generic.IEnumerable<(TFirst First, TSecond Second)> Zip<TSecond>(Collections.Generic.IEnumerable<TSecond> second) =>
                first.Zip(second, (a, b) => (a, b));

            // On an empty sequence this returns default, whereas .NET's MaxBy throws for a
            // non-nullable value-type element.
            public TFirst? MaxBy<TKey>(Func<TFirst, TKey> key)
            {
                var comparer = Collections.Generic.Comparer<TKey>.Default;
                bool any = false;
                TFirst best = default!;
                TKey bestKey = default!;
                foreach (var item in first)
                {
                    var k = key(item);
                    if (!any || comparer.Compare(k, bestKey) > 0) { best = item; bestKey = k; any = true; }
                }
                return best;
            }
        }
    }
}

namespace System.Collections.Generic
{
    /// <summary>.NET 5's read-only set view.</summary>
    public interface IReadOnlySet<T> : IReadOnlyCollection<T>
    {
        bool Contains(T item);
    }
}

namespace System.Numerics
{
    public static class BitOperations
    {
        public static int PopCount(uint value)
        {
            int n = 0;
            for (; value != 0; value &= value - 1) n++;
            return n;
        }
    }
}
