/*
 * Tests the order workflow end to end. An HTTP stub serves one order, each test gets a new SQLite
 * database, and a TcpAnalyzerServer listens on a free port with a ComOrderSender hooked to it.
 * xUnit builds a new instance per test, so each test starts from this fresh setup and Dispose
 * stops both servers. ConnectAnalyzer plays the analyzer: it answers ENQ and each frame with
 * chosen bytes and returns everything it read. The assertions check frame layout, checksums, order
 * statuses, duplicate handling, failed saves and error reporting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AnalyzerGateway.SkylaVB1.Clients;
using AnalyzerGateway.SkylaVB1.Communication;
using AnalyzerGateway.SkylaVB1.Configuration;
using AnalyzerGateway.SkylaVB1.Data;
using AnalyzerGateway.SkylaVB1.Services;
using Xunit;

namespace AnalyzerGateway.SkylaVB1.Tests
{
    public class WorkflowTests : IDisposable
    {
        /// <summary>
        /// One order, uritId 1001, with four tests requested.
        /// </summary>
        private const string OrdersJson = "{\"result\": [{\"uritId\": 1001, \"uuid\": \"uuid-1\", \"nameOfAnimal\": \"Rex\", \"birthDate\": \"20200101\", \"gender\": \"M\", \"researchRequest\": [\"ALB\", \"BUN\", \"CREA\", \"Na\"]}]}";

        private readonly HttpStub _http;
        private readonly TcpAnalyzerServer _server = new TcpAnalyzerServer();
        private readonly SkylaVb1Configuration _config;
        private readonly SkylaVb1DatabaseManager _database;
        private readonly OrderRepository _repository;
        private readonly ComOrderSender _sender;

        public WorkflowTests()
        {
            // Every path gets the same order list.
            _http = new HttpStub(path => (200, OrdersJson));
            _config = new SkylaVb1Configuration { ServerBaseUrl = _http.BaseUrl, EquipmentId = "SKYLA01", SendingApplication = "Local adapter SkylaVB1", AnalyzerPort = TestSupport.FreePort() };
            _database = new SkylaVb1DatabaseManager(Path.Combine(TestSupport.TempDir(), "skylavb1.db"));
            _database.InitializeDatabase();
            _repository = new OrderRepository(_database);
            _server.Start(_config.AnalyzerPort);
            _sender = new ComOrderSender(_server);
            // Как в MainForm: ответы анализатора (ACK/NAK) передаются отправителю заказов
            _server.DataReceived += (s, data) => _sender.TryConsumeAck(data, out _);
        }

        private SkylaVb1WorkflowService CreateService() =>
            new SkylaVb1WorkflowService(_config, new ServerApiClient(_config), new OrderQueueManager(_repository), _sender, _repository, null);

        /// <summary>Fake analyzer: answers ENQ and each frame with the given bytes (null = silence), records what it gets.</summary>
        private async Task<(TcpClient Client, Task<List<byte>> Received)> ConnectAnalyzer(byte? enqAnswer, byte? frameAnswer)
        {
            var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", _config.AnalyzerPort);
            // Waits up to 5 s for the sender to see the connection; the SpinUntil result itself is
            // not checked.
            SpinWait.SpinUntil(() => _sender.IsAvailable, 5000);
            var received = Task.Run(() =>
            {
                var bytes = new List<byte>();
                var stream = client.GetStream();
                // After 8 s of silence ReadByte throws an IOException. The catch ends the read and
                // keeps the bytes received so far.
                stream.ReadTimeout = 8000;
                int b;
                try
                {
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        bytes.Add((byte)b);
                        // 0x05 (ENQ) gets enqAnswer and 0x0A, the LF closing each frame, gets
                        // frameAnswer. Other bytes get no answer.
                        var answer = b == 0x05 ? enqAnswer : b == 0x0A ? frameAnswer : null;
                        if (answer.HasValue) stream.WriteByte(answer.Value);
                        // Reading stops at EOT (0x04), or right after ENQ when the analyzer is set
                        // to stay silent.
                        if (b == 0x04 || (b == 0x05 && enqAnswer == null)) break;
                    }
                }
                catch (IOException) { }
                return bytes;
            });
            return (client, received);
        }

        [Fact]
        public async Task Cycle_SendsOrderFramesWithChecksumsAndMarksOrderAcked()
        {
            var (client, received) = await ConnectAnalyzer(0x06, 0x06);
            using (client)
            using (var service = CreateService())
            {
                var response = await service.RequestOrdersAsync();
                var bytes = await TestSupport.WithTimeout(received);

                Assert.True(response.IsSuccess);
                Assert.Single(response.Data);
                var text = Encoding.UTF8.GetString(bytes.ToArray());
                // Drops the leading ENQ and the trailing EOT, then splits on CR LF, which ends
                // every frame.
                var frames = text.Trim('\x05', '\x04').Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(2, frames.Length);
                // Frame 1 is STX, frame number 1, the H, P and O records each ending in CR, then
                // ETX and two hex checksum digits.
                Assert.Matches(@"^\x021H\|\\\^&\|\|\|Local adapter SkylaVB1\|\|\|\|\|\|\|P\|LIS2-A2\|\d{14}\rP\|1\|uuid-1\|\|\|Rex\|\|20200101\|M\rO\|1\|1001\|\|\^\^\^Renal Panel\|R\r\x03[0-9A-F]{2}$", frames[0]);
                Assert.Equal("\u0002" + "2L|1|N\r\u0003" + "05", frames[1]);
                foreach (var frame in frames)
                {
                    // The checksum is the byte sum from the frame number through ETX, mod 256, as
                    // two uppercase hex digits. For frame 2, "2L|1|N\r" plus ETX sums to 517, and
                    // 517 mod 256 = 5, giving "05".
                    int sum = Encoding.UTF8.GetBytes(frame.Substring(1, frame.Length - 3)).Sum(b => b) % 256;
                    Assert.Equal(sum.ToString("X2"), frame.Substring(frame.Length - 2));
                }
                Assert.Equal((byte)0x04, bytes.Last());
                Assert.Equal("ACKED", (await _repository.GetOrderByUritIdAsync(1001)).Status);
            }
        }

        [Theory]
        [InlineData((byte)0x06, (byte)0x15, "ERROR")]
        [InlineData((byte)0x06, null, "ERROR")]
        [InlineData(null, null, "NEW")]
        public async Task Cycle_MarksRefusedFrameAsErrorAndKeepsRefusedEnqNew(byte? enqAnswer, byte? frameAnswer, string status)
        {
            var (client, received) = await ConnectAnalyzer(enqAnswer, frameAnswer);
            using (client)
            using (var service = CreateService())
            {
                await service.RequestOrdersAsync();
                var bytes = await TestSupport.WithTimeout(received);

                var order = await _repository.GetOrderByUritIdAsync(1001);
                Assert.Equal(status, order.Status);
                // EOT must still close the transfer after a frame fails.
                if (status == "ERROR")
                    Assert.Equal((byte)0x04, bytes.Last());
            }
        }

        [Fact]
        public async Task Cycle_DoesNotReAddAnOrderAlreadyInTheDatabase()
        {
            // Stores order 1001 as ACKED before the cycle receives it again from the stub.
            await _repository.SaveOrderAsync(new Models.RequestPost { UritId = 1001, Uuid = "uuid-1" });
            await _repository.UpdateOrderStatusAsync(1001, "ACKED");

            using (var service = CreateService())
            {
                var response = await service.RequestOrdersAsync();

                Assert.True(response.IsSuccess);
                Assert.Equal("ACKED", (await _repository.GetOrderByUritIdAsync(1001)).Status);
                // Still one row, so the incoming copy was neither inserted again nor reset to NEW.
                Assert.Equal(1, await _repository.GetTotalOrdersCountAsync());
            }
        }

        private void ExecuteSql(string sql)
        {
            // Opens a fresh connection from the database manager for each statement.
            using (var connection = _database.GetConnection())
            using (var command = new System.Data.SQLite.SQLiteCommand(sql, connection))
                command.ExecuteNonQuery();
        }

        [Fact]
        public async Task Cycle_ReportsAFailedOrderSaveAndSavesTheOrderOnTheNextCycle()
        {
            // Makes every insert into the orders table fail with an SQLite error.
            ExecuteSql("CREATE TRIGGER fail_insert BEFORE INSERT ON skylavb1_orders BEGIN SELECT RAISE(FAIL, 'disk full'); END");
            using (var service = CreateService())
            {
                var errors = new List<Exception>();
                service.ErrorOccurredWithContext += (s, e) => errors.Add(e.Exception);

                Assert.False((await service.RequestOrdersAsync()).IsSuccess);
                // The failed save must be reported exactly once.
                Assert.Single(errors);

                ExecuteSql("DROP TRIGGER fail_insert");
                Assert.True((await service.RequestOrdersAsync()).IsSuccess);
                // The null-conditional turns a missing order into an assertion failure rather than
                // a NullReferenceException.
                Assert.Equal("NEW", (await _repository.GetOrderByUritIdAsync(1001))?.Status);
            }
        }

        [Fact]
        public void OrderQueue_LogsAFailedLoadOfStoredOrders()
        {
            var logDir = TestSupport.TempDir();
            // Without the table, loading stored orders must fail.
            ExecuteSql("DROP TABLE skylavb1_orders");

            // Only the constructor runs; it alone starts loading the stored orders.
            new OrderQueueManager(_repository, new EasyAnalyzerGateway.Core.Logging.ErrorLogger("SKYLA01", logDir, 90, "skylavb1"));

            // Polls for up to 5 s, since the log entry with code VB1Err018 may be written after
            // the constructor returns.
            Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(logDir).Any(f => File.ReadAllText(f).Contains("[VB1Err018]")), 5000));
        }

        [Fact]
        public async Task RequestOrders_ReturnsServerErrorAndReportsItAsConnectionError()
        {
            // The stub stops listening, so the request cannot connect.
            _http.Dispose();
            using (var service = CreateService())
            {
                var errors = new List<Exception>();
                service.ErrorOccurredWithContext += (s, e) => errors.Add(e.Exception);

                var response = await service.RequestOrdersAsync();

                Assert.False(response.IsSuccess);
                // Status 0 means no HTTP response was received at all.
                Assert.Equal(0, response.StatusCode);
                Assert.IsType<System.Net.Http.HttpRequestException>(Assert.Single(errors));
            }
        }

        public void Dispose()
        {
            // Disposing the HTTP stub a second time is harmless because of its IsListening guard.
            _server.Dispose();
            _http.Dispose();
        }
    }
}
