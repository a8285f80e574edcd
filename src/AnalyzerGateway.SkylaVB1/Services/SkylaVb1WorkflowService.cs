/*
 * Polls the server for pending orders, stores those not yet known, then sends the orders the
 * repository reports as new to the analyzer over ASTM, updating each order's status as the
 * handshake progresses. Both the timer tick and RequestOrdersAsync take _cycleLock before calling
 * RunCycleLockedAsync, which releases it. Progress goes out through StatusChanged, and failures go
 * out through ErrorOccurredWithContext together with the code of the failing step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AnalyzerGateway.SkylaVB1.Astm;
using AnalyzerGateway.SkylaVB1.Clients;
using AnalyzerGateway.SkylaVB1.Communication;
using AnalyzerGateway.SkylaVB1.Configuration;
using AnalyzerGateway.SkylaVB1.Constants;
using AnalyzerGateway.SkylaVB1.Core.Data;
using AnalyzerGateway.SkylaVB1.Data;
using AnalyzerGateway.SkylaVB1.Models;
using EasyAnalyzerGateway.Core.Logging;

namespace AnalyzerGateway.SkylaVB1.Services
{
    /// <summary>
    /// Цикл заказов: опрос сервера → очередь и БД → отправка новых заказов анализатору по ASTM
    /// (ENQ → ACK → блок 1 (H, P, O) → блок 2 (L) → EOT). Одновременно выполняется один цикл.
    /// </summary>
    public class SkylaVb1WorkflowService : IDisposable
    {
        private const byte ASTM_STX = 0x02;
        private const byte ASTM_ETX = 0x03;

        public class ErrorContext
        {
            public string ErrorCode { get; set; }
        }

        private readonly SkylaVb1Configuration _config;
        private readonly ServerApiClient _serverClient;
        private readonly OrderQueueManager _orderQueue;
        private readonly IComOrderSender _comOrderSender;
        private readonly IOrderRepository _orderRepository;
        private readonly ErrorLogger _errorLogger;
        private readonly SemaphoreSlim _cycleLock = new SemaphoreSlim(1, 1);
        private Timer _timer;

        public event EventHandler<string> StatusChanged;
        public event EventHandler<(Exception Exception, ErrorContext Context)> ErrorOccurredWithContext;

        public SkylaVb1WorkflowService(SkylaVb1Configuration config, ServerApiClient serverClient, OrderQueueManager orderQueue,
            IComOrderSender comOrderSender, IOrderRepository orderRepository, ErrorLogger errorLogger)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _serverClient = serverClient ?? throw new ArgumentNullException(nameof(serverClient));
            _orderQueue = orderQueue ?? throw new ArgumentNullException(nameof(orderQueue));
            _comOrderSender = comOrderSender ?? throw new ArgumentNullException(nameof(comOrderSender));
            _orderRepository = orderRepository ?? throw new ArgumentNullException(nameof(orderRepository));
            _errorLogger = errorLogger;
        }

        /// <summary>Опрос сразу и затем каждые PollingIntervalSeconds.</summary>
        public void Start()
        {
            // The configured interval is clamped between the MIN and MAX polling constants before
            // it is converted to milliseconds.
            var seconds = Math.Min(Math.Max(_config.PollingIntervalSeconds, SkylaVb1Constants.MIN_POLLING_INTERVAL_SECONDS),
                SkylaVb1Constants.MAX_POLLING_INTERVAL_SECONDS);
            _timer?.Dispose();
            // A due time of 0 runs the first poll at once. The async callback returns to the timer
            // at its first await, so ticks keep arriving while a cycle runs, and WaitAsync(0)
            // rejects them at once instead of queuing them.
            _timer = new Timer(async _ =>
            {
                // Если цикл уже идёт, плановый опрос пропускаем
                if (await _cycleLock.WaitAsync(0))
                    await RunCycleLockedAsync();
            }, null, 0, seconds * 1000);
        }

        /// <summary>
        /// Stop only ends future ticks; a cycle already running finishes and releases the lock
        /// itself.
        /// </summary>
        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>Ручной запрос: один цикл сейчас; возвращает ответ сервера.</summary>
        public async Task<ServerResponse<List<RequestPost>>> RequestOrdersAsync()
        {
            // Unlike the timer tick, this call waits for a running cycle to end and then runs its
            // own cycle, so the response always comes from a fresh poll.
            await _cycleLock.WaitAsync();
            return await RunCycleLockedAsync();
        }

        /// <summary>
        /// Precondition: the caller already holds _cycleLock. The finally block releases the lock
        /// on every path, including the early return and the exception path.
        /// </summary>
        private async Task<ServerResponse<List<RequestPost>>> RunCycleLockedAsync()
        {
            // The code is reassigned before each risky step, so an exception is reported with the
            // code of the step in progress; for example, a failure in AddOrderAsync is reported as
            // WORKFLOW_DB_SAVE_ORDER.
            string errorCode = SkylaVb1ErrorCodes.WORKFLOW_POLL_FAILED;
            try
            {
                var response = await _serverClient.GetPendingOrdersAsync();
                if (!response.IsSuccess)
                {
                    var message = $"Ошибка опроса сервера: {response.Message}";
                    _errorLogger?.LogError($"{message} (HTTP {response.StatusCode}, URL {_config.ServerBaseUrl})", errorCode);
                    OnStatusChanged(message);
                    OnError(new HttpRequestException(message), errorCode);
                    // A failed poll ends the cycle before the sending phase, so stored orders are
                    // not sent until a poll succeeds.
                    return response;
                }

                // Null Data is treated as no orders, and the sending phase still runs.
                foreach (var order in response.Data ?? new List<RequestPost>())
                {
                    if (_orderQueue.ContainsOrder(order.UritId))
                        continue;
                    errorCode = SkylaVb1ErrorCodes.WORKFLOW_DB_GET_ORDER;
                    // Заказ уже в БД (отправлен ранее) — повторное сохранение сбросило бы его в NEW
                    if (await _orderRepository.GetOrderByUritIdAsync(order.UritId) != null)
                        continue;
                    errorCode = SkylaVb1ErrorCodes.WORKFLOW_DB_SAVE_ORDER;
                    await _orderQueue.AddOrderAsync(order);
                }

                errorCode = SkylaVb1ErrorCodes.WORKFLOW_SEND_ORDER_FAILED;
                // Availability is checked before fetching and again before each order, so a sender
                // that drops out mid-run leaves the remaining orders unsent in this cycle.
                if (_comOrderSender.IsAvailable)
                {
                    foreach (var order in await _orderRepository.GetNewOrdersAsync())
                    {
                        if (!_comOrderSender.IsAvailable)
                            break;
                        await SendOrderAsync(order);
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                var code = (ex as DatabaseException)?.ErrorCode ?? errorCode;
                _errorLogger?.LogError($"Workflow error: {ex.Message}", ex, code);
                OnError(ex, code);
                // StatusCode stays 0 and Data is an empty list, so callers can enumerate it
                // without a null check.
                return new ServerResponse<List<RequestPost>> { IsSuccess = false, Message = ex.Message, Data = new List<RequestPost>() };
            }
            finally
            {
                _cycleLock.Release();
            }
        }

        private async Task SendOrderAsync(RequestPost order)
        {
            // A refused ENQ returns with no status change and no EOT, because no transmission was
            // opened.
            if (!await _comOrderSender.SendEnqAndWaitForAckAsync(SkylaVb1Constants.ENQ_WAIT_MS))
            {
                OnStatusChanged($"Анализатор не принял ENQ, заказ {order.UritId} будет отправлен позже");
                return;
            }
            await _orderQueue.UpdateOrderStatusAsync(order.UritId, SkylaVb1Constants.STATUS_SENT);

            var frames = BuildOrderFrames(order);
            for (int i = 0; i < frames.Count; i++)
            {
                if (!await _comOrderSender.SendBlockAndWaitForAckAsync(frames[i], SkylaVb1Constants.ACK_WAIT_MS))
                {
                    // EOT closes the transmission even after a rejected block; the order is then
                    // marked ERROR, with the 1-based block number in the reason.
                    await _comOrderSender.SendEotAsync();
                    var reason = $"Анализатор не подтвердил блок {i + 1} (NAK или нет ответа)";
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, SkylaVb1Constants.STATUS_ERROR, reason);
                    _errorLogger?.LogError($"Заказ {order.UritId}: {reason}", SkylaVb1ErrorCodes.WORKFLOW_COM_SEND);
                    OnStatusChanged($"Заказ {order.UritId}: {reason}");
                    return;
                }
            }
            await _comOrderSender.SendEotAsync();
            await _orderQueue.UpdateOrderStatusAsync(order.UritId, SkylaVb1Constants.STATUS_ACKED);
            OnStatusChanged($"Заказ {order.UritId} отправлен анализатору");
        }

        /// <summary>Блок 1 — записи H, P, O; блок 2 — запись L.</summary>
        private List<byte[]> BuildOrderFrames(RequestPost order)
        {
            // The timestamp lands in field 14 (index 13 after splitting on '|'), which is the
            // position and format SkylaVb1AstmParser reads from H records.
            var header = $"H|\\^&|||{_config.SendingApplication}|||||||P|LIS2-A2|{DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}\r";
            var patient = $"P|1|{order.Uuid}|||{order.NameOfAnimal}||{order.BirthDate}|{order.Gender}\r";
            // UritId goes into field 3 as the specimen id; the ^^^ prefix makes the panel code the
            // fourth component of the test field.
            var orderRecord = $"O|1|{order.UritId}||^^^{SkylaVb1Panels.ResolvePanel(order.ResearchRequest)}|R\r";
            return new List<byte[]> { BuildFrame(1, header + patient + orderRecord), BuildFrame(2, "L|1|N\r") };
        }

        /// <summary>STX, номер блока, текст, ETX, контрольная сумма (от номера блока до ETX), CR LF.</summary>
        private static byte[] BuildFrame(int frameNumber, string text)
        {
            var body = new List<byte>();
            // The frame number is taken mod 8 to give one digit, so 9 would become 1. The text is
            // UTF-8, so a non-ASCII name adds several bytes to the frame and to the checksum.
            body.AddRange(Encoding.UTF8.GetBytes((frameNumber % 8).ToString(CultureInfo.InvariantCulture) + text));
            body.Add(ASTM_ETX);
            int sum = 0;
            foreach (var b in body)
                sum += b;

            var frame = new List<byte> { ASTM_STX };
            frame.AddRange(body);
            // Worked example for block 2: the bytes of "2L|1|N\r" plus ETX are
            // 50+76+124+49+124+78+13+3 = 517, and 517 mod 256 = 5, written as "05" and followed by
            // CR LF.
            frame.AddRange(Encoding.ASCII.GetBytes((sum % 256).ToString("X2") + "\r\n"));
            return frame.ToArray();
        }

        private void OnStatusChanged(string message) => StatusChanged?.Invoke(this, message);

        private void OnError(Exception ex, string errorCode) =>
            ErrorOccurredWithContext?.Invoke(this, (ex, new ErrorContext { ErrorCode = errorCode }));

        public void Dispose()
        {
            Stop();
        }
    }
}
