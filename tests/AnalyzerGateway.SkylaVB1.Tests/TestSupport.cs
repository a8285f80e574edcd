/*
 * Shared helpers for the test assembly: free loopback ports, unique temp directories, a settings
 * file for MainForm, and opening and closing the main window. It also holds a local MLLP listener,
 * a local HTTP stub and the single Windows Forms thread that every UI call is marshalled onto.
 * Tests run one at a time, so the shared UI thread and the settings file next to the assembly are
 * never used by two tests at once.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnalyzerGateway.SkylaVB1.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// Binds port 0 so the OS picks a free loopback port, reads it back and releases it for the
        /// caller to bind.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call gets a new
            // directory.
            var dir = Path.Combine(Path.GetTempPath(), "skylavb1-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes the program's settings file next to the test assembly (MainForm reads it from there); returns its path.</summary>
        public static string WriteConfig(int adapterPort, int analyzerPort)
        {
            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "skylavb1_config.json");
            // ServerBaseUrl points at a free port where nothing listens. DatabasePath goes through
            // JavaScriptSerializer so the backslashes of a Windows path are escaped as JSON
            // requires. Notifications are off.
            File.WriteAllText(configPath, "{\"EquipmentId\":\"SKYLA01\",\"AdapterHost\":\"127.0.0.1\",\"AdapterPort\":" + adapterPort +
                ",\"AnalyzerPort\":" + analyzerPort + ",\"ServerBaseUrl\":\"http://127.0.0.1:" + FreePort() +
                "\",\"DatabasePath\":" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(Path.Combine(TempDir(), "skylavb1.db")) +
                ",\"PollingIntervalSeconds\":300,\"LogRetentionDays\":90,\"NotificationsEnabled\":false,\"NotificationsPollingIntervalSeconds\":60}");
            return configPath;
        }

        /// <summary>Starts the program's main window on the UI thread, as Program does.</summary>
        public static MainForm StartMainForm() => UiThread.Run(() =>
        {
            // Created on the UI thread, so the form's handle and message loop belong to that
            // thread.
            var mainForm = new MainForm();
            mainForm.Show();
            return mainForm;
        });

        /// <summary>Closes any settings dialog left open and then the main window for real (not to the tray).</summary>
        public static void CloseMainForm(MainForm form) => form.Invoke(new Action(() =>
        {
            // ToList copies first, because closing a form removes it from OpenForms while it is
            // being enumerated.
            foreach (var dialog in Application.OpenForms.OfType<SettingsForm>().ToList())
                dialog.Close();
            // Must be set before Close.
            typeof(MainForm).GetField("_isClosing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(form, true);
            form.Close();
        }));

        public static async Task<T> WithTimeout<T>(Task<T> task, int ms = 10000)
        {
            // WhenAny finishes with whichever task completes first. If the delay wins, the
            // assertion fails with "timed out" while the task keeps running. Otherwise awaiting
            // the task returns its value or rethrows its exception.
            Assert.True(await Task.WhenAny(task, Task.Delay(ms)) == task, "timed out");
            return await task;
        }
    }

    /// <summary>MLLP listener on 127.0.0.1: records each HL7 message and answers with the ACK that <c>reply</c> builds.</summary>
    internal sealed class MllpListener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS assign the port, which is read back into Port.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();
        public int Port { get; }

        public MllpListener(Func<string, string> reply)
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // Serves one connection at a time and reads one message per connection.
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    // Stop in Dispose makes the pending accept throw, which ends the loop.
                    try { client = await _listener.AcceptTcpClientAsync(); }
                    catch { return; }
                    using (client)
                    {
                        var stream = client.GetStream();
                        var message = new MemoryStream();
                        int b;
                        // Collects bytes up to the 0x1C end block or the end of the stream,
                        // skipping 0x0B start-block bytes. For example, 0x0B A B 0x1C 0x0D records
                        // "AB".
                        while ((b = stream.ReadByte()) >= 0 && b != 0x1C)
                            if (b != 0x0B) message.WriteByte((byte)b);
                        if (message.Length == 0) continue; // a bare connect (AdapterMonitor's probe)
                        // Consumes the byte that follows 0x1C, the trailing carriage return of the
                        // MLLP frame.
                        stream.ReadByte();
                        var text = Encoding.UTF8.GetString(message.ToArray());
                        Received.Add(text);
                        var ack = reply(text);
                        // A null reply means the message is recorded but not answered.
                        if (ack == null) continue;
                        var bytes = Encoding.UTF8.GetBytes("\x0b" + ack + "\x1c\r");
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            });
        }

        public void Dispose() => _listener.Stop();
    }

    /// <summary>HTTP server on 127.0.0.1: <c>handle</c> maps the request's path and query to a status code and a JSON body.</summary>
    internal sealed class HttpStub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public string BaseUrl { get; }
        public BlockingCollection<string> Requests { get; } = new BlockingCollection<string>();

        public HttpStub(Func<string, (int Status, string Body)> handle)
        {
            BaseUrl = $"http://127.0.0.1:{TestSupport.FreePort()}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(() =>
            {
                // GetContext throws once Stop has been called, and the catch ends the loop.
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch { return; }
                    // Recorded before the handler runs, so a test can take the request from
                    // Requests even if the handler throws.
                    Requests.Add(context.Request.Url.PathAndQuery);
                    var (status, body) = handle(context.Request.Url.PathAndQuery);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    // Closing the response sends it to the client.
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            // The guard makes a second Dispose a no-op. WorkflowTests stops the stub inside a test
            // and disposes it again afterwards.
            if (_listener.IsListening) _listener.Stop();
        }
    }

    /// <summary>
    /// The one Windows Forms thread of the test run, as the program has one: under Mono, async continuations
    /// of every form go to the first thread that used Windows Forms.
    /// </summary>
    internal static class UiThread
    {
        /// <summary>
        /// Built on first use: a background STA thread creates a control, forces its handle with
        /// CreateControl and then pumps messages with Application.Run. The caller waits on the
        /// event until the handle exists, so Invoke works from the start.
        /// </summary>
        private static readonly Lazy<Control> Invoker = new Lazy<Control>(() =>
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return control;
        });

        /// <summary>
        /// Control.Invoke runs func synchronously on the UI thread and returns its result as
        /// object, which is cast back to T.
        /// </summary>
        public static T Run<T>(Func<T> func) => (T)Invoker.Value.Invoke(func);
    }
}
