/*
 * Drives the manager's forms inside the test process. The first test runs the assembly's entry
 * point and closes its windows from a timer. The others show a form, reach its private controls
 * through FormWatcher.Field, then change them or click them. The licence test points the UrlApi
 * setting at a local listener that never answers, then checks the validation messages and that no
 * connection was made. Settings changed here are reloaded afterwards, so later tests see the saved
 * values.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Windows.Forms;
using GarneLix.ThinkHighlight.Manager;
using GarneLix.ThinkHighlight.Manager.Controls;
using GarneLix.ThinkHighlight.Manager.Properties;
using Xunit;

namespace ThinkHighlight.Tests
{
    public class ManagerTests
    {
        [Fact]
        public void StartOpensTheMainWindowWithTheConnectDialogInFront()
        {
            // Captured by the timer so that the window title can still be checked after the
            // message loop has ended.
            FormMain main = null;
            var connectShownModal = false;
            // The main window is closed only once its Load, which shows the dialog, has returned.
            var closer = new Timer { Interval = 50 };
            // A Windows Forms timer ticks on the thread that created it, which is the test thread
            // whose message loop the entry point runs, so it can read OpenForms and close the
            // window directly.
            closer.Tick += (sender, e) =>
            {
                main = Application.OpenForms.OfType<FormMain>().SingleOrDefault();
                // All three must hold: the watcher has set the flag, the main window is visible,
                // and no FormConnect is still open.
                if (connectShownModal && main != null && main.Visible && !Application.OpenForms.OfType<FormConnect>().Any())
                {
                    closer.Stop();
                    main.Close();
                }
            };
            closer.Start();
            using (new FormWatcher().On<FormConnect>(connect =>
            {
                // Modal is true only for a form shown with ShowDialog, and the main window must
                // already be open for the dialog to count as in front of it.
                connectShownModal = connect.Modal && Application.OpenForms.OfType<FormMain>().Any();
                connect.Close();
            }))
            {
                // Runs the program's entry method, which blocks in its message loop until the main
                // window closes; both timers tick during that call.
                typeof(FormMain).Assembly.EntryPoint.Invoke(null, null);
            }
            closer.Dispose();

            Assert.True(connectShownModal);
            Assert.Equal("ThinkHighlight for SQL Server Manager", main.Text);
        }

        [Fact]
        public void ConnectDialogSwitchesUserAndPasswordWithTheAuthentication()
        {
            using (var form = new FormConnect(new SqlConnection()))
            {
                form.Show();
                var authentication = FormWatcher.Field<ComboBox>(form, "comboBoxAuthentication");
                var user = FormWatcher.Field<ComboBox>(form, "comboBoxUsername");
                var password = FormWatcher.Field<SecureTextBox>(form, "textBoxPassword");

                // At the default index 0, the user box shows the current Windows account and both
                // boxes are locked.
                Assert.Equal(WindowsIdentity.GetCurrent().Name, user.Text);
                Assert.False(user.Enabled || password.Enabled);

                // Index 1 empties the user name and unlocks both boxes for typing.
                authentication.SelectedIndex = 1;
                Assert.Equal(string.Empty, user.Text);
                Assert.True(user.Enabled && password.Enabled);

                password.Text = "secret";
                // Switching back restores the Windows account and clears the password, both its
                // Text and its SecureText buffer.
                authentication.SelectedIndex = 0;
                Assert.Equal(WindowsIdentity.GetCurrent().Name, user.Text);
                Assert.Equal(string.Empty, password.Text);
                Assert.Equal(0, password.SecureText.Length);
                Assert.False(user.Enabled || password.Enabled);
            }
        }

        [Fact]
        public void LicenseFormListsEveryFailedCheckAndSendsNothing()
        {
            // Port 0 lets the OS pick a free port; the listener accepts nothing, so Pending shows
            // whether any request was attempted.
            var service = new TcpListener(IPAddress.Loopback, 0);
            service.Start();
            Settings.Default["UrlApi"] = "http://127.0.0.1:" + ((IPEndPoint)service.LocalEndpoint).Port + "/";
            try
            {
                using (var form = new FormLicense(null, Guid.NewGuid()))
                using (var watcher = new FormWatcher())
                {
                    form.Show();
                    // The expected box names four failures, one per line, for these inputs: the
                    // last name is never set, the email has no dot after the at sign, the
                    // organisation is one letter padded with spaces, and the key's last character
                    // is not a hexadecimal digit.
                    FormWatcher.Field<ComboBox>(form, "comboBoxLicense").SelectedIndex = 1; // Purchased License
                    FormWatcher.Field<TextBox>(form, "textBoxFirstName").Text = "Ann";
                    FormWatcher.Field<TextBox>(form, "textBoxEmail").Text = "ann@example";
                    FormWatcher.Field<TextBox>(form, "textBoxOrganization").Text = " A ";
                    FormWatcher.Field<TextBox>(form, "textBoxProductKey").Text = "0123456789abcdef0123456789abcdeg";

                    FormWatcher.Field<Button>(form, "buttonActivate").PerformClick();

                    Assert.Equal(new[] { "Please enter your full name\nPlease enter your valid email address\nPlease enter your company/organization name\nPlease enter your valid product key" }, watcher.Messages);
                    // Validation stopped the click before any request, so the listener never
                    // received a connection.
                    Assert.False(service.Pending());
                }
            }
            finally
            {
                service.Stop();
                // Reload drops the in-memory UrlApi override.
                Settings.Default.Reload();
            }
        }
    }
}
