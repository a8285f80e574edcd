/*
 * Fetches at most one notification per call: it asks the server for the first notification after a
 * given id and maps the JSON reply to a ClientNotification, or returns null when there is none.
 * The caller advances the id and calls again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EasyAnalyzerGateway.ClientNotifications.Api
{
    /// <summary>
    /// HTTP-транспорт уведомлений: GET {base}/api/notifications/next?after={id}&amp;version={версия}.
    /// Использует HttpClient приложения (с Basic-авторизацией) и не освобождает его.
    /// </summary>
    public class ClientNotificationTransport : IClientNotificationTransport
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public ClientNotificationTransport(HttpClient httpClient, string baseUrl)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            // Trailing slashes are dropped so the path joins with a single slash; an empty base is
            // rejected on each GetNextAsync call, not here.
            _baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        }

        /// <summary>
        /// Ответ {"result": {...}} — уведомление, {"result": null} — null.
        /// Код ответа не 2xx — HttpRequestException с кодом и сообщением сервера.
        /// </summary>
        public async Task<ClientNotification> GetNextAsync(long afterId, string clientVersion)
        {
            if (_baseUrl.Length == 0)
                throw new InvalidOperationException("Не задан URL сервера для получения уведомлений");

            // afterId is formatted with the invariant culture, and the version is percent-escaped,
            // so "1.2 beta" is sent as 1.2%20beta and a null version is sent as an empty
            // parameter.
            var url = _baseUrl + "/api/notifications/next?after=" + afterId.ToString(CultureInfo.InvariantCulture)
                + "&version=" + Uri.EscapeDataString(clientVersion ?? "");
            using (var response = await _httpClient.GetAsync(url).ConfigureAwait(false))
            {
                // The body is read before the status check so that an error reply's JSON "message"
                // can go into the exception text.
                var json = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var root = TryDeserialize(json);
                if (!response.IsSuccessStatusCode)
                {
                    var serverMessage = root != null ? GetString(root, "message") : "";
                    if (serverMessage.Length == 0)
                        serverMessage = response.ReasonPhrase ?? "";
                    throw new HttpRequestException($"Сервер уведомлений ответил HTTP {(int)response.StatusCode}"
                        + (serverMessage.Length > 0 ? ": " + serverMessage : ""));
                }

                // This point is reached only on a 2xx status; an empty body, invalid JSON or a
                // JSON array counts as a malformed reply.
                if (root == null)
                    throw new FormatException("Ответ сервера уведомлений не является JSON-объектом");
                if (!root.TryGetValue("result", out var result) || result == null)
                    return null;
                // The id goes through GetString, so both the number 42 and the string "42" are
                // accepted; ids that are zero, negative or non-numeric are rejected.
                if (!(result is Dictionary<string, object> item)
                    || !long.TryParse(GetString(item, "id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                    || id <= 0)
                    throw new FormatException("Некорректное уведомление в ответе сервера (нет id)");

                return new ClientNotification
                {
                    Id = id,
                    Title = GetString(item, "title"),
                    Message = GetString(item, "message"),
                    CreatedAt = GetString(item, "createdAt")
                };
            }
        }

        /// <summary>
        /// Returns null instead of throwing for blank or invalid JSON and for any top-level value
        /// that is not an object.
        /// </summary>
        private static Dictionary<string, object> TryDeserialize(string json)
        {
            try
            {
                return string.IsNullOrWhiteSpace(json)
                    ? null
                    : new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing key and a JSON null both read as an empty string.
        /// </summary>
        private static string GetString(Dictionary<string, object> dict, string key)
        {
            return dict.TryGetValue(key, out var value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture)
                : "";
        }
    }
}
