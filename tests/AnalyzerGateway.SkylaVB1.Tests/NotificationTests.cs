/*
 * Exercises the client notification pipeline against a local HTTP stub whose handler, NextAfter,
 * serves notification ids 1 and 2 and then an empty result. The polling test shares one SQLite
 * database across two polling services. The first service must fetch and store both notifications,
 * write a line for each and signal a refresh. The second service must resume after the last stored
 * id without storing anything again, and its history dialog must mark every notification read. The
 * transport test checks that an empty result gives null and that a failing status throws with the
 * server's message.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AnalyzerGateway.SkylaVB1.Configuration;
using AnalyzerGateway.SkylaVB1.Data;
using EasyAnalyzerGateway.ClientNotifications.Api;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.ClientNotifications.Logging;
using EasyAnalyzerGateway.ClientNotifications.Services;
using Xunit;

namespace AnalyzerGateway.SkylaVB1.Tests
{
    public class NotificationTests
    {
        /// <summary>
        /// Reads the number between "after=" and the next '&amp;' and answers with the following
        /// id, or with a null result once two notifications exist. For example,
        /// "...?after=1&amp;version=..." gives id 2 with title T2 and message M2. The path must
        /// contain "after=", or the [1] index throws.
        /// </summary>
        private static (int, string) NextAfter(string pathAndQuery)
        {
            var after = int.Parse(pathAndQuery.Split(new[] { "after=" }, StringSplitOptions.None)[1].Split('&')[0]);
            return after < 2
                ? (200, $"{{\"result\": {{\"id\": {after + 1}, \"title\": \"T{after + 1}\", \"message\": \"M{after + 1}\", \"createdAt\": \"2026-12-0{after + 1}T10:00:00\"}}}}")
                : (200, "{\"result\": null}");
        }

        [Fact]
        public void Polling_StoresEachNotificationOnceCountsUnreadAndHistoryMarksThemRead()
        {
            using (var server = new HttpStub(NextAfter))
            {
                var config = new SkylaVb1Configuration { NotificationsEnabled = true, NotificationsPollingIntervalSeconds = 15 };
                var database = new SkylaVb1DatabaseManager(Path.Combine(TestSupport.TempDir(), "skylavb1.db"));
                database.InitializeDatabase();
                var repository = new ClientNotificationRepository(database, "skylavb1");
                var transport = new ClientNotificationTransport(new HttpClient(), server.BaseUrl);
                var log = new DelegateClientNotificationLog(w => { }, (m, ex, c) => { });
                var lines = new ConcurrentQueue<string>();
                // Starts at zero, and each refresh callback releases it once, so the Wait below
                // only succeeds after the service has signalled a refresh.
                var refreshed = new SemaphoreSlim(0);

                // The version provider feeds the version query parameter, lines.Enqueue receives
                // each printed notification line, and the last delegate releases the refresh
                // semaphore.
                using (var polling = new ClientNotificationPollingService(config, transport, repository, log, null, null, () => "1.4.1", lines.Enqueue, () => refreshed.Release()))
                {
                    polling.Start();
                    Assert.True(refreshed.Wait(10000));
                    // Both lines must already be present when the first refresh signal arrives.
                    Assert.Equal(new[] { "[Уведомление] T1: M1", "[Уведомление] T2: M2" }, lines);
                    Assert.Equal(2, repository.CountPendingVisualUnread());
                    // GetConsumingEnumerable blocks until three requests have been recorded, in
                    // arrival order. The third request, after=2, gets the null result.
                    Assert.Equal(new[] { "/api/notifications/next?after=0&version=1.4.1", "/api/notifications/next?after=1&version=1.4.1", "/api/notifications/next?after=2&version=1.4.1" }, server.Requests.GetConsumingEnumerable().Take(3));
                }

                // A restart asks only after the last stored id and stores nothing twice
                using (var polling = new ClientNotificationPollingService(config, transport, new ClientNotificationRepository(database, "skylavb1"), log, null, null, () => "1.4.1", lines.Enqueue, () => refreshed.Release()))
                {
                    polling.Start();
                    // Takes the first request of the restarted service within 10 s. It must start
                    // at after=2, the highest id already in the database.
                    Assert.True(server.Requests.TryTake(out var request, 10000));
                    Assert.Equal("/api/notifications/next?after=2&version=1.4.1", request);
                    // The stub has nothing new after id 2, so no refresh may be signalled within
                    // half a second.
                    Assert.False(refreshed.Wait(500));

                    // The history dialog marks everything read
                    Task.Run(async () =>
                    {
                        while (Application.OpenForms.Count == 0) await Task.Delay(50);
                        // The history dialog occupies the UI thread until it closes, so this
                        // background task waits for any open form and closes it through
                        // BeginInvoke on that form's own thread.
                        var dialog = Application.OpenForms[0];
                        dialog.BeginInvoke(new Action(dialog.Close));
                    });
                    // ShowHistory runs on the shared UI thread. The 0 only satisfies the Func<T>
                    // that UiThread.Run takes.
                    UiThread.Run(() =>
                    {
                        polling.ShowHistory();
                        return 0;
                    });
                    // The first repository reads the same database file, so it sees the read marks
                    // written through the second service.
                    Assert.Equal(0, repository.CountPendingVisualUnread());
                    // Still two lines, so the restarted service printed nothing.
                    Assert.Equal(2, lines.Count);
                }
            }
        }

        [Fact]
        public async Task Transport_ReturnsNullWhenNothingIsNewAndThrowsOnAFailedRequest()
        {
            // Only after=5 gets a null result; every other path gets a 401 with a JSON message.
            using (var server = new HttpStub(path => path.Contains("after=5") ? (200, "{\"result\": null}") : (401, "{\"message\": \"unknown equipment id\"}")))
            {
                var transport = new ClientNotificationTransport(new HttpClient(), server.BaseUrl);

                Assert.Null(await transport.GetNextAsync(5, "1.4.1"));
                // The exception message must carry both the status code and the server's message
                // text.
                var error = await Assert.ThrowsAsync<HttpRequestException>(() => transport.GetNextAsync(0, "1.4.1"));
                Assert.Contains("401", error.Message);
                Assert.Contains("unknown equipment id", error.Message);
            }
        }
    }
}
