using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnalyzerGateway.SkylaVB1.Tests
{
    internal static class TestSupport
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "skylavb1-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static async Task<T> WithTimeout<T>(Task<T> task, int ms = 10000)
        {
            Assert.True(await Task.WhenAny(task, Task.Delay(ms)) == task, "timed out");
            return await task;
        }
    }

    /// <summary>MLLP listener on 127.0.0.1: records each HL7 message and answers with the ACK that <c>reply</c> builds.</summary>
    internal sealed class MllpListener : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();
        public int Port { get; }

        public MllpListener(Func<string, string> reply)
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await _listener.AcceptTcpClientAsync(); }
                    catch { return; }
                    using (client)
                    {
                        var stream = client.GetStream();
                        var message = new MemoryStream();
                        int b;
                        while ((b = stream.ReadByte()) >= 0 && b != 0x1C)
                            if (b != 0x0B) message.WriteByte((byte)b);
                        if (message.Length == 0) continue; // a bare connect (AdapterMonitor's probe)
                        stream.ReadByte();
                        var text = Encoding.UTF8.GetString(message.ToArray());
                        Received.Add(text);
                        var ack = reply(text);
                        if (ack == null) continue;
                        var bytes = Encoding.UTF8.GetBytes("\x0b" + ack + "\x1c\r");
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            });
        }

        public void Dispose() => _listener.Stop();
    }
}
