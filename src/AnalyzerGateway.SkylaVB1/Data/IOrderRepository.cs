/*
 * Storage contract for RequestPost orders keyed by a long uritId: save and fetch orders, list the
 * new ones, set a status with optional error text, page through all orders, count them and gather
 * statistics.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AnalyzerGateway.SkylaVB1.Models;

namespace AnalyzerGateway.SkylaVB1.Data
{
    public interface IOrderRepository
    {
        Task SaveOrderAsync(RequestPost order);
        Task<RequestPost> GetOrderByUritIdAsync(long uritId);
        Task<List<RequestPost>> GetNewOrdersAsync();
        Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null);
        Task<OrderStatistics> GetStatisticsAsync();
        Task<List<RequestPost>> GetAllOrdersAsync(int page, int pageSize);
        Task<int> GetTotalOrdersCountAsync();
    }
}
