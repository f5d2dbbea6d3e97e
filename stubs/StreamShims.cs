// Stand-in: the Memory-based stream reads and writes, HttpContent.ReadAsStreamAsync(token) and
// Stream.DisposeAsync of .NET 5+, which net48 lacks, as C# 14 extension members, so the Hamlib
// updater's download stays as written.
using System.Net.Http;

namespace System.IO
{
    public static class StreamShims
    {
        extension(Stream stream)
        {
            public Task<int> ReadAsync(byte[] buffer, Threading.CancellationToken token) =>
                stream.ReadAsync(buffer, 0, buffer.Length, token);

            public Task WriteAsync(ReadOnlyMemory<byte> data, Threading.CancellationToken token) =>
                stream.WriteAsync(data.ToArray(), 0, data.Length, token);

            public Task DisposeAsync()
            {
                stream.Dispose();
                return Task.CompletedTask;
            }
        }

        extension(Net.Http.HttpContent content)
        {
            public Task<Stream> ReadAsStreamAsync(Threading.CancellationToken token) => content.ReadAsStreamAsync().Until(token);
        }
    }
}
