/*
 * Delivers one analysis result to the adapter over MLLP and turns the reply into a SendResult.
 * SendResultAsync builds the HL7 bytes with Hl7MessageBuilder, frames them, connects, writes,
 * reads until the end-of-block byte and passes the text to ParseAck. The connect and the read are
 * each bounded by TimeoutMs, or by 30 seconds when that is zero or negative. Any exception,
 * including those timeouts, is not thrown but becomes a failed result with status Error and the
 * exception message.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>
    /// Отправляет ORU^R01 по MLLP в адаптер (AdapterHost:AdapterPort) и разбирает его ACK (сегмент MSA).
    /// </summary>
    public class RemoteAdapterClient : IRemoteAdapterClient, IDisposable
    {
        private const byte MLLP_START = 0x0B;
        private const byte MLLP_END = 0x1C;
        private const byte MLLP_CR = 0x0D;

        private readonly AdapterConfiguration _config;

        public RemoteAdapterClient(AdapterConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public async Task<SendResult> SendResultAsync(AnalysisResult result, string iid)
        {
            var timeoutMs = _config.TimeoutMs > 0 ? _config.TimeoutMs : 30000;
            try
            {
                // The order link argument is null, so OBR-2 is left empty.
                var hl7 = Hl7MessageBuilder.BuildHl7Message(result, result.SpecimenId, _config.EquipmentId, result.Uuid, null, iid);
                // The frame is the start byte, the message, then the end byte and a carriage
                // return, so a 200-byte message yields a 203-byte payload.
                var payload = new byte[hl7.Length + 3];
                payload[0] = MLLP_START;
                Array.Copy(hl7, 0, payload, 1, hl7.Length);
                payload[payload.Length - 2] = MLLP_END;
                payload[payload.Length - 1] = MLLP_CR;

                using (var client = new TcpClient())
                {
                    var connectTask = client.ConnectAsync(_config.AdapterHost, _config.AdapterPort);
                    if (await Task.WhenAny(connectTask, Task.Delay(timeoutMs)) != connectTask)
                        throw new TimeoutException($"Connect timeout ({timeoutMs} ms)");
                    await connectTask;

                    var stream = client.GetStream();
                    await stream.WriteAsync(payload, 0, payload.Length);

                    var ack = new MemoryStream();
                    async Task ReadAckAsync()
                    {
                        var buffer = new byte[1024];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            ack.Write(buffer, 0, read);
                            // Reading stops at the first chunk that contains the end byte, or when
                            // the peer closes the connection.
                            if (Array.IndexOf(buffer, MLLP_END, 0, read) >= 0)
                                break;
                        }
                    }
                    // The network stream ignores cancellation tokens on .NET Framework: the wait below bounds the read
                    var readTask = ReadAckAsync();
                    if (await Task.WhenAny(readTask, Task.Delay(timeoutMs)) != readTask)
                        throw new TimeoutException($"ACK timeout ({timeoutMs} ms)");
                    await readTask;

                    // Framing bytes and line breaks are trimmed from both ends before parsing.
                    return ParseAck(Encoding.UTF8.GetString(ack.ToArray()).Trim((char)MLLP_START, (char)MLLP_END, '\r', '\n'));
                }
            }
            catch (Exception ex)
            {
                return new SendResult { Success = false, Status = AckStatus.Error, Message = ex.Message };
            }
        }

        /// <summary>
        /// Only the first segment that starts with MSA| decides the result; all other segments are
        /// ignored.
        /// </summary>
        private static SendResult ParseAck(string ackText)
        {
            foreach (var segment in ackText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!segment.StartsWith("MSA|", StringComparison.Ordinal))
                    continue;
                var fields = segment.Split('|');
                var code = fields.Length > 1 ? fields[1] : "";
                // AA means accepted, AE and AR mean rejected, and any other or missing code is an
                // error. For example, MSA|AR|42 gives Rejected, AckControlId 42 and Message AR,
                // because MSA-3 is absent.
                var status = code == "AA" ? AckStatus.Accepted
                    : code == "AE" || code == "AR" ? AckStatus.Rejected
                    : AckStatus.Error;
                return new SendResult
                {
                    Success = status == AckStatus.Accepted,
                    Status = status,
                    AckControlId = fields.Length > 2 ? fields[2] : null,
                    Message = fields.Length > 3 && fields[3].Length > 0 ? fields[3] : code,
                    RawAck = ackText
                };
            }
            // Reached when the reply is empty or has no MSA segment.
            return new SendResult { Success = false, Status = AckStatus.Error, Message = "ACK not received or not parsed", RawAck = ackText };
        }

        public void Dispose()
        {
        }
    }
}
