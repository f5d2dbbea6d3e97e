// Stand-in: .NET 5+ members that the LAN radio code calls and net48/Mono lack,
// written as the framework names them (C# 14 extension members), so the calls stay as written.
namespace System
{
    public static class LanFrameworkShims
    {
        extension(Convert)
        {
            public static string ToHexString(ReadOnlySpan<byte> bytes) => Convert.ToHexString(bytes.ToArray());
        }

        extension(Enum)
        {
            public static TEnum[] GetValues<TEnum>() where TEnum : struct, Enum => (TEnum[])Enum.GetValues(typeof(TEnum));
        }

        extension(Threading.Volatile)
        {
            public static bool Read(in bool location) => Threading.Volatile.Read(ref Runtime.CompilerServices.Unsafe.AsRef(in location));
        }

        extension<T>(Threading.Tasks.Task<T> task)
        {
            /// <summary>The task's result, or <see cref="OperationCanceledException"/> once the token is cancelled first.</summary>
            public async Threading.Tasks.Task<T> WaitAsync(Threading.CancellationToken token)
            {
                var cancelled = new Threading.Tasks.TaskCompletionSource<T>();
                using (token.Register(() => cancelled.TrySetCanceled(token)))
                    return await await Threading.Tasks.Task.WhenAny(task, cancelled.Task).ConfigureAwait(false);
            }
        }
    }
}
