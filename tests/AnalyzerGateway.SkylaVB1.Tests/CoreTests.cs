using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Data;
using EasyAnalyzerGateway.Core.Logging;
using EasyAnalyzerGateway.Core.Models;
using Xunit;

namespace AnalyzerGateway.SkylaVB1.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// The order of Results and then UnreportableCodes fixes the OBR code list and the OBX
        /// order asserted below.
        /// </summary>
        private static AnalysisResult SampleResult() => new AnalysisResult
        {
            SpecimenId = "1001",
            Uuid = "uuid-1",
            AnalysisDateTime = new DateTime(2026, 12, 9, 10, 11, 12),
            Results = new Dictionary<string, string> { ["ALB"] = "3.2", ["FLAG"] = "HIGH" },
            UnreportableCodes = new List<string> { "CREA" }
        };

        [Fact]
        public void Hl7MessageBuilder_BuildsOruSegments()
        {
            var text = Encoding.UTF8.GetString(Hl7MessageBuilder.BuildHl7Message(SampleResult(), "1001", "SKYLA01", "uuid-1", 1001, "CTRL1"));
            // Every segment ends with CR, so the split leaves an empty last element, checked as
            // segments[6].
            var segments = text.Split('\r');

            // The MSH time is the time of building, so only its 14-digit yyyyMMddHHmmss shape is
            // matched.
            Assert.Matches(@"^MSH\|\^~\\&\|SKYLA01\|\|\|\|\d{14}\|\|ORU\^R01\|CTRL1\|P\|2\.5$", segments[0]);
            Assert.Equal("PID|1||uuid-1", segments[1]);
            // The OBR code list has the reported codes first, then the unreportable ones, joined
            // by ^. The analysis time is written as 20261209101112.
            Assert.Equal("OBR|1|1001|1001|ALB^FLAG^CREA|||20261209101112", segments[2]);
            // A numeric value gets type NM and a text value such as HIGH gets ST.
            Assert.Equal("OBX|1|NM|ALB||3.2||||||F", segments[3]);
            Assert.Equal("OBX|2|ST|FLAG||HIGH||||||F", segments[4]);
            // An unreportable code is sent with value --- and result status X, not F.
            Assert.Equal("OBX|3|ST|CREA||---||||||X", segments[5]);
            Assert.Equal("", segments[6]);
        }

        [Theory]
        [InlineData("MSA|AA|{0}", AckStatus.Accepted, true, "AA")]
        [InlineData("MSA|AE|{0}|unknown equipment", AckStatus.Rejected, false, "unknown equipment")]
        [InlineData("garbage", AckStatus.Error, false, null)]
        public async Task RemoteAdapterClient_MapsAckToSendResult(string msa, AckStatus status, bool success, string message)
        {
            // Splitting the MSH on '|' puts the control id at index 9. Echoing it into MSA lets
            // the client match the ACK, so AckControlId must come back as CTRL7.
            using (var listener = new MllpListener(hl7 => "MSH|^~\\&|LIS|||||||ACK|1|P|2.5\r" + string.Format(msa, hl7.Split('|')[9]) + "\r"))
            {
                var client = new RemoteAdapterClient(new AdapterConfiguration { AdapterHost = "127.0.0.1", AdapterPort = listener.Port, EquipmentId = "SKYLA01", TimeoutMs = 5000 });

                var result = await client.SendResultAsync(SampleResult(), "CTRL7");

                Assert.Equal(status, result.Status);
                Assert.Equal(success, result.Success);
                // For AA the message is the ack code itself. For AE it is the text after the
                // control id.
                if (message != null) Assert.Equal(message, result.Message);
                // The garbage reply has no MSA, so there is no control id to compare.
                if (status != AckStatus.Error) Assert.Equal("CTRL7", result.AckControlId);
                Assert.StartsWith("MSH|^~\\&|SKYLA01|", listener.Received.Take());
            }
        }

        [Fact]
        public async Task RemoteAdapterClient_ReportsErrorWhenNothingListens()
        {
            // The port has just been released, so the connect is refused and must turn into an
            // Error result, not an exception.
            var client = new RemoteAdapterClient(new AdapterConfiguration { AdapterHost = "127.0.0.1", AdapterPort = TestSupport.FreePort(), TimeoutMs = 3000 });

            var result = await client.SendResultAsync(SampleResult(), null);

            Assert.False(result.Success);
            Assert.Equal(AckStatus.Error, result.Status);
            Assert.False(string.IsNullOrEmpty(result.Message));
        }

        [Fact]
        public async Task AnalysisResultRepository_SavesReadsNewestFirstAndKeepsNewest100()
        {
            var manager = new DatabaseManager(Path.Combine(TestSupport.TempDir(), "data", "test.db"));
            manager.InitializeDatabase();
            var repository = new AnalysisResultRepository(manager);

            // 101 saves against a cap of 100, so specimen 1 is the one that must be dropped.
            for (int i = 1; i <= 101; i++)
            {
                var result = SampleResult();
                result.SpecimenId = i.ToString();
                await repository.SaveAnalysisResultAsync(result, null, "SKYLA01", "raw " + i, "hl7 " + i, null);
            }
            // The limit of 1000 is above the cap, so the count of 100 comes from pruning, not from
            // the query.
            var stored = await repository.GetRecentResultsAsync(1000);

            Assert.Equal(100, stored.Count);
            Assert.Equal("101", stored[0].SpecimenId);
            Assert.Equal("2", stored.Last().SpecimenId);
            // Results are flattened as "code=value" joined by "; ". Unreportable codes follow with
            // ---.
            Assert.Equal("ALB=3.2; FLAG=HIGH; CREA=---", stored[0].Results);
            Assert.Equal("raw 101", stored[0].RawMessage);
            Assert.Equal("hl7 101", stored[0].Hl7Message);
            Assert.Equal(new DateTime(2026, 12, 9, 10, 11, 12), stored[0].AnalysisDateTime);
        }

        [Fact]
        public void AdapterMonitor_ReportsOnlineThenOfflineAndLogsIt()
        {
            var logDir = TestSupport.TempDir();
            // A real listener lets the monitor's connect probe succeed. Stopping it makes the next
            // probe fail.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var config = new AdapterConfiguration { AdapterHost = "127.0.0.1", AdapterPort = ((IPEndPoint)listener.LocalEndpoint).Port };
            using (var monitor = new AdapterMonitor(config, new ErrorLogger("SKYLA01", logDir, 90, "skylavb1")))
            {
                // StatusChanged may fire on another thread, so events are collected and taken with
                // a timeout.
                var changes = new System.Collections.Concurrent.BlockingCollection<bool>();
                monitor.StatusChanged += (s, online) => changes.Add(online);

                monitor.CheckAvailability();
                Assert.True(changes.TryTake(out var first, 5000) && first);
                Assert.True(monitor.IsOnline);

                listener.Stop();
                monitor.CheckAvailability();
                Assert.True(changes.TryTake(out var second, 5000));
                Assert.False(second);
                Assert.False(monitor.IsOnline);
            }
            // Exactly one log file must exist, and going offline must have written the tagged
            // entry with the equipment id.
            var log = File.ReadAllText(Directory.GetFiles(logDir, "skylavb1_*.log").Single());
            Assert.Contains("[VB1Err008] [SKYLA01]", log);
        }
    }
}
