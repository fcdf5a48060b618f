/*
 * Collects a server name and sign-in choice, builds a connection string, and opens the caller's
 * SqlConnection on a worker thread while the UI thread keeps pumping messages so Cancel stays
 * usable. Success saves the server name to settings and closes the dialog with OK. Failure
 * re-enables the inputs for another try. The authentication combo's index drives which fields are
 * usable: 0 is Windows sign-in and 1 is database sign-in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using GarneLix.ThinkHighlight.Manager.Properties;

namespace GarneLix.ThinkHighlight.Manager
{
    public partial class FormConnect : Form
    {
        /// <summary>
        /// The current Windows account name, captured at load and shown as the user name whenever
        /// Windows sign-in is selected.
        /// </summary>
        private string _currentWindowsIdentity;
        /// <summary>
        /// The worker that runs OpenConnection. Cancel checks whether it is alive to decide between
        /// aborting the attempt and closing.
        /// </summary>
        private Thread _openConnectionThread;

        /// <summary>
        /// buttonConnect_Click sets ConnectionString on this connection without a null check, so cn
        /// must not be null.
        /// </summary>
        public FormConnect(SqlConnection cn)
        {
            InitializeComponent();

            SqlConnection = cn;
        }

        public SqlConnection SqlConnection { get; }

        private void FormConnect_Load(object sender, EventArgs e)
        {
            _currentWindowsIdentity = WindowsIdentity.GetCurrent().Name;
            // This runs after the identity is captured, because setting the index fires the
            // selection handler, which reads _currentWindowsIdentity.
            comboBoxAuthentication.SelectedIndex = 0;
            comboBoxServer.Text = Settings.Default.LastServer;
        }

        private void FormConnect_Paint(object sender, PaintEventArgs e)
        {
            // Draws an etched separator 90 pixels above the bottom edge: a gray line with a white
            // line one pixel below it.
            var y = Height - 90;
            var x = Width - 20;
            var pen = new Pen(Color.Gray);
            e.Graphics.DrawLine(pen, 10, y, x, y);
            pen.Color = Color.White;
            e.Graphics.DrawLine(pen, 10, (y + 1), x, (y + 1));
            pen.Dispose();
        }

        private void comboBoxAuthentication_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool enabled;
            if (((ComboBox)sender).SelectedIndex == 1)
            {
                comboBoxUsername.Text = string.Empty;
                enabled = true;
            }
            else
            {
                comboBoxUsername.Text = _currentWindowsIdentity;
                textBoxPassword.Text = string.Empty;
                enabled = false;
            }
            labelUsername.Enabled = labelPassword.Enabled = textBoxPassword.Enabled = comboBoxUsername.Enabled = enabled;
        }

        private void buttonConnect_Click(object sender, EventArgs e)
        {
            var disabledControls = new List<Control>();
            foreach (Control c in Controls)
            {
                // Cancel stays enabled so an attempt can be aborted. Only controls that were
                // enabled get recorded, so a failure restores exactly those and leaves the user
                // name and password disabled under Windows sign-in.
                if (c != buttonCancel && c.Enabled)
                {
                    c.Enabled = false;
                    disabledControls.Add(c);
                }
            }

            var useWindowsLogin = comboBoxAuthentication.SelectedIndex == 0;

            var sb = new SqlConnectionStringBuilder
                     {
                         DataSource = comboBoxServer.Text,
                         IntegratedSecurity = useWindowsLogin
                     };
            if (!useWindowsLogin)
            {
                sb.UserID = comboBoxUsername.Text;
                // The password is copied into an unmanaged buffer, read into a string, and the
                // buffer is zeroed and freed in finally, even if the read throws.
                var ptr = Marshal.SecureStringToGlobalAllocUnicode(textBoxPassword.SecureText);
                try
                {
                    sb.Password = Marshal.PtrToStringUni(ptr);
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(ptr);
                }
            }

            if (SqlConnection != null && SqlConnection.State != ConnectionState.Closed)
            {
                try
                {
                    SqlConnection.Close();
                }
                catch
                {
                    // ignored
                }

                SqlConnection.Dispose();
            }

            SqlConnection.ConnectionString = sb.ConnectionString;
            _openConnectionThread = new Thread(OpenConnection);
            _openConnectionThread.Start(SqlConnection);
            // Polls every 100 ms with DoEvents until the worker ends, whether by success, a SQL
            // error, or an abort.
            while (_openConnectionThread.IsAlive)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }

            // An open state is the only success signal. A failed or aborted open leaves the
            // connection in a non-open state.
            if (SqlConnection.State == ConnectionState.Open)
            {
                Settings.Default.LastServer = comboBoxServer.Text;
                Settings.Default.Save();

                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                foreach (var c in disabledControls)
                {
                    if (c != buttonCancel)
                    {
                        c.Enabled = true;
                    }
                }
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // While an attempt is running, the handler aborts the worker rather than calling
            // Close.
            if (_openConnectionThread != null && _openConnectionThread.IsAlive)
            {
                _openConnectionThread.Abort();
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Runs on the worker thread and catches only SqlException and ThreadAbortException.
        /// </summary>
        private static void OpenConnection(object obj)
        {
            var cn = (SqlConnection)obj;
            try
            {
                cn.Open();
            }
            catch (SqlException ex)
            {
                cn.ConnectionString = null;
                MessageBox.Show(ex.Message, @"Connect to Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (ThreadAbortException)
            {
                // Cancels the pending abort so the thread finishes normally, and the polling loop
                // then sees it stop.
                Thread.ResetAbort();
            }
        }
    }
}
