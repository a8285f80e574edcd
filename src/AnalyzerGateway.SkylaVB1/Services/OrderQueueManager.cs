using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AnalyzerGateway.SkylaVB1.Constants;
using AnalyzerGateway.SkylaVB1.Data;
using AnalyzerGateway.SkylaVB1.Models;
using EasyAnalyzerGateway.Core.Logging;

namespace AnalyzerGateway.SkylaVB1.Services
{
    /// <summary>
    /// Менеджер очереди заказов
    /// </summary>
    public class OrderQueueManager
    {
        /// <summary>
        /// When null, the queue is memory-only and every database step is skipped.
        /// </summary>
        private readonly IOrderRepository _orderRepository;
        private readonly ErrorLogger _errorLogger;
        private readonly Dictionary<long, OrderItem> _orders;
        /// <summary>
        /// Guards every access to _orders, because the initial load writes to it from a pool
        /// thread.
        /// </summary>
        private readonly object _lock = new object();

        public OrderQueueManager(IOrderRepository orderRepository = null, ErrorLogger errorLogger = null)
        {
            _orderRepository = orderRepository;
            _errorLogger = errorLogger;
            _orders = new Dictionary<long, OrderItem>();
            
            // Загружаем заказы из БД при инициализации
            if (_orderRepository != null)
            {
                // Fire-and-forget: the constructor returns before loading ends. Load errors are
                // logged inside the method, so this task never faults.
                Task.Run(() => LoadOrdersFromDatabaseAsync());
            }
        }

        /// <summary>
        /// Загружает заказы из БД
        /// </summary>
        private async Task LoadOrdersFromDatabaseAsync()
        {
            try
            {
                var orders = await _orderRepository.GetNewOrdersAsync();
                lock (_lock)
                {
                    foreach (var order in orders)
                    {
                        // Existing ids are skipped, so an order added by AddOrderAsync before the
                        // load finished keeps its entry and status.
                        if (!_orders.ContainsKey(order.UritId))
                        {
                            // A null status from the database becomes STATUS_NEW. AddedAt is the
                            // load time, not when the order first arrived.
                            _orders[order.UritId] = new OrderItem
                            {
                                Order = order,
                                Status = order.Status ?? SkylaVb1Constants.STATUS_NEW,
                                AddedAt = DateTime.Now
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Не падаем, но сообщаем об ошибке
                _errorLogger?.LogError($"Не удалось загрузить заказы из БД: {ex.Message}", ex, SkylaVb1ErrorCodes.WORKFLOW_DB_GET_ORDER);
            }
        }

        /// <summary>
        /// Добавляет заказ в очередь и сохраняет в БД
        /// </summary>
        /// <param name="order">Заказ</param>
        public async Task AddOrderAsync(RequestPost order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Сохраняем в БД
            // Несохранённый заказ не держим в памяти: вызывающий узнаёт об ошибке, следующий опрос добавит его снова
            if (_orderRepository != null)
                await _orderRepository.SaveOrderAsync(order);

            // Добавляем в память
            lock (_lock)
            {
                // A duplicate UritId keeps the first entry and does not reset its status to NEW,
                // although the save above still ran for it.
                if (!_orders.ContainsKey(order.UritId))
                {
                    _orders[order.UritId] = new OrderItem
                    {
                        Order = order,
                        Status = SkylaVb1Constants.STATUS_NEW,
                        AddedAt = DateTime.Now
                    };
                }
            }
        }

        /// <summary>
        /// Обновляет статус заказа в БД и памяти
        /// </summary>
        /// <param name="uritId">URIT_ID заказа</param>
        /// <param name="status">Новый статус</param>
        /// <param name="errorMessage">Сообщение об ошибке (если есть)</param>
        public async Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null)
        {
            // Обновляем в БД; при ошибке вызывающий узнаёт о ней, а статус в памяти не меняется
            if (_orderRepository != null)
                await _orderRepository.UpdateOrderStatusAsync(uritId, status, errorMessage);

            // Обновляем в памяти
            lock (_lock)
            {
                // An unknown id changes only the database. Memory stays as is and no error is
                // raised.
                if (_orders.ContainsKey(uritId))
                {
                    _orders[uritId].Status = status;
                    _orders[uritId].UpdatedAt = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Получает статистику из БД
        /// </summary>
        public async Task<OrderQueueStatistics> GetStatisticsAsync()
        {
            if (_orderRepository != null)
            {
                // Any failure here falls back to memory counts, which cover only orders loaded or
                // added in this process.
                try
                {
                    var dbStats = await _orderRepository.GetStatisticsAsync();
                    return new OrderQueueStatistics
                    {
                        Total = dbStats.Total,
                        New = dbStats.New,
                        Sent = dbStats.Sent,
                        Acked = dbStats.Acked,
                        Error = dbStats.Error
                    };
                }
                catch (Exception)
                {
                    // Fallback на память
                }
            }

            // Статистика из памяти
            lock (_lock)
            {
                // Only the four known statuses are counted, so Total can exceed their sum.
                return new OrderQueueStatistics
                {
                    Total = _orders.Count,
                    New = (from o in _orders.Values where o.Status == SkylaVb1Constants.STATUS_NEW select o).Count(),
                    Sent = (from o in _orders.Values where o.Status == SkylaVb1Constants.STATUS_SENT select o).Count(),
                    Acked = (from o in _orders.Values where o.Status == SkylaVb1Constants.STATUS_ACKED select o).Count(),
                    Error = (from o in _orders.Values where o.Status == SkylaVb1Constants.STATUS_ERROR select o).Count()
                };
            }
        }

        /// <summary>
        /// Проверяет наличие заказа в очереди
        /// </summary>
        public bool ContainsOrder(long uritId)
        {
            lock (_lock)
            {
                return _orders.ContainsKey(uritId);
            }
        }
    }

    /// <summary>
    /// Элемент очереди заказов
    /// </summary>
    internal class OrderItem
    {
        public RequestPost Order { get; set; }
        public string Status { get; set; }
        public DateTime AddedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Статистика очереди заказов
    /// </summary>
    public class OrderQueueStatistics
    {
        public int Total { get; set; }
        public int New { get; set; }
        public int Sent { get; set; }
        public int Acked { get; set; }
        public int Error { get; set; }
    }
}
