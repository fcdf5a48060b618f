/*
 * Runs the licence and update checks of the manager's forms against a local WebService on a free
 * loopback port. StartService points the UrlApi setting at that port before the forms make their
 * requests. Each test reloads the settings in finally, so the override does not outlive it.
 * FormWatcher records and answers each message box, which is how the tests read what the user
 * would be told.
 */
using System;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using GarneLix.ThinkHighlight.Manager;
using GarneLix.ThinkHighlight.Manager.Properties;
using StandIns;
using Xunit;

namespace ThinkHighlight.Tests
{
    /// <summary>
    /// Activation and Check for Updates through the forms' own handlers, against the web service
    /// stand-in on 127.0.0.1, reached through the UrlApi setting.
    /// </summary>
    public class WebServiceTests
    {
        /// <summary>
        /// Binds and releases a port-0 listener to learn a free port, then starts the service on
        /// that port with the given latest version.
        /// </summary>
        private static WebService StartService(string latestVersion)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Set before the form acts, so its request goes to this port.
            Settings.Default["UrlApi"] = "http://127.0.0.1:" + port + "/";
            return new WebService(port, Core.PRODUCT_ID, latestVersion);
        }

        [Fact]
        public void ActivationShowsTheRefusalAndStoresNothing()
        {
            try
            {
                // A closed connection: any attempt to store a licence would throw.
                using (StartService("1.0.0.0"))
                using (var form = new FormLicense(new SqlConnection(), Guid.NewGuid()))
                using (var watcher = new FormWatcher())
                {
                    // Only name, email and organisation are set, enough to pass validation so the
                    // request reaches the service.
                    form.Show();
                    FormWatcher.Field<TextBox>(form, "textBoxFirstName").Text = "Ann";
                    FormWatcher.Field<TextBox>(form, "textBoxLastName").Text = "Lee";
                    FormWatcher.Field<TextBox>(form, "textBoxEmail").Text = "ann@example.com";
                    FormWatcher.Field<TextBox>(form, "textBoxOrganization").Text = "Acme";

                    FormWatcher.Field<Button>(form, "buttonActivate").PerformClick();

                    // The refusal text from the service is the only message box shown.
                    Assert.Equal(new[] { "Activation refused: this licence server stand-in issues no licences." }, watcher.Messages);
                    // The form was not closed with OK, and the activate button stays usable.
                    Assert.NotEqual(DialogResult.OK, form.DialogResult);
                    Assert.True(FormWatcher.Field<Button>(form, "buttonActivate").Enabled);
                }
            }
            finally
            {
                Settings.Default.Reload();
            }
        }

        [Fact]
        public void CheckForUpdatesOffersANewerVersionAndOtherwiseSaysItIsTheLatest()
        {
            try
            {
                // The main window is created but never shown; its menu handler is called directly
                // through FormWatcher.Handle.
                using (var form = new FormMain())
                {
                    // A latest version above the installed one brings the download offer, which
                    // the watcher declines by answering No.
                    using (StartService("9.1.0.0"))
                    using (var watcher = new FormWatcher { Answer = text => DialogResult.No })
                    {
                        FormWatcher.Handle(form, "toolStripMenuCheckUpdates_Click");
                        Assert.Equal(new[] { "A newer version 9.1.0.0 is available. Would you like to navigate to download the latest version?" }, watcher.Messages);
                    }

                    // A second service on a new port reports the installed version as the latest,
                    // so the already-latest message appears instead.
                    using (StartService(Utilities.GetProductVersion()))
                    using (var watcher = new FormWatcher())
                    {
                        FormWatcher.Handle(form, "toolStripMenuCheckUpdates_Click");
                        Assert.Equal(new[] { "You already have the latest version of ThinkHighlight for SQL Server installed." }, watcher.Messages);
                    }
                }
            }
            finally
            {
                // Drops the UrlApi override that both StartService calls wrote.
                Settings.Default.Reload();
            }
        }
    }
}
