// Stand-in for the platforms' ingest servers: the example host opens a TCP connection to the
// ingest address, writes the stream key as the first line and holds the connection while it
// streams. A key is live while such a connection is open.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace ServiceStandIn;

public static class Push
{
    static readonly ConcurrentDictionary<string, int> live = new();

    /// <summary>
    /// The port that the ingest addresses handed out point at.
    /// </summary>
    public static int Port { get; private set; }

    public static bool IsLive(string key) => key != null && live.TryGetValue(key, out var n) && n > 0;

    public static void Start(int port)
    {
        Port = port;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Hold(client));
            }
        });
    }

    static async Task Hold(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream);
            var key = (await reader.ReadLineAsync())?.Trim();
            if (string.IsNullOrEmpty(key)) return;
            live.AddOrUpdate(key, 1, (_, n) => n + 1);
            try
            {
                var buffer = new byte[256];
                while (await stream.ReadAsync(buffer) > 0) { }
            }
            catch (IOException) { }
            finally { live.AddOrUpdate(key, 0, (_, n) => n - 1); }
        }
    }
}
