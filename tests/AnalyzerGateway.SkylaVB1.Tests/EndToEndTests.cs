using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AnalyzerGateway.SkylaVB1.Tests
{
    public class EndToEndTests
    {
        private static int Checksum(string body)
        {
            int sum = 0;
            foreach (var b in Encoding.ASCII.GetBytes(body)) sum += b;
            return sum % 256;
        }

        private static void SendAndExpectAck(NetworkStream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
            Assert.Equal(0x06, stream.ReadByte());
        }

        [Fact]
        public void AstmResultsOnTheAnalyzerPort_ReachTheAdapterAsHl7AndAreShown()
        {
            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "skylavb1_config.json");
            int analyzerPort = TestSupport.FreePort();
            using (var adapter = new MllpListener(hl7 => "MSH|^~\\&|LIS|||||||ACK|1|P|2.5\rMSA|AA|" + hl7.Split('|')[9] + "\r"))
            {
                File.WriteAllText(configPath, "{\"EquipmentId\":\"SKYLA01\",\"AdapterHost\":\"127.0.0.1\",\"AdapterPort\":" + adapter.Port +
                    ",\"AnalyzerPort\":" + analyzerPort + ",\"ServerBaseUrl\":\"http://127.0.0.1:" + TestSupport.FreePort() +
                    "\",\"DatabasePath\":" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(Path.Combine(TestSupport.TempDir(), "skylavb1.db")) +
                    ",\"PollingIntervalSeconds\":300,\"LogRetentionDays\":90,\"NotificationsEnabled\":false,\"NotificationsPollingIntervalSeconds\":60}");
                var form = UiThread.Run(() =>
                {
                    var mainForm = new MainForm();
                    mainForm.Show();
                    return mainForm;
                });
                try
                {
                    using (var analyzer = new TcpClient("127.0.0.1", analyzerPort))
                    {
                        var stream = analyzer.GetStream();
                        stream.ReadTimeout = 10000;
                        SendAndExpectAck(stream, new byte[] { 0x05 });
                        var records = new[]
                        {
                            "H|\\^&|||Skyla VB1^1.0|||||||P|LIS2-A2|20261209101112",
                            "P|1|uuid-1|||Rex", "O|1|1001||^^^Renal Panel|R",
                            "R|1|^^^ALB|3.2|g/dL||N||F||||20261209101112", "R|2|^^^CREA|---|mg/dL||N||F||||20261209101112",
                            "L|1|N"
                        };
                        for (int i = 0; i < records.Length; i++)
                        {
                            var body = $"{(i + 1) % 8}{records[i]}\r\x03";
                            SendAndExpectAck(stream, Encoding.ASCII.GetBytes($"\x02{body}{Checksum(body):X2}\r\n"));
                        }
                        SendAndExpectAck(stream, new byte[] { 0x04 });
                    }

                    Assert.True(adapter.Received.TryTake(out var hl7, 15000));
                    Assert.StartsWith("MSH|^~\\&|SKYLA01|", hl7);
                    Assert.Contains("\rPID|1||uuid-1\r", hl7);
                    Assert.Contains("\rOBR|1||1001|ALB^CREA|||20261209101112\r", hl7);
                    Assert.Contains("\rOBX|1|NM|ALB||3.2||||||F\rOBX|2|ST|CREA||---||||||X\r", hl7);

                    var parsed = (TextBox)typeof(MainForm).GetField("txtParsedResults", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    string shown = null;
                    Assert.True(SpinWait.SpinUntil(() => (shown = (string)form.Invoke(new Func<string>(() => parsed.Text))).Contains("=== Results sent successfully ==="), 10000), shown);
                    Assert.Contains("Specimen ID: 1001", shown);
                    Assert.Contains("ALB: 3.2", shown);
                    Assert.Contains("CREA: ---", shown);
                }
                finally
                {
                    form.Invoke(new Action(() =>
                    {
                        typeof(MainForm).GetField("_isClosing", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, true);
                        form.Close();
                    }));
                    File.Delete(configPath);
                }
            }
        }
    }
}
