/*
 * Drives the manager's main window against an in-process SQL Server started for each test. Connect
 * registers a FormWatcher handler that fills in the Connect dialog, then creates and shows
 * FormMain. Each test then picks a database and runs menu handlers by name, reading results back
 * from the window's log, status bar and database combo and from the server's Catalog. Message
 * boxes are answered through the watcher's Answer delegate and recorded in its Messages. Dispose
 * closes the window, the watcher and the server, the reverse of the order they were created in.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GarneLix.ThinkHighlight.Manager;
using GarneLix.ThinkHighlight.Manager.Controls;
using StandIns.SqlServer;
using Xunit;

namespace ThinkHighlight.Tests
{
    /// <summary>
    /// The manager's database jobs through FormMain's own handlers, against the SQL Server
    /// stand-in started by each test with the login sa and the user database Docs.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        private const string Password = "Secret#1";
        private readonly Server _server = new Server(0, "sa", Password, new[] { "Docs" }, true);
        private readonly FormWatcher _watcher = new FormWatcher();
        /// <summary>
        /// Stays null until Connect runs, which is why Dispose closes it with a null-conditional.
        /// </summary>
        private FormMain _main;

        public void Dispose()
        {
            _main?.Close();
            _watcher.Dispose();
            _server.Dispose();
        }

        /// <summary>
        /// Each of these reads goes back to the window's control, so an assertion sees the value at
        /// that moment rather than one captured earlier.
        /// </summary>
        private string Log => FormWatcher.Field<TextBox>(_main, "textBoxLog").Text;
        private string Status => FormWatcher.Field<StatusStrip>(_main, "statusStrip1").Items["statusLabel"].Text;
        private ToolStripComboBox Databases => FormWatcher.Field<ToolStripComboBox>(_main, "toolStripComboBoxDatabases");

        /// <summary>
        /// Starts the manager and answers its Connect dialog with SQL Authentication; returns the
        /// dialog's inputs' enabled state after the attempt when it stayed open.
        /// </summary>
        private bool? Connect(string password = Password)
        {
            // Stays null unless the dialog is still visible after the click, so null means the
            // dialog went away on its own.
            bool? inputsEnabled = null;
            // Registered before FormMain is created and shown, so the handler is in place by the
            // time the Connect dialog appears.
            _watcher.On<FormConnect>(connect =>
            {
                // Host and port joined by a comma, the form SQL Server uses for an explicit TCP
                // port.
                FormWatcher.Field<ComboBox>(connect, "comboBoxServer").Text = "127.0.0.1," + _server.Port;
                FormWatcher.Field<ComboBox>(connect, "comboBoxAuthentication").SelectedIndex = 1;
                FormWatcher.Field<ComboBox>(connect, "comboBoxUsername").Text = "sa";
                FormWatcher.Field<SecureTextBox>(connect, "textBoxPassword").Text = password;
                // Clicked outside the watcher's tick, so that the watcher can answer a message box
                // while the dialog waits for the connection.
                connect.BeginInvoke(new Action(() =>
                {
                    FormWatcher.Field<Button>(connect, "buttonConnect").PerformClick();
                    // After a successful connection the dialog is no longer visible and nothing
                    // more is done; only a failed attempt reaches the lines below.
                    if (!connect.Visible) return;
                    inputsEnabled = FormWatcher.Field<ComboBox>(connect, "comboBoxServer").Enabled && FormWatcher.Field<SecureTextBox>(connect, "textBoxPassword").Enabled;
                    connect.Close();
                }));
            });
            _main = new FormMain();
            _main.Show();
            return inputsEnabled;
        }

        private void Pick(string database)
        {
            // Clearing the selection first makes choosing the already selected database a real
            // change, so the selection handler runs again and re-logs the assembly state; the
            // second Pick("Docs") in the install test depends on this.
            Databases.SelectedIndex = -1;
            Databases.SelectedItem = database;
        }

        /// <summary>
        /// Invokes the named event handler on the window directly instead of clicking a menu item.
        /// </summary>
        private void Click(string handler) => FormWatcher.Handle(_main, handler);

        /// <summary>
        /// A step's start and end in the log, with the server's context-change messages that the
        /// InfoMessage hook logs between them.
        /// </summary>
        private void AssertLogged(string start, string end)
        {
            // Regex.Escape keeps the dots and brackets literal. For example, "Installing assembly
            // on [Docs]..." followed by "Changed database context to 'master'." on its own line
            // and then " Done." still matches, as does the start text followed directly by the
            // end.
            Assert.Matches(Regex.Escape(start) + @"(Changed database context to '[^']*'\.\r?\n)*" + Regex.Escape(end), Log);
        }

        [Fact]
        public void ConnectShowsTheServerAndListsItsUserDatabases()
        {
            // Null here means the dialog closed itself after the click.
            Assert.Null(Connect());

            Assert.Equal("Connected to 127.0.0.1," + _server.Port, Status);
            Assert.Equal(new[] { "Docs" }, Databases.Items.Cast<string>());
            Assert.True(Databases.Enabled);
        }

        [Fact]
        public void WrongPasswordIsReportedAndTheInputsAreEnabledAgain()
        {
            // True means the dialog stayed open and its inputs were enabled again after the failed
            // login.
            Assert.True(Connect("wrong"));

            Assert.Contains(_watcher.Messages, m => m.StartsWith("Login failed for user 'sa'."));
            Assert.Equal("Disconnected", Status);
        }

        [Fact]
        public void InstallSetsUpMasterAndTheDatabaseAndPickingItShowsTheAssembly()
        {
            Connect();
            Pick("Docs");
            Assert.Contains("Changing context to [Docs]", Log);
            Assert.Contains("Changed database context to 'Docs'.", Log);
            Assert.Contains("Assembly not installed", Log);

            Click("toolStripMenuInstall_Click");
            AssertLogged("Installing security prerequisites...", " Done.");
            AssertLogged("Installing assembly on [Docs]...", " Done.");

            // Installing leaves master with no assemblies and TRUSTWORTHY off; the prerequisite
            // shows up as ThinkHighlight_Login holding UNSAFE ASSEMBLY.
            var master = _server.Catalog.Find("master");
            Assert.Empty(master.Assemblies);
            Assert.False(master.Trustworthy);
            Assert.Contains("UNSAFE ASSEMBLY", _server.Catalog.Logins["ThinkHighlight_Login"].Permissions);
            // The keys are sorted so the assertion does not depend on the order the catalog
            // returns them in.
            Assert.Equal(new[] { "DocumentProperties", "DocumentText", "HitHighlight", "HitHighlightContext", "HitHighlightEx" }, _server.Catalog.Find("Docs").Functions.Keys.OrderBy(k => k));

            // Picking the same database again re-runs the selection handler, so the log now names
            // the installed assembly.
            Pick("Docs");
            Assert.Contains("Installed assembly: thinkhighlight, version=1.0.0.0, culture=neutral, publickeytoken=45e7b80cc100d9d8, processorarchitecture=msil", Log);
        }

        [Fact]
        public void UpgradeReplacesAnInstalledAssemblyAndOnlyLogsWhenThereIsNone()
        {
            Connect();
            Pick("Docs");

            Click("toolStripMenuUpgrade_Click");
            // With nothing installed, the step's start text is followed by the server's error
            // instead of " Done.".
            AssertLogged("Upgrading assembly on [Docs]...", " Cannot alter the assembly 'ThinkHighlight', because it does not exist or you do not have permission.");

            Click("toolStripMenuInstall_Click");
            var installed = _server.Catalog.Find("Docs").Assemblies["ThinkHighlight"];
            Click("toolStripMenuUpgrade_Click");
            AssertLogged("Upgrading assembly on [Docs]...", " Done.");
            // NotSame shows that the upgrade replaced the catalog entry instead of leaving the
            // earlier object in place.
            Assert.NotSame(installed, _server.Catalog.Find("Docs").Assemblies["ThinkHighlight"]);
        }

        [Fact]
        public void UninstallFollowsTheAnswerToTheMasterQuestion()
        {
            Connect();
            Pick("Docs");
            Click("toolStripMenuInstall_Click");
            var docs = _server.Catalog.Find("Docs");

            // Cancel stops before anything is logged, No removes the assembly and functions but
            // keeps the login, and Yes also removes the login and master's keys.
            _watcher.Answer = text => DialogResult.Cancel;
            Click("toolStripMenuUninstall_Click");
            Assert.DoesNotContain("Uninstalling", Log);
            Assert.NotEmpty(_server.Catalog.Find("Docs").Assemblies);

            _watcher.Answer = text => DialogResult.No;
            Click("toolStripMenuUninstall_Click");
            AssertLogged("Uninstalling assembly from [Docs]...", " Done.");
            Assert.Empty(_server.Catalog.Find("Docs").Assemblies);
            Assert.Empty(_server.Catalog.Find("Docs").Functions);
            Assert.True(_server.Catalog.Logins.ContainsKey("ThinkHighlight_Login"));

            Click("toolStripMenuInstall_Click");
            _watcher.Answer = text => DialogResult.Yes;
            Click("toolStripMenuUninstall_Click");
            AssertLogged("Uninstalling security prerequisites...", " Done.");
            Assert.Empty(_server.Catalog.Find("Docs").Assemblies);
            Assert.False(_server.Catalog.Logins.ContainsKey("ThinkHighlight_Login"));
            Assert.Empty(_server.Catalog.Find("master").Keys);
            // Each of the three uninstall clicks asks the question once, including the one that
            // was cancelled.
            Assert.Equal(3, _watcher.Messages.Count(m => m.StartsWith("Would you also want to uninstall security prerequisites")));
        }

        [Fact]
        public void LicenseInformationSaysWhenNoLicenceIsInstalled()
        {
            Connect();
            Click("toolStripMenuLicenseInformation_Click");
            Assert.Contains("No installed license", Log);
        }

        [Fact]
        public void ClrPropertiesAndAppDomainsShowTheLoadedAssembly()
        {
            Connect();
            Pick("Docs");
            Click("toolStripMenuAppDomains_Click");
            // Nothing has been loaded before the install, so no AppDomain is listed.
            Assert.Contains("No AppDomains", Log);

            Click("toolStripMenuInstall_Click");
            Click("toolStripMenuClrProperties_Click");
            Assert.Contains("CLR PROPERTIES" + Environment.NewLine + "directory: ", Log);
            Assert.Contains("state: CLR is initialized", Log);

            Click("toolStripMenuAppDomains_Click");
            Assert.Contains("APPDOMAIN(S) INFORMATION", Log);
            // \d+ accepts whatever number follows the domain name.
            Assert.Matches(@"appdomain_name: Docs\.dbo\[runtime\]\.\d+", Log);
            Assert.Contains("    name: ThinkHighlight", Log);
        }

        [Fact]
        public void DisconnectClearsTheDatabaseList()
        {
            Connect();
            Click("toolStripMenuDisconnect_Click");

            Assert.Equal("Disconnected", Status);
            // Disconnecting both empties the list and disables it.
            Assert.Empty(Databases.Items);
            Assert.False(Databases.Enabled);
        }
    }
}
