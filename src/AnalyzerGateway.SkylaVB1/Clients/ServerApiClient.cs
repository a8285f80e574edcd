/*
 * Talks to the laboratory server in two ways. Over HTTP it pulls pending research orders as JSON
 * and turns each one into a RequestPost, filling in missing test codes and animal names from the
 * HL7 text embedded in the order. Over raw TCP it sends HL7 result messages: it overwrites MSH-3
 * with the equipment id, frames the bytes with MLLP, waits for an ACK and maps its MSA status into
 * a result. Every public call reports failure through a ServerResponse whose StatusCode is 0 when
 * no HTTP or HL7 answer was obtained, rather than throwing. One HttpClient, with its Basic auth
 * header and timeout, serves all HTTP calls, is handed to the notification transport and is
 * released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AnalyzerGateway.SkylaVB1.Configuration;
using AnalyzerGateway.SkylaVB1.Constants;
using AnalyzerGateway.SkylaVB1.Models;
using EasyAnalyzerGateway.ClientNotifications.Api;

namespace AnalyzerGateway.SkylaVB1.Clients
{
    /// <summary>
    /// Клиент для работы с API лаборатории (ветеринарная клиника)
    /// </summary>
    public class ServerApiClient : IDisposable
    {
        /// <summary>
        /// MLLP framing bytes: the start block goes before the HL7 text, and the end block followed
        /// by a carriage return goes after it.
        /// </summary>
        private const byte MLLP_START = 0x0B;
        private const byte MLLP_END = 0x1C;
        private const byte MLLP_CR = 0x0D;

        private readonly SkylaVb1Configuration _config;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Trailing slashes are trimmed so that appending "/api/..." never produces a double slash.
        /// It stays null when ServerBaseUrl is null; the request URL is then only a relative path,
        /// and the HTTP call fails into the generic catch of each method.
        /// </summary>
        private readonly string _baseUrl;

        public ServerApiClient(SkylaVb1Configuration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _baseUrl = config.ServerBaseUrl?.TrimEnd('/');
            _httpClient = new HttpClient();
            // A non-positive TimeoutMs falls back to the default constant. For example, 0 uses the
            // default and 5000 gives a 5 s limit on each whole HTTP request, including reading the
            // body.
            var timeoutMs = _config.TimeoutMs > 0 ? _config.TimeoutMs : SkylaVb1Constants.DEFAULT_CONNECTION_TIMEOUT_MS;
            _httpClient.Timeout = TimeSpan.FromMilliseconds(timeoutMs);

            // Basic auth будет добавляться при каждом запросе
            if (!string.IsNullOrEmpty(config.EquipmentId))
            {
                // The equipment id serves as both user name and password: "id:id" is UTF-8 encoded
                // and then Base64 encoded. Because it is set on the default headers, every request
                // made through this HttpClient carries it, including those from the notification
                // transport. With an empty id no Authorization header is sent.
                var serviceCredentials = Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(config.EquipmentId + ":" + config.EquipmentId));
                _httpClient.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", serviceCredentials);
            }
        }

        /// <summary>
        /// ПРОВЕРКА СОЕДИНЕНИЯ И ЗДОРОВЬЯ: Проверка сервиса (/api/research/pending/)
        /// </summary>
        public async Task<ServerResponse<bool>> TestConnectionAsync()
        {
            var result = new ServerResponse<bool>();

            try
            {
                // The health check hits the same endpoint as GetPendingOrdersAsync, so it proves
                // both reachability and authorisation. Only a 2xx status counts as success.
                var url = _baseUrl + "/api/research/pending/";
                var response = await _httpClient.GetAsync(url);
                result.StatusCode = (int)response.StatusCode;

                if (response.IsSuccessStatusCode)
                {
                    result.IsSuccess = true;
                    result.Data = true;
                    return result;
                }

                // 4xx — ошибка клиента (404, 401 и т.д.)
                if (result.StatusCode >= 400 && result.StatusCode < 500)
                {
                    result.IsSuccess = false;
                    result.Data = false;
                    // For 4xx the body is tried as a JSON object with a non-null "message" key. If
                    // the body has no such key or fails to parse, the reason phrase is used
                    // instead.
                    try
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var jsonObj = serializer.DeserializeObject(json) as Dictionary<string, object>;
                        result.Message = jsonObj != null && jsonObj.ContainsKey("message") && jsonObj["message"] != null
                            ? jsonObj["message"].ToString()
                            : (response.ReasonPhrase ?? "");
                    }
                    catch
                    {
                        result.Message = response.ReasonPhrase ?? "";
                    }
                    return result;
                }

                // 5xx или другие — ошибка сервера
                result.IsSuccess = false;
                // Any status that is neither 2xx nor 4xx, such as 5xx, reports only the reason
                // phrase and does not read the body.
                result.Data = false;
                result.Message = response.ReasonPhrase ?? "";
                return result;
            }
            catch (TaskCanceledException)
            {
                // Таймаут (соединение или выполнение)
                result.IsSuccess = false;
                // HttpClient reports its own timeout as TaskCanceledException. StatusCode 0 marks
                // that no HTTP response was received at all.
                result.StatusCode = 0;
                result.Data = false;
                result.Message = "Таймаут при проверке соединения с сервером";
                return result;
            }
            catch (HttpRequestException ex)
            {
                // Ошибка соединения (нет интернета, сервер недоступен и т.д.)
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                // Connection-level failures such as DNS errors or a refused connection keep the
                // exception text as the message.
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                // Anything else, such as a malformed or relative URL, is turned into a failed
                // result instead of escaping to the caller.
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// ПОЛУЧЕНИЕ ЗАДАНИЙ: получение назначений на исследования
        /// </summary>
        public async Task<ServerResponse<List<RequestPost>>> GetPendingOrdersAsync()
        {
            var result = new ServerResponse<List<RequestPost>>();

            try
            {
                var url = _baseUrl + "/api/research/pending/";
                var response = await _httpClient.GetAsync(url);
                result.StatusCode = (int)response.StatusCode;

                if (response.IsSuccessStatusCode)
                {
                    // JavaScriptSerializer maps a JSON object to Dictionary<string, object> and a
                    // JSON array to object[]. Expecting { "result": [ ... ] } therefore means a
                    // dictionary containing an array. If the body is not valid JSON, the exception
                    // falls through to the generic catch and the call fails.
                    var json = await response.Content.ReadAsStringAsync();
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var jsonObj = serializer.DeserializeObject(json) as Dictionary<string, object>;
                    var orders = new List<RequestPost>();

                    // A 2xx body that is not an object, or that has no non-null "result" array,
                    // still produces success with an empty list.
                    if (jsonObj != null)
                    {
                        // Формат ответа: { "result": [ ... ] }
                        if (jsonObj.ContainsKey("result") && jsonObj["result"] != null)
                        {
                            var resultObj = jsonObj["result"];
                            object[] ordersArray = resultObj as object[];
                            if (ordersArray == null)
                            {
                                // Альтернатива: ArrayList
                                var ordersList = resultObj as System.Collections.ArrayList;
                                // ArrayList is accepted as well, so a list-typed deserialisation
                                // result is handled the same way as an array.
                                ordersArray = ordersList?.ToArray();
                            }

                            if (ordersArray != null)
                            {
                                foreach (var orderObj in ordersArray)
                                {
                                    // Array elements that are not JSON objects are skipped
                                    // silently, so one malformed entry does not drop the rest of
                                    // the batch.
                                    var orderDict = orderObj as Dictionary<string, object>;
                                    if (orderDict == null) continue;

                                    var order = ParseOrder(orderDict);
                                    if (order != null)
                                        orders.Add(order);
                                }
                            }
                        }
                    }

                    result.IsSuccess = true;
                    result.Data = orders;
                    return result;
                }

                // 4xx — ошибка клиента (404, 401 и т.д.)
                if (result.StatusCode >= 400 && result.StatusCode < 500)
                {
                    result.IsSuccess = false;
                    // On every failure path Data is an empty list rather than null, so callers can
                    // iterate it without checking.
                    result.Data = new List<RequestPost>();
                    try
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var jsonObj = serializer.DeserializeObject(json) as Dictionary<string, object>;
                        result.Message = jsonObj != null && jsonObj.ContainsKey("message") && jsonObj["message"] != null
                            ? jsonObj["message"].ToString()
                            : (response.ReasonPhrase ?? "");
                    }
                    catch
                    {
                        result.Message = response.ReasonPhrase ?? "";
                    }
                    return result;
                }

                // 5xx или другие — ошибка сервера
                result.IsSuccess = false;
                result.Data = new List<RequestPost>();
                result.Message = response.ReasonPhrase ?? "";
                return result;
            }
            catch (TaskCanceledException)
            {
                // Таймаут (сервер не ответил в течение таймаута)
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = new List<RequestPost>();
                result.Message = "Таймаут при получении заданий";
                return result;
            }
            catch (HttpRequestException ex)
            {
                // Ошибка соединения (нет интернета, сервер недоступен и т.д.)
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = new List<RequestPost>();
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = new List<RequestPost>();
                result.Message = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// ОТПРАВКА РЕЗУЛЬТАТОВ ЧЕРЕЗ LIS HOST: прямая MLLP передача HL7 ORU в транспорт, который ожидает этот gateway.
        /// </summary>
        public async Task<ServerResponse<bool>> SendHl7MessageAsync(byte[] hl7MessageBytes)
        {
            var result = new ServerResponse<bool>();

            // Empty input is rejected before any network work is done.
            if (hl7MessageBytes == null || hl7MessageBytes.Length == 0)
            {
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = "HL7 message is null or empty";
                return result;
            }

            var targetHost = GetResultServerHost();
            var targetPort = _config.AdapterPort;
            // The port must lie in 1..65535. The host comes from AdapterHost or, failing that,
            // from the host part of ServerBaseUrl.
            if (string.IsNullOrWhiteSpace(targetHost) || targetPort <= 0 || targetPort > ushort.MaxValue)
            {
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = "AdapterHost/AdapterPort are not configured";
                return result;
            }

            try
            {
                // The order of these two steps matters. The MSH rewrite strips any MLLP framing
                // and returns bare HL7 bytes, so wrapping has to come after it. If the rewrite is
                // skipped because there is no usable MSH, the original bytes, framed or not, go on
                // to the wrapping step.
                var payload = EnsureAnalyzerIdInMsh3(hl7MessageBytes, _config.EquipmentId);
                payload = EnsureMllpWrapped(payload);

                using (var client = new TcpClient())
                {
                    var timeoutMs = _config.TimeoutMs > 0 ? _config.TimeoutMs : SkylaVb1Constants.DEFAULT_CONNECTION_TIMEOUT_MS;
                    // The connect is raced against a delay of the same timeout. On timeout the
                    // exception leaves the using block, so the TcpClient is disposed while the
                    // connect is still pending.
                    var connectTask = client.ConnectAsync(targetHost, targetPort);
                    var connectCompleted = await Task.WhenAny(connectTask, Task.Delay(timeoutMs));
                    if (connectCompleted != connectTask)
                        throw new TimeoutException($"Connect timeout ({timeoutMs} ms)");
                    await connectTask;

                    using (var stream = client.GetStream())
                    {
                        // These timeouts govern synchronous stream operations. The asynchronous
                        // ACK read is bounded separately by the timer inside ReadMllpMessageAsync.
                        stream.ReadTimeout = timeoutMs;
                        stream.WriteTimeout = timeoutMs;

                        await stream.WriteAsync(payload, 0, payload.Length);
                        await stream.FlushAsync();

                        // An empty array means the peer closed the connection before sending any
                        // bytes.
                        var ackBytes = await ReadMllpMessageAsync(stream, timeoutMs);
                        if (ackBytes == null || ackBytes.Length == 0)
                        {
                            result.IsSuccess = false;
                            result.StatusCode = 0;
                            result.Data = false;
                            result.Message = "ACK not received";
                            return result;
                        }

                        // A reply without an MSA segment, or with an empty MSA-1, is treated as
                        // unparseable.
                        var ack = ParseAck(ackBytes);
                        if (ack == null || string.IsNullOrWhiteSpace(ack.Status))
                        {
                            result.IsSuccess = false;
                            result.StatusCode = 0;
                            result.Data = false;
                            result.Message = "Failed to parse ACK";
                            return result;
                        }

                        // "AA" is the HL7 Application Accept code, compared case-insensitively.
                        // The codes 200 and 400 are set here to mirror HTTP success and failure.
                        // Any other code, for example AE or AR, yields 400 with the MSA-3 text or,
                        // if that is empty, the raw status.
                        if (string.Equals(ack.Status, "AA", StringComparison.OrdinalIgnoreCase))
                        {
                            result.IsSuccess = true;
                            result.StatusCode = 200;
                            result.Data = true;
                            result.Message = ack.Message;
                            return result;
                        }

                        result.IsSuccess = false;
                        result.StatusCode = 400;
                        result.Data = false;
                        result.Message = !string.IsNullOrWhiteSpace(ack.Message)
                            ? ack.Message
                            : $"ACK status: {ack.Status}";
                        return result;
                    }
                }
            }
            catch (TimeoutException ex)
            {
                // Only the connect race throws TimeoutException here.
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = ex.Message;
                return result;
            }
            catch (OperationCanceledException)
            {
                // ReadMllpMessageAsync throws this when the whole ACK does not arrive in time.
                // TaskCanceledException derives from it and is caught here too.
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = "Timeout waiting ACK";
                return result;
            }
            catch (SocketException ex)
            {
                // Socket failures such as a refused connection or an unreachable host report the
                // socket error text.
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.StatusCode = 0;
                result.Data = false;
                result.Message = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Input already framed, meaning it starts with 0x0B and ends with 0x1C 0x0D, is returned
        /// unchanged. Otherwise 0x0B is prepended, a final segment CR is added if missing, and then
        /// 0x1C 0x0D follows. For example, "MSH|...\r" becomes 0x0B + bytes + 0x1C 0x0D, while
        /// "MSH|..." with no trailing CR becomes 0x0B + bytes + 0x0D 0x1C 0x0D.
        /// </summary>
        private static byte[] EnsureMllpWrapped(byte[] hl7MessageBytes)
        {
            if (hl7MessageBytes == null || hl7MessageBytes.Length == 0) return hl7MessageBytes;
            var startsWithStart = hl7MessageBytes[0] == MLLP_START;
            var endsWithTrailer = hl7MessageBytes.Length >= 2 &&
                                  hl7MessageBytes[hl7MessageBytes.Length - 2] == MLLP_END &&
                                  hl7MessageBytes[hl7MessageBytes.Length - 1] == MLLP_CR;

            if (startsWithStart && endsWithTrailer) return hl7MessageBytes;

            var wrapped = new List<byte>(hl7MessageBytes.Length + 3);
            wrapped.Add(MLLP_START);
            wrapped.AddRange(hl7MessageBytes);
            if (hl7MessageBytes[hl7MessageBytes.Length - 1] != MLLP_CR)
                wrapped.Add(MLLP_CR);
            wrapped.Add(MLLP_END);
            wrapped.Add(MLLP_CR);
            return wrapped.ToArray();
        }

        /// <summary>
        /// Splitting MSH on '|' puts "MSH" in parts[0] and the encoding characters (MSH-2) in
        /// parts[1], because MSH-1 is the separator itself. That makes parts[2] the MSH-3 field.
        /// For example, "MSH|^~\&amp;|VB1|LAB" has "VB1" replaced by the id. The result is unframed
        /// UTF-8, with CR or LF line breaks normalised to single CRs, blank lines dropped and a
        /// trailing CR added. If the first segment is not MSH or has fewer than three fields, the
        /// input is returned untouched.
        /// </summary>
        private static byte[] EnsureAnalyzerIdInMsh3(byte[] hl7MessageBytes, string analyzerId)
        {
            if (hl7MessageBytes == null || hl7MessageBytes.Length == 0 || string.IsNullOrWhiteSpace(analyzerId))
                return hl7MessageBytes;

            var payload = RemoveMllpWrapper(hl7MessageBytes);
            var segments = payload.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0 || !segments[0].StartsWith("MSH|", StringComparison.Ordinal))
                return hl7MessageBytes;

            var parts = segments[0].Split('|');
            if (parts.Length < 3) return hl7MessageBytes;

            parts[2] = analyzerId;
            segments[0] = string.Join("|", parts);
            var normalizedPayload = string.Join("\r", segments) + "\r";
            return Encoding.UTF8.GetBytes(normalizedPayload);
        }

        /// <summary>
        /// The leading 0x0B and the trailing 0x1C 0x0D are stripped independently, so a half-framed
        /// message still loses whatever framing it has. For example, [0x0B,'A',0x1C,0x0D] decodes
        /// to "A", and a lone [0x0B] gives an empty string.
        /// </summary>
        private static string RemoveMllpWrapper(byte[] message)
        {
            if (message == null || message.Length == 0) return string.Empty;

            var start = 0;
            var end = message.Length;

            if (message[0] == MLLP_START)
                start = 1;

            if (end >= 2 && message[end - 2] == MLLP_END && message[end - 1] == MLLP_CR)
                end -= 2;

            if (end <= start) return string.Empty;
            return Encoding.UTF8.GetString(message, start, end - start);
        }

        /// <summary>
        /// One token source is created for the whole call, so timeoutMs limits the complete ACK and
        /// not each chunk. Reading stops when the peer closes the connection, in which case
        /// whatever arrived is returned and may be empty, or when the framing trailer is seen. A
        /// timeout throws OperationCanceledException.
        /// </summary>
        private static async Task<byte[]> ReadMllpMessageAsync(NetworkStream stream, int timeoutMs)
        {
            using (var cts = new CancellationTokenSource(timeoutMs))
            using (var ms = new System.IO.MemoryStream())
            {
                var buffer = new byte[1024];
                // NetworkStream не отменяет начатое чтение по токену: чтение ограничивает ожидание до таймаута
                var timeout = Task.Delay(Timeout.Infinite, cts.Token);
                while (true)
                {
                    var readTask = stream.ReadAsync(buffer, 0, buffer.Length, cts.Token);
                    if (await Task.WhenAny(readTask, timeout) != readTask)
                        throw new OperationCanceledException(cts.Token);
                    var bytesRead = await readTask;
                    if (bytesRead == 0) break;

                    ms.Write(buffer, 0, bytesRead);
                    // The trailer is recognised only when 0x1C 0x0D are the last two bytes
                    // received so far. GetBuffer avoids a copy, but its array can be longer than
                    // the data, so indexing uses ms.Length and not the array length.
                    if (ms.Length >= 2)
                    {
                        var data = ms.GetBuffer();
                        var len = (int)ms.Length;
                        if (data[len - 2] == MLLP_END && data[len - 1] == MLLP_CR)
                            break;
                    }
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// The first MSA segment is used: parts[1] is MSA-1, the acknowledgment code, and parts[3]
        /// is MSA-3, the text message. MSA-2 is not read. For example, "MSA|AE|123|Bad OBX" gives
        /// status "AE" and message "Bad OBX". Without an MSA segment, or on any exception, null is
        /// returned.
        /// </summary>
        private static AckInfo ParseAck(byte[] ackBytes)
        {
            try
            {
                var payload = RemoveMllpWrapper(ackBytes);
                var segments = payload.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var segment in segments)
                {
                    if (!segment.StartsWith("MSA|", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var parts = segment.Split('|');
                    var status = parts.Length > 1 ? parts[1] : null;
                    var message = parts.Length > 3 ? parts[3] : null;
                    return new AckInfo(status, message);
                }
            }
            catch
            {
                // Ignore malformed ACK.
            }

            return null;
        }

        /// <summary>
        /// Immutable pair of the acknowledgment code and text taken from one MSA segment.
        /// </summary>
        private sealed class AckInfo
        {
            public AckInfo(string status, string message)
            {
                Status = status;
                Message = message;
            }

            public string Status { get; private set; }
            public string Message { get; private set; }
        }

        private string GetResultServerHost()
        {
            if (!string.IsNullOrWhiteSpace(_config.AdapterHost))
                return _config.AdapterHost;

            if (string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
                return null;

            if (Uri.TryCreate(_config.ServerBaseUrl, UriKind.Absolute, out var uri))
                return uri.Host;

            return null;
        }

        /// <summary>
        /// Each JSON key maps to a string property, and missing or null values become "" through
        /// GetString. uritId is accepted as a number or a numeric string; if it does not parse as a
        /// long, UritId keeps its default. The HL7 fallbacks below run only after the JSON fields
        /// have been read, and only for values that are still empty.
        /// </summary>
        private static RequestPost ParseOrder(Dictionary<string, object> orderDict)
        {
            var order = new RequestPost
            {
                Version = GetString(orderDict, "version"),
                Uuid = GetString(orderDict, "uuid"),
                RequestDate = GetString(orderDict, "requestDate"),
                NameOfAnimal = GetString(orderDict, "nameOfAnimal"),
                NameOfOwner = GetString(orderDict, "nameOfOwner"),
                Status = GetString(orderDict, "status"),
                BirthDate = GetString(orderDict, "birthDate"),
                Gender = GetString(orderDict, "gender"),
                Age = GetString(orderDict, "age"),
                Weight = GetString(orderDict, "weight"),
                Hl7Message = GetString(orderDict, "hl7Message"),
                KindOfAnimal = GetString(orderDict, "kindOfAnimal"),
                ResearchRequest = new List<string>()
            };

            if (orderDict.ContainsKey("uritId") && orderDict["uritId"] != null)
            {
                if (long.TryParse(orderDict["uritId"].ToString(), out var id))
                    order.UritId = id;
            }

            // Parse researchRequest array of codes
            if (orderDict.ContainsKey("researchRequest") && orderDict["researchRequest"] != null)
            {
                var reqObj = orderDict["researchRequest"];
                // A string is also IEnumerable (of chars). It is excluded so that "ABC" does not
                // become three codes; a plain string value is therefore ignored. A null element is
                // added as "".
                if (reqObj is System.Collections.IEnumerable enumerable && !(reqObj is string))
                {
                    foreach (var item in enumerable)
                        order.ResearchRequest.Add(item?.ToString() ?? "");
                }
            }

            // If codes are missing, try reading analyzer codes from OBR-4 in HL7 message.
            if (order.ResearchRequest.Count == 0 && !string.IsNullOrWhiteSpace(order.Hl7Message))
            {
                // The fallback runs only when the JSON supplied no codes at all, including the
                // case where it supplied an empty array.
                var codes = ExtractCodesFromObr4(order.Hl7Message);
                foreach (var code in codes)
                    order.ResearchRequest.Add(code);
            }

            // If animal name is missing, derive it from HL7 PID-5.
            if (string.IsNullOrWhiteSpace(order.NameOfAnimal) && !string.IsNullOrWhiteSpace(order.Hl7Message))
            {
                var nameFromHl7 = ExtractPid5Name(order.Hl7Message);
                if (!string.IsNullOrWhiteSpace(nameFromHl7))
                    order.NameOfAnimal = nameFromHl7;
            }

            return order;
        }

        /// <summary>
        /// A missing key and a null value both read as "", so callers test with IsNullOrWhiteSpace
        /// rather than for null.
        /// </summary>
        private static string GetString(Dictionary<string, object> dict, string key)
        {
            return dict.ContainsKey(key) ? (dict[key]?.ToString() ?? "") : "";
        }

        /// <summary>
        /// Only the first OBR segment with a non-blank OBR-4 is used. parts[4] is OBR-4 because
        /// parts[0] holds "OBR". The field is split on the '^' component separator with blanks
        /// removed, so "OBR|1|A|B|CHEM^ HEM ^" yields ["CHEM","HEM"]. Separators are fixed and not
        /// read from MSH-2.
        /// </summary>
        private static List<string> ExtractCodesFromObr4(string hl7Message)
        {
            var codes = new List<string>();
            if (string.IsNullOrWhiteSpace(hl7Message)) return codes;

            var segments = hl7Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var segment in segments)
            {
                if (!segment.StartsWith("OBR|", StringComparison.OrdinalIgnoreCase))
                    continue;

                var parts = segment.Split('|');
                if (parts.Length <= 4 || string.IsNullOrWhiteSpace(parts[4]))
                    continue;

                var analyzersField = parts[4].Trim();
                var codesInField = analyzersField.Split('^');
                foreach (var code in codesInField)
                {
                    var normalized = code.Trim();
                    if (!string.IsNullOrEmpty(normalized))
                        codes.Add(normalized);
                }
                break;
            }

            return codes;
        }

        /// <summary>
        /// Returns the first component of PID-5 from the first PID segment. For example,
        /// "PID|1||123||Rex^Smith" gives "Rex". The leading 0x0B is dropped from the message and
        /// from each segment, so framed text still matches "PID|". A PID segment with five or fewer
        /// fields ends the search with "".
        /// </summary>
        private static string ExtractPid5Name(string hl7Message)
        {
            if (string.IsNullOrWhiteSpace(hl7Message)) return "";

            var payload = hl7Message;
            if (payload.Length > 0 && payload[0] == MLLP_START)
                payload = payload.Substring(1);

            var segments = payload.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var segment in segments)
            {
                var cleaned = segment;
                if (cleaned.Length > 0 && cleaned[0] == MLLP_START)
                    cleaned = cleaned.Substring(1);
                if (!cleaned.StartsWith("PID|", StringComparison.OrdinalIgnoreCase))
                    continue;

                var parts = cleaned.Split('|');
                if (parts.Length <= 5) return "";

                var field = parts[5] ?? "";
                var comp = field.IndexOf('^');
                var rawName = comp < 0 ? field : field.Substring(0, comp);
                return rawName.Trim();
            }

            return "";
        }

        /// <summary>
        /// The transport shares this HttpClient, and with it the auth header and timeout. Once this
        /// client is disposed, the transport can no longer send requests.
        /// </summary>
        internal IClientNotificationTransport CreateNotificationTransport()
        {
            return new ClientNotificationTransport(_httpClient, _baseUrl);
        }

        public void Dispose()
        {
            // Dispose releases only the shared HttpClient. Each TCP connection is already closed
            // by its using block inside SendHl7MessageAsync.
            _httpClient?.Dispose();
        }
    }
}
