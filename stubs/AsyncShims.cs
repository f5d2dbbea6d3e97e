// Stand-in: members of .NET 5+ that net48 lacks: the CancellationToken overloads (HttpContent.ReadAsStringAsync,
// HttpClient.GetStringAsync/GetByteArrayAsync, StreamReader.ReadToEndAsync), as C# 14 extension
// members, so the project's calls stay as written; and TextBox.PlaceholderText.
namespace System.Net.Http
{
    public static class AsyncShims
    {
        extension(HttpContent content)
        {
            public Task<string> ReadAsStringAsync(CancellationToken token) => content.ReadAsStringAsync().Until(token);
        }

        extension(HttpClient http)
        {
            public async Task<string> GetStringAsync(string url, CancellationToken token)
            {
                using var resp = await http.GetAsync(url, token).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }

            public Task<byte[]> GetByteArrayAsync(Uri url, CancellationToken token) => http.GetByteArrayAsync(url.ToString(), token);

            public async Task<byte[]> GetByteArrayAsync(string url, CancellationToken token)
            {
                using var resp = await http.GetAsync(url, token).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        extension(IO.StreamReader reader)
        {
            public Task<string> ReadToEndAsync(CancellationToken token) => reader.ReadToEndAsync().Until(token);
        }

        /// <summary>The task's result, or OperationCanceledException once the token is cancelled first.</summary>
        internal static async Task<T> Until<T>(this Task<T> task, CancellationToken token)
        {
            if (!token.CanBeCanceled) return await task.ConfigureAwait(false);
            var cancelled = new TaskCompletionSource<bool>();
            using (token.Register(() => cancelled.TrySetResult(true)))
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task)
                    throw new OperationCanceledException(token);
            return await task.ConfigureAwait(false);
        }
    }
}

namespace System.Windows.Forms
{
    public static class PlaceholderShims
    {
        private static readonly Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(TextBox box)
        {
            /// <summary>.NET Core's grey hint text; Mono's TextBox has none, so the text is only kept.</summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var t) ? t : "";
                set { Placeholders.Remove(box); Placeholders.Add(box, value ?? ""); }
            }
        }
    }
}
