using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AnalyzerGateway.SkylaVB1.Clients;
using AnalyzerGateway.SkylaVB1.Configuration;
using Xunit;

namespace AnalyzerGateway.SkylaVB1.Tests
{
    public class EndToEndTests
    {
        /// <summary>
        /// The checksum is the byte sum from the frame number through ETX, modulo 256, as two
        /// uppercase hex digits. For example, a sum of 300 gives 44, written "2C".
        /// </summary>
        private static int Checksum(string body)
        {
            int sum = 0;
            foreach (var b in Encoding.ASCII.GetBytes(body)) sum += b;
            return sum % 256;
        }

        private static void SendAndExpectAck(NetworkStream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
            // The gateway must answer every step with 0x06 before the next byte is sent.
            Assert.Equal(0x06, stream.ReadByte());
        }

        private static void SendSession(NetworkStream stream, string specimenId)
        {
            // A session opens with 0x05, sends one frame per record, and closes with 0x04.
            SendAndExpectAck(stream, new byte[] { 0x05 });
            var records = new[]
            {
                "H|\\^&|||Skyla VB1^1.0|||||||P|LIS2-A2|20261209101112",
                "P|1|uuid-1|||Rex", $"O|1|{specimenId}||^^^Renal Panel|R",
                "R|1|^^^ALB|3.2|g/dL||N||F||||20261209101112", "R|2|^^^CREA|---|mg/dL||N||F||||20261209101112",
                "L|1|N"
            };
            for (int i = 0; i < records.Length; i++)
            {
                // Frame numbers start at 1 and wrap after 7 to 0, so the sixth record here is
                // frame 6.
                var body = $"{(i + 1) % 8}{records[i]}\r\x03";
                SendAndExpectAck(stream, Encoding.ASCII.GetBytes($"\x02{body}{Checksum(body):X2}\r\n"));
            }
            SendAndExpectAck(stream, new byte[] { 0x04 });
        }

        [Fact]
        public void AstmResultsOnTheAnalyzerPort_ReachTheAdapterAsHl7AndAreShown()
        {
            int analyzerPort = TestSupport.FreePort();
            // The adapter holds its first ACK until the analyzer has sent a second session
            var secondSessionSent = new ManualResetEventSlim();
            // The event stays set once the second session is sent, so later messages are
            // acknowledged at once. A null reply means no ACK is written.
            using (var adapter = new MllpListener(hl7 => secondSessionSent.Wait(10000) ? "MSH|^~\\&|LIS|||||||ACK|1|P|2.5\rMSA|AA|" + hl7.Split('|')[9] + "\r" : null))
            {
                var configPath = TestSupport.WriteConfig(adapter.Port, analyzerPort);
                var form = TestSupport.StartMainForm();
                try
                {
                    using (var analyzer = new TcpClient("127.0.0.1", analyzerPort))
                    {
                        var stream = analyzer.GetStream();
                        stream.ReadTimeout = 10000;
                        stream.WriteByte(0x15); // a stray byte outside any frame
                        SendSession(stream, "1001");
                        // The first HL7 message must reach the adapter before the second session
                        // starts, so results are forwarded per session, not per connection.
                        Assert.True(adapter.Received.TryTake(out var first, 15000));
                        SendSession(stream, "1002");
                        secondSessionSent.Set();
                        // The gateway's OBR carries the specimen id in the third field only. The
                        // direct builder call in CoreTests fills both fields.
                        Assert.Contains("\rOBR|1||1001|", first);
                    }

                    Assert.True(adapter.Received.TryTake(out var hl7, 15000));
                    // The late ACK of the first message must not cause either message to be sent
                    // again.
                    Assert.False(adapter.Received.TryTake(out _, 2000), "a message was sent twice");
                    Assert.StartsWith("MSH|^~\\&|SKYLA01|", hl7);
                    Assert.Contains("\rPID|1||uuid-1\r", hl7);
                    Assert.Contains("\rOBR|1||1002|ALB^CREA|||20261209101112\r", hl7);
                    Assert.Contains("\rOBX|1|NM|ALB||3.2||||||F\rOBX|2|ST|CREA||---||||||X\r", hl7);

                    // The parsed-results box is a private field, read by reflection.
                    var parsed = (TextBox)typeof(MainForm).GetField("txtParsedResults", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    string shown = null;
                    // The box is updated asynchronously, so it is polled through Invoke. The last
                    // text seen is reported if the wait fails.
                    Assert.True(SpinWait.SpinUntil(() => (shown = (string)form.Invoke(new Func<string>(() => parsed.Text))).Contains("=== Results sent successfully ==="), 10000), shown);
                    Assert.Contains("Specimen ID: 1002", shown);
                    Assert.Contains("ALB: 3.2", shown);
                    Assert.Contains("CREA: ---", shown);
                }
                finally
                {
                    TestSupport.CloseMainForm(form);
                    File.Delete(configPath);
                }
            }
        }

        [Fact]
        public async Task SendHl7_GivesUpWhenTheAdapterAcceptsButNeverAcks()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0); // connections wait in its backlog, never answered
            listener.Start();
            try
            {
                // A TimeoutMs of 1000 keeps the client's own give-up well inside WithTimeout's 10
                // seconds.
                var client = new ServerApiClient(new SkylaVb1Configuration { AdapterHost = "127.0.0.1", AdapterPort = ((IPEndPoint)listener.LocalEndpoint).Port, TimeoutMs = 1000 });

                var response = await TestSupport.WithTimeout(client.SendHl7MessageAsync(Encoding.UTF8.GetBytes("MSH|^~\\&|SKYLA01||||20261209101112||ORU^R01|1|P|2.5\r")));

                Assert.False(response.IsSuccess);
                // The exact message text is part of the contract checked here.
                Assert.Equal("Timeout waiting ACK", response.Message);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
