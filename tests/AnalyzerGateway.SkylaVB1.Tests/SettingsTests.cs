/*
 * Drives the real main window and its settings dialog through reflection on private fields,
 * marshalling every UI access onto the shared UI thread. A check that fails must leave the
 * dialog's edits in place. A check that succeeds with a new analyzer port must swap the main
 * form's workflow service for a new one and clear the old one's timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AnalyzerGateway.SkylaVB1.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Reads a private instance field by name. A wrong name makes GetField return null, and the
        /// call then throws.
        /// </summary>
        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>Waits for an open form (a modal dialog included) that matches.</summary>
        private static Form WaitForForm(Func<Form, bool> match)
        {
            Form found = null;
            // Each poll reads Application.OpenForms on the UI thread, and the assignment inside
            // the lambda keeps the match. The poll gives up and fails after 10 s.
            Assert.True(SpinWait.SpinUntil(() => (found = UiThread.Run(() => Application.OpenForms.Cast<Form>().FirstOrDefault(match))) != null, 10000));
            return found;
        }

        private static void CloseMessageBox()
        {
            // The message box form is matched by its runtime type name only.
            var box = WaitForForm(f => f.GetType().Name == "MessageBoxForm");
            box.BeginInvoke(new Action(box.Close));
            // Waits until the box is really gone, so the next CloseMessageBox cannot find the same
            // one again.
            Assert.True(SpinWait.SpinUntil(() => UiThread.Run(() => !Application.OpenForms.Cast<Form>().Contains(box)), 10000));
        }

        [Fact]
        public void Settings_KeepEditsAfterAFailedCheckAndReplaceTheOrderWorkflowOnANewAnalyzerPort()
        {
            var configPath = TestSupport.WriteConfig(TestSupport.FreePort(), TestSupport.FreePort());
            var form = TestSupport.StartMainForm();
            try
            {
                // Kept for a reference comparison once the settings are applied.
                var oldWorkflow = UiThread.Run(() => Field<object>(form, "_workflowService"));
                Assert.NotNull(oldWorkflow);
                // BeginInvoke rather than Invoke, so the test thread is not held while the click
                // opens a modal dialog.
                form.BeginInvoke(new Action(() => Field<Button>(form, "btnSettings").PerformClick()));
                var settings = WaitForForm(f => f is SettingsForm);
                var newPort = TestSupport.FreePort().ToString();

                settings.BeginInvoke(new Action(() =>
                {
                    Field<TextBox>(settings, "txtAnalyzerPort").Text = newPort;
                    // "bad" must fail the equipment check and raise a message box. The assertion
                    // after it proves the new port text survived.
                    Field<TextBox>(settings, "txtEquipmentId").Text = "bad";
                    Field<Button>(settings, "btnOK").PerformClick();
                }));
                CloseMessageBox();
                Assert.Equal(newPort, UiThread.Run(() => Field<TextBox>(settings, "txtAnalyzerPort").Text));

                settings.BeginInvoke(new Action(() =>
                {
                    // Only the equipment id changes, so the port entered before the failed check
                    // is what gets applied.
                    Field<TextBox>(settings, "txtEquipmentId").Text = "SKYLA01";
                    Field<Button>(settings, "btnOK").PerformClick();
                }));
                CloseMessageBox();
                // Reference inequality means the workflow was rebuilt. The old one's _timer must
                // then be null.
                Assert.True(SpinWait.SpinUntil(() => UiThread.Run(() => Field<object>(form, "_workflowService")) != oldWorkflow, 10000));
                Assert.Null(Field<object>(oldWorkflow, "_timer"));
            }
            finally
            {
                // Runs even on failure, so no window or dialog outlives the test.
                TestSupport.CloseMainForm(form);
                File.Delete(configPath);
            }
        }
    }
}
