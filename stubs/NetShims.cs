// Stand-in: .NET 5+ members of the socket classes that net48 and Mono lack
// (cancellable receive and accept), so the network part's calls stay as written.
namespace System.Net.Sockets
{
    public static class SocketShims
    {
        /// <summary>Ends the wait with OperationCanceledException once <paramref name="ct"/> fires.</summary>
        private static async Threading.Tasks.Task<T> Cancellable<T>(Threading.Tasks.Task<T> work, Threading.CancellationToken ct)
        {
            var cancelled = new Threading.Tasks.TaskCompletionSource<bool>();
            using (ct.Register(() => cancelled.TrySetResult(true)))
                if (await Threading.Tasks.Task.WhenAny(work, cancelled.Task).ConfigureAwait(false) != work)
                    throw new OperationCanceledException(ct);
            return await work.ConfigureAwait(false);
        }

        extension(UdpClient client)
        {
            public Threading.Tasks.Task<UdpReceiveResult> ReceiveAsync(Threading.CancellationToken ct)
                => Cancellable(client.ReceiveAsync(), ct);
        }

        extension(TcpListener listener)
        {
            public Threading.Tasks.Task<TcpClient> AcceptTcpClientAsync(Threading.CancellationToken ct)
                => Cancellable(listener.AcceptTcpClientAsync(), ct);
        }
    }
}
