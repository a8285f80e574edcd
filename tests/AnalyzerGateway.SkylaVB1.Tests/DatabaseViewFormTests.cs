using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AnalyzerGateway.SkylaVB1.Configuration;
using AnalyzerGateway.SkylaVB1.Data;
using AnalyzerGateway.SkylaVB1.Models;
using EasyAnalyzerGateway.Core.Data;
using EasyAnalyzerGateway.Core.Models;
using Xunit;

namespace AnalyzerGateway.SkylaVB1.Tests
{
    public class DatabaseViewFormTests
    {
        /// <summary>
        /// Controls are read by private field name, so renaming a field in the form breaks these
        /// tests only at run time.
        /// </summary>
        private static T Field<T>(DatabaseViewForm form, string name) =>
            (T)typeof(DatabaseViewForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        [Fact]
        public void ShowsStoredResultsAndPagesThroughOrders()
        {
            var database = new SkylaVb1DatabaseManager(Path.Combine(TestSupport.TempDir(), "skylavb1.db"));
            database.InitializeDatabase();
            var results = new AnalysisResultRepository(database);
            var orders = new OrderRepository(database);
            // The HL7 text uses CR between segments. The form must show them as separate lines, as
            // the Environment.NewLine assertion below checks.
            results.SaveAnalysisResultAsync(new AnalysisResult { SpecimenId = "1001", AnalysisDateTime = new DateTime(2026, 12, 9, 10, 11, 12) }, null, "SKYLA01", "H|\\^&\nL|1|N\n", "MSH|^~\\&|SKYLA01\rPID|1||uuid-1\r", null).Wait();
            // 25 orders on pages of 20 give two pages: 20 rows, then 5.
            for (int i = 1; i <= 25; i++)
                orders.SaveOrderAsync(new RequestPost { UritId = i, Uuid = "uuid-" + i }).Wait();

            var form = UiThread.Run(() =>
            {
                var view = new DatabaseViewForm(results, new SkylaVb1Configuration(), orders);
                view.Show();
                return view;
            });
            try
            {
                Func<string, int> count = name => UiThread.Run(() => Field<ListView>(form, name).Items.Count);
                // The form loads its lists asynchronously, so the statistics label is awaited
                // before any rows are counted.
                Assert.True(SpinWait.SpinUntil(() => UiThread.Run(() => Field<Label>(form, "lblOrdersStatistics").Text) == "Всего: 25   NEW: 25   SENT: 0   ACKED: 0   ERROR: 0", 10000));
                Assert.Equal(20, count("lvOrders"));
                Assert.Equal(1, count("lvResults"));
                // This is a layout check on the results splitter. It allows 10 pixels either side
                // of 250.
                Assert.InRange(UiThread.Run(() => ((SplitContainer)((TabControl)form.Controls[0]).TabPages[0].Controls[0]).SplitterDistance), 240, 260);

                var hl7 = UiThread.Run(() =>
                {
                    // The HL7 box must be filled by the time Selected returns, because the text is
                    // read in the same UI call.
                    Field<ListView>(form, "lvResults").Items[0].Selected = true;
                    var text = Field<TextBox>(form, "txtHl7Message").Text;
                    ((TabControl)form.Controls[0]).SelectedIndex = 1;
                    Field<Button>(form, "btnNextPage").PerformClick();
                    return text;
                });
                Assert.Equal("MSH|^~\\&|SKYLA01" + Environment.NewLine + "PID|1||uuid-1" + Environment.NewLine, hl7);
                Assert.True(SpinWait.SpinUntil(() => UiThread.Run(() => Field<Label>(form, "lblOrdersPage").Text) == "Страница 2 из 2", 10000));
                Assert.Equal(5, count("lvOrders"));
            }
            finally
            {
                // The form was created on the UI thread and must be closed there.
                UiThread.Run(() =>
                {
                    form.Close();
                    return 0;
                });
            }
        }
    }
}
