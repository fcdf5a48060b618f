/*
 * Runs a Windows Forms manager around one shared SqlConnection. A connect dialog opens the
 * connection, and its StateChange handler then fills the database list and toggles the menus.
 * Choosing a database switches the session database with USE and reports whether the assembly is
 * present there. Install, upgrade and uninstall build T-SQL batches that embed the assembly bytes
 * as a hex literal, and install first sets up a key, login and grant in master. The setup and
 * diagnostic actions are bracketed by StartBatch and EndBatch, and all output goes to the
 * read-only log text box through the ConsoleWrite helpers.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using GarneLix.ThinkHighlight.Manager.Properties;

namespace GarneLix.ThinkHighlight.Manager
{
public partial class FormMain : Form
{

/// <summary>
/// Caption shared by the message boxes of the update check.
/// </summary>
private const string CAPTION_CHECK_UPDATES = "Check for Updates";

/// <summary>
/// Seconds each command may run before SqlClient gives up; raised above the default of 30 because
/// the install batches carry the whole assembly as a hex literal.
/// </summary>
private const int SQL_COMMAND_TIMEOUT = 60;

/// <summary>
/// One connection shared by the form and the dialogs it opens; because USE statements change its
/// session database, the database last selected stays current for later commands on it.
/// </summary>
private SqlConnection _cn = new SqlConnection();

public FormMain()
{
	InitializeComponent();
	// Hooked once here, so opens and closes made anywhere, including inside the connect dialog,
	// update this form.
	_cn.StateChange += new StateChangeEventHandler(sqlConnection_StateChange);
	_cn.InfoMessage += new SqlInfoMessageEventHandler(sqlConnection_InfoMessage);
}

private void FormMain_Load(object sender, EventArgs e)
{			
	// Opens the connect dialog as soon as the form loads, so a session starts by picking a server.
	toolStripMenuConnect.PerformClick();
}

private void FormMain_FormClosed(object sender, FormClosedEventArgs e)
{
	// Disposing the connection also closes it if it is still open.
	_cn.Dispose();
}

/// <summary>
/// Rebuilds the UI from the connection state: Open fills the database list, any other state clears
/// and disables it, and the per-database menu items start disabled in both cases.
/// </summary>
private void sqlConnection_StateChange(object sender, StateChangeEventArgs e)
{
	string status;
	string buttonText;

	ConnectionState state = e.CurrentState;

	if (state == ConnectionState.Open)
	{
		status = string.Format("Connected to {0}", _cn.DataSource);
		buttonText = "Disconnect";
	}
	else
	{
		status = "Disconnected";
		buttonText = "Connect";
	}

	// Invoke runs the updates on the UI thread and waits for them, since the event is raised on
	// whatever thread changed the connection state.
	this.Invoke(new MethodInvoker(() =>
	{
		bool isConnected = false;

		// populate the databases combo-box (note: need to check for clr enabled configuration)
		if (state == ConnectionState.Open)
		{
			toolStripComboBoxDatabases.Items.Clear();

			using (SqlCommand cmd = _cn.CreateCommand())
			{
				cmd.CommandTimeout = SQL_COMMAND_TIMEOUT;
				// Two result sets in one round trip: first the 'clr enabled' setting, then the
				// databases with the four system databases left out.
				cmd.CommandText = "SELECT value FROM sys.configurations WHERE name = 'clr enabled'\r\n" +
					"SELECT name FROM sys.databases WHERE name NOT IN (N'master', N'tempdb', N'model', N'msdb')";
					
				using (SqlDataReader reader = cmd.ExecuteReader())
				{
					// check for clr enabled
					if (reader.Read() && reader.GetInt32(0) == 0)	
					{
						// Logged only when the first set has a row whose value reads as 0; an
						// enabled setting or a missing row writes nothing.
						ConsoleWriteLine("CLR configuration: disabled");
					}

					// Moves on to the second result set whether or not the first had a row, so the
					// loop below reads database names.
					reader.NextResult();

					// add database names
					while (reader.Read())
					{								
						toolStripComboBoxDatabases.Items.Add(reader.GetString(0));
					}
				}
			}

			// enable databases combo-box and open its list
			toolStripComboBoxDatabases.Enabled = true;
			// Opening the list prompts for a database; picking one runs the selection handler,
			// which switches the session database.
			toolStripComboBoxDatabases.DroppedDown = true;					
			
			isConnected = true;
		}
		else
		{
			// disable databases combo-box
			toolStripComboBoxDatabases.Items.Clear();
			toolStripComboBoxDatabases.Enabled = false;
		}

		// toolstrip and status labels
		statusLabel.Text = status;
		toolStripButtonConnect.Text = buttonText;

		// setup menu
		toolStripMenuDisconnect.Enabled = toolStripMenuLicense.Enabled = toolStripMenuLicenseInformation.Enabled = isConnected;
		toolStripMenuConnect.Enabled = !isConnected;

		// These stay off after every state change, even when connected, until SelectedIndexChanged
		// sees a selected database.
		toolStripMenuInstall.Enabled = toolStripMenuUpgrade.Enabled = toolStripMenuUninstall.Enabled = 
			toolStripMenuClrProperties.Enabled = toolStripMenuAppDomains.Enabled = false;
	}));
}

/// <summary>
/// Server PRINT output and informational messages arrive here and go to the log.
/// </summary>
private void sqlConnection_InfoMessage(object sender, SqlInfoMessageEventArgs e)
{
	ConsoleWriteLine(e.Message);
}

private void toolStripMenuConnect_Click(object sender, EventArgs e)
{
	// The dialog gets the shared connection rather than a new one, so opening it there raises
	// StateChange on this form.
	FormConnect formConnect = new FormConnect(_cn);
	formConnect.ShowDialog();
}

private void toolStripMenuDisconnect_Click(object sender, EventArgs e)
{
	// Closing raises StateChange with Closed, which clears the database list and resets the menus;
	// any error while closing is ignored.
	if (_cn != null && _cn.State != ConnectionState.Closed)
	{
		try
		{
			_cn.Close();
		}
		catch { }
	}
}

private void exitToolStripMenuItem_Click(object sender, EventArgs e)
{
	Close();
}

private void toolStripButtonConnect_Click(object sender, EventArgs e)
{
	// Dispatches on the label StateChange last set, so the button and the File menu items share
	// one code path.
	switch (toolStripButtonConnect.Text)
	{
		case "Connect":
			toolStripMenuConnect.PerformClick();
			break;

		case "Disconnect":
			toolStripMenuDisconnect.PerformClick();
			break;
	}
}

private void toolStripComboBoxDatabases_SelectedIndexChanged(object sender, EventArgs e)
{
	ToolStripComboBox comboBox = (ToolStripComboBox)sender;
	// SelectedIndex is -1 when nothing is selected, for example right after the list was cleared.
	bool isDatabaseSelected = comboBox.SelectedIndex > -1;

	toolStripMenuInstall.Enabled = toolStripMenuUpgrade.Enabled = toolStripMenuUninstall.Enabled = 
		toolStripMenuClrProperties.Enabled = toolStripMenuAppDomains.Enabled = isDatabaseSelected;

	// A null e marks the call from EndBatch, which only re-syncs the menu items and does not query
	// the server again.
	if (isDatabaseSelected && e != null)
	{
		string databaseName = (string)comboBox.SelectedItem;

		using (SqlCommand cmd = _cn.CreateCommand())
		{
			ConsoleWriteLine("Changing context to [" + databaseName + "]");
			cmd.Parameters.Add("@assemblyName", SqlDbType.NVarChar).Value = Core.SQL_ASSEMBLY_NAME;
			cmd.CommandTimeout = SQL_COMMAND_TIMEOUT;
			// USE and SELECT share one batch, so the session stays in the chosen database
			// afterwards and later commands run there; QuoteName keeps a name containing brackets
			// from ending the identifier early.
			cmd.CommandText = "USE " + QuoteName(databaseName) + "\r\n" +
				"SELECT\r\n" +
				"   clr_name\r\n" +
				"FROM\r\n" +
				"   sys.assemblies\r\n" +
				"WHERE\r\n" +
				"   name = @assemblyName";

			try
			{
				using (SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleRow))
				{
					// read existing assembly installation package
					if (reader.Read())
						ConsoleWriteLine("Installed assembly: " + reader.GetString(0));
					else
						ConsoleWriteLine("Assembly not installed");

					ConsoleWriteLine();
				}
			}
			catch (Exception ex)
			{
				// Errors are shown in a box; the per-database menu items were already enabled
				// above and stay enabled.
				MessageBox.Show(ex.Message, ex.GetType().Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
}

/// <summary>
/// Installs in order: the prerequisites in master first, then the assembly in the chosen database,
/// then the five functions bound to it. An exception from any step leaves the method after EndBatch
/// restores the controls, without writing the Done line.
/// </summary>
private void toolStripMenuInstall_Click(object sender, EventArgs e)
{
	string databaseName = (string)toolStripComboBoxDatabases.SelectedItem;

	StartBatch();

	try
	{
		// install security prerequisites for UNSAFE purposes on the instance
		InstanceInstall();

		ConsoleWrite("Installing assembly on [{0}]...", databaseName);

		StringBuilder sb = new StringBuilder();

		// Functions bound to an existing copy of the assembly are dropped before the assembly
		// itself, because SQL Server refuses to drop an assembly that objects still reference; the
		// drop and the new CREATE ASSEMBLY share one transaction.
		sb.Append("BEGIN TRANSACTION\r\n" +
			"USE " + QuoteName(databaseName) + "\r\n" +
			"IF EXISTS(SELECT * FROM sys.assemblies WHERE name = N'ThinkHighlight')\r\n" +
			"BEGIN\r\n" +
			"     IF EXISTS(SELECT * FROM sys.assembly_modules INNER JOIN sys.assemblies ON sys.assembly_modules.assembly_id = sys.assemblies.assembly_id WHERE sys.assemblies.name = N'ThinkHighlight' AND assembly_method = 'DocumentProperties')\r\n          DROP FUNCTION DocumentProperties\r\n     IF EXISTS(SELECT * FROM sys.assembly_modules INNER JOIN sys.assemblies ON sys.assembly_modules.assembly_id = sys.assemblies.assembly_id WHERE sys.assemblies.name = N'ThinkHighlight' AND assembly_method = 'DocumentText')\r\n          DROP FUNCTION DocumentText\r\n     IF EXISTS(SELECT * FROM sys.assembly_modules INNER JOIN sys.assemblies ON sys.assembly_modules.assembly_id = sys.assemblies.assembly_id WHERE sys.assemblies.name = N'ThinkHighlight' AND assembly_method = 'HitHighlightEx')\r\n          DROP FUNCTION HitHighlightEx\r\n     IF EXISTS(SELECT * FROM sys.assembly_modules INNER JOIN sys.assemblies ON sys.assembly_modules.assembly_id = sys.assemblies.assembly_id WHERE sys.assemblies.name = N'ThinkHighlight' AND assembly_method = 'HitHighlight')\r\n          DROP FUNCTION HitHighlight\r\n     IF EXISTS(SELECT * FROM sys.assembly_modules INNER JOIN sys.assemblies ON sys.assembly_modules.assembly_id = sys.assemblies.assembly_id WHERE sys.assemblies.name = N'ThinkHighlight' AND assembly_method = 'HitHighlightContext')\r\n          DROP FUNCTION HitHighlightContext\r\n" +
			"     DROP ASSEMBLY ThinkHighlight\r\n" +
			"END\r\n" +
			"CREATE ASSEMBLY ThinkHighlight AUTHORIZATION dbo FROM 0x");

		// Each byte becomes two lowercase hex digits, for example 10 gives 0a and 255 gives ff, so
		// n bytes add 2n characters to the binary literal.
		foreach (byte data in Resources.Assembly)
			sb.AppendFormat("{0:x2}", data);

		sb.Append(" WITH PERMISSION_SET = UNSAFE\r\n");
		sb.Append("COMMIT");

		using (SqlCommand cmd = _cn.CreateCommand())
		{
			cmd.CommandTimeout = SQL_COMMAND_TIMEOUT;
			cmd.CommandText = sb.ToString();
			cmd.ExecuteNonQuery();

			// Each CREATE FUNCTION runs as its own batch because T-SQL requires it to be the only
			// statement in its batch; the functions land in the chosen database because the USE in
			// the first batch changed the session database.
			cmd.CommandText = "CREATE FUNCTION HitHighlightContext(@table_name nvarchar(128), @column_name nvarchar(128), @querystring nvarchar(max), @language_id int) RETURNS varbinary(max) AS EXTERNAL NAME ThinkHighlight.SqlClr.HitHighlightContext";
			cmd.ExecuteNonQuery();

			cmd.CommandText = "CREATE FUNCTION HitHighlight(@context varbinary(max), @strategy nvarchar(20), @max_length int, @doc_id sql_variant) RETURNS nvarchar(max) AS EXTERNAL NAME ThinkHighlight.SqlClr.HitHighlight";
			cmd.ExecuteNonQuery();

			cmd.CommandText = "CREATE FUNCTION HitHighlightEx(@context varbinary(max), @strategy nvarchar(20), @max_length int, @doc_id sql_variant) RETURNS xml AS EXTERNAL NAME ThinkHighlight.SqlClr.HitHighlightEx";
			cmd.ExecuteNonQuery();

			cmd.CommandText = "CREATE FUNCTION DocumentText(@context varbinary(max), @doc_id sql_variant) RETURNS table (text nvarchar(max)) AS EXTERNAL NAME ThinkHighlight.SqlClr.DocumentText";
			cmd.ExecuteNonQuery();

			cmd.CommandText = "CREATE FUNCTION DocumentProperties(@context varbinary(max), @doc_id sql_variant) RETURNS table (propset uniqueidentifier, propid int, name nvarchar(64), value nvarchar(max)) ORDER (propset, propid) AS EXTERNAL NAME ThinkHighlight.SqlClr.DocumentProperties";
			cmd.ExecuteNonQuery();
		}

		ConsoleWriteLine(" Done.");
	}
	finally
	{
		EndBatch();
	}
}

/// <summary>
/// ALTER ASSEMBLY replaces the bytes in place, so the functions already bound to it stay; unlike
/// install, master is not touched and a failure is written to the log instead of thrown.
/// </summary>
private void toolStripMenuUpgrade_Click(object sender, EventArgs e)
{
	string databaseName = (string)toolStripComboBoxDatabases.SelectedItem;

	StartBatch();

	try
	{
		ConsoleWrite("Upgrading assembly on [{0}]...", databaseName);

		StringBuilder sb = new StringBuilder();

		sb.Append("BEGIN TRANSACTION\r\n" +
			"USE " + QuoteName(databaseName) + "\r\n" +
			"ALTER ASSEMBLY ThinkHighlight FROM 0x");

		foreach (byte data in Resources.Assembly)
			sb.AppendFormat("{0:x2}", data);

		sb.Append(" WITH PERMISSION_SET = UNSAFE\r\n");
		sb.Append("COMMIT");

		try
		{
			using(SqlCommand cmd = _cn.CreateCommand())
			{
				cmd.CommandTimeout = SQL_COMMAND_TIMEOUT;
				cmd.CommandText = sb.ToString();
				cmd.ExecuteNonQuery();
			}

			ConsoleWriteLine(" Done.");
		}
		catch (Exception ex)
		{
			ConsoleWriteLine(" " + ex.Message);
		}
	}
	finally
	{
		EndBatch();
	}
}

private void toolStripMenuUninstall_Click(object sender, EventArgs e)
{
	bool isRemoveInstance = false;

	// Yes also removes the prerequisites from master, No removes only this database's copy, and
	// Cancel does nothing.
	DialogResult dialogResult = MessageBox.Show("Would you also want to uninstall security prerequisites from the master database? This will render other database installations inoperable.",
		"Install", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

	if (dialogResult == DialogResult.Cancel)
		return;

	if (dialogResult == DialogResult.Yes)
		isRemoveInstance = true;

	string databaseName = (string)toolStripComboBoxDatabases.SelectedItem;

	StartBatch();

	try
	{
		// The master prerequisites are removed first, so if that step throws, the copy in the
		// database is left in place.
		if (isRemoveInstance) InstanceUninstall();

		ConsoleWrite("Uninstalling assembly from [{0}]...", databaseName);

		using (SqlCommand cmd = _cn.CreateCommand())
		{
			cmd.CommandTimeout = SQL_COMMAND_TIMEOUT;
			// Same guarded drop as in install: functions before the assembly, and nothing is
			// dropped when the assembly is missing.
			cmd.CommandText = "BEGIN TRANSACTION\r\n" +
				"USE " + QuoteName(databaseName) + "\r\n" +
				"IF EXISTS(SELECT * FROM sys.assemblies WHERE name = N'ThinkHighlight')\r\n" +
				"BEGIN\r\n" +
				"     IF EXISTS(SELECT * FROM sys.assembly_modules INNER JOIN sys.assemblies ON sys.assembly_modules.assembly_id = sys.assemblies.assembly_id WHERE sys.assemblies.name = N'ThinkHighlight' AND assembly_method = 'DocumentProperties')\r\n          DROP FUNCTION DocumentProperties\r\n     IF EXISTS(SELECT * FROM sys.assembly_modules INNER JOIN sys.assemblies ON sys.assembly_modules.assembly_id = sys.assemblies.assembly_id WHERE sys.assemblies.name = N'ThinkHighlight' AND assembly_method = 'DocumentText')\r\n          DROP FUNCTION DocumentText\r\n     IF EXISTS(SELECT * FROM sys.assembly_modules INNER JOIN sys.assemblies ON sys.assembly_modules.assembly_id = sys.assemblies.assembly_id WHERE sys.assemblies.name = N'ThinkHighlight' AND assembly_method = 'HitHighlightEx')\r\n          DROP FUNCTION HitHighlightEx\r\n     IF EXISTS(SELECT * FROM sys.assembly_modules INNER JOIN sys.assemblies ON sys.assembly_modules.assembly_id = sys.assemblies.assembly_id WHERE sys.assemblies.name = N'ThinkHighlight' AND assembly_method = 'HitHighlight')\r\n          DROP FUNCTION HitHighlight\r\n     IF EXISTS(SELECT * FROM sys.assembly_modules INNER JOIN sys.assemblies ON sys.assembly_modules.assembly_id = sys.assemblies.assembly_id WHERE sys.assemblies.name = N'ThinkHighlight' AND assembly_method = 'HitHighlightContext')\r\n          DROP FUNCTION HitHighlightContext\r\n" +
				"     DROP ASSEMBLY ThinkHighlight\r\n" +
				"END\r\n" +
				"COMMIT";

			cmd.ExecuteNonQuery();
		}

		ConsoleWriteLine(" Done.");
	}
	finally
	{
		EndBatch();
	}
}

/// <summary>
/// Reads master's family_guid and hands it, together with the shared connection, to the license
/// dialog.
/// </summary>
private void toolStripMenuInstallLicense_Click(object sender, EventArgs e)
{
	Guid guid;

	using (SqlCommand cmd = _cn.CreateCommand())
	{
		SqlParameterCollection parameters = cmd.Parameters;
		parameters.Add("@name", SqlDbType.NVarChar).Value = "master";
		parameters.Add("@guid", SqlDbType.UniqueIdentifier).Direction = ParameterDirection.Output;

		cmd.CommandTimeout = SQL_COMMAND_TIMEOUT;
		// The value comes back through an output parameter, so ExecuteNonQuery is enough and no
		// reader is opened.
		cmd.CommandText = "SELECT @guid = family_guid FROM sys.database_recovery_status WHERE database_id = DB_ID(@name)";
		cmd.ExecuteNonQuery();
		guid = (Guid)parameters["@guid"].Value;
	}

	FormLicense frm = new FormLicense(_cn, guid);	
	frm.ShowDialog();
}

private void toolStripMenuClrProperties_Click(object sender, EventArgs e)
{
	StartBatch();

	try
	{
		ConsoleWriteLine("CLR PROPERTIES");

		using (SqlCommand cmd = _cn.CreateCommand())
		{
			cmd.CommandTimeout = SQL_COMMAND_TIMEOUT;
			cmd.CommandText =
				"SELECT name, value FROM sys.dm_clr_properties";

			using (SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleResult))
			{
				while (reader.Read())
				{
					// Each row of sys.dm_clr_properties is written as name: value.
					ConsoleWriteLine(reader.GetString(0) + ": " + reader.GetString(1));
				}
			}
		}
	}
	finally
	{
		EndBatch();
	}
}

private void toolStripMenuAppDomains_Click(object sender, EventArgs e)
{
	StartBatch();

	try
	{
		using (SqlCommand cmd = _cn.CreateCommand())
		{
			string databaseName = (string)toolStripComboBoxDatabases.SelectedItem;
		
			cmd.CommandTimeout = SQL_COMMAND_TIMEOUT;
			// One row per loaded assembly, ordered by AppDomain id, so one AppDomain spans
			// consecutive rows; DB_ID() follows the USE above and limits the output to the
			// selected database.
			cmd.CommandText =
				"USE " + QuoteName(databaseName) + "\r\n" +
				"SELECT\r\n" + 
				"   ad.appdomain_id,\r\n" +
				"   ad.appdomain_name,\r\n" +
				"   ad.creation_time,\r\n" +
				"   ad.user_id,\r\n" +
				"   ad.state,\r\n" +
				"   ad.strong_refcount,\r\n" +
				"   ad.weak_refcount,\r\n" +
				"   ad.cost,\r\n" +
				"   ad.value,\r\n" +
				"   la.assembly_id,\r\n" +
				"   la.load_time,\r\n" +
				"   a.name\r\n" +
				"FROM\r\n" +
				"   sys.dm_clr_appdomains ad INNER JOIN\r\n" +
				"   sys.dm_clr_loaded_assemblies la ON ad.appdomain_address = la.appdomain_address INNER JOIN\r\n" +
				"   sys.assemblies a ON la.assembly_id = a.assembly_id\r\n" + 
				"WHERE\r\n" +
				"   ad.db_id = DB_ID()\r\n" +
				"ORDER BY\r\n" +
				"   ad.appdomain_id";

			using (SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleResult))
			{
				int lastId = 0;

				if (!reader.HasRows)
				{
					ConsoleWriteLine("No AppDomains");
				}
				else
				{
					ConsoleWriteLine("APPDOMAIN(S) INFORMATION");

					while (reader.Read())
					{
						int id = reader.GetInt32(0);

						// The AppDomain block is written only when the id differs from the
						// previous row's: for ids 1, 1, 2 it appears before rows one and three,
						// and every row adds its own assembly lines.
						if (lastId != id)
						{
							lastId = id;

							ConsoleWriteLine(
								"appdomain_id: " + reader.GetInt32(0).ToString() + "\r\n" +
								"appdomain_name: " + reader.GetString(1) + "\r\n" +
								"creation_time: " + reader.GetDateTime(2).ToString() + "\r\n" +
								"user_id: " + reader.GetInt32(3).ToString() + "\r\n" +
								"state: " + reader.GetString(4) + "\r\n" +										
								"strong_refcount: " + reader.GetInt32(5).ToString() + "\r\n" +
								"weak_refcount: " + reader.GetInt32(6).ToString() + "\r\n" +
								"cost: " + reader.GetInt32(7).ToString() + "\r\n" +
								"value: " + reader.GetInt32(8).ToString());
						}

						ConsoleWriteLine(
							"|-- assembly_id: " + reader.GetInt32(9).ToString() + "\r\n" +
							"    load_time: " + reader.GetDateTime(10).ToString() + "\r\n" +
							"    name: " + reader.GetString(11));
					}
				}
			}
		}
	}
	finally
	{
		EndBatch();
	}
}

private void toolStripMenuLicenseInformation_Click(object sender, EventArgs e)
{
	StartBatch();

	try
	{
		using (SqlCommand cmd = _cn.CreateCommand())
		{
			SqlParameterCollection parameters = cmd.Parameters;
			parameters.Add("@name", SqlDbType.NVarChar).Value = "IT_ThinkHighlight";
			// Extended property values are sql_variant, hence the Variant output parameter; it
			// stays DBNull when master has no property of that name, because the SELECT then
			// assigns nothing.
			parameters.Add("@value", SqlDbType.Variant).Direction = ParameterDirection.Output;

			cmd.CommandTimeout = SQL_COMMAND_TIMEOUT;
			cmd.CommandText = 
				"USE [master]\r\n" +
			   "SELECT\r\n" +
			   "   @value = value\r\n" +
			   "FROM\r\n" +
			   "   fn_listextendedproperty(@name, NULL, NULL, NULL, NULL, NULL, NULL)";
			cmd.ExecuteNonQuery();

			object value = parameters["@value"].Value;

			if (value == DBNull.Value)
			{
				ConsoleWriteLine("No installed license");
			}
			else
			{
				// The stored value is cast to bytes and parsed by License; the expiration line is
				// written only when the license has an expiration date.
				License license = new License((byte[])value);

				ConsoleWriteLine(
					"LICENSE PROPERTIES\r\n" + 
					"Edition: " + license.Edition.ToString("N") + (license.Edition == License.DEVELOPER_EDITION ? " (Developer Edition)" : null) + "\r\n" +
					"Key: " + license.Key.ToString("N"));

				if (license.ExpirationDate.HasValue) 
					ConsoleWriteLine("Expiration date: " + license.ExpirationDate.Value.ToShortDateString());

				ConsoleWriteLine(
					"Organization: " + license.Organization + "\r\n" +
					"Email: " + license.Email);
			}
		}
	}
	finally
	{
		EndBatch();
	}
}

private void toolStripMenuOnlineHelp_Click(object sender, EventArgs e)
{
	Cursor = Cursors.WaitCursor;

	try
	{
		Process.Start("https://www.vendor.example/products/thinkhighlight/help/?ref=app");
	}
	catch (Exception ex)
	{
		MessageBox.Show(ex.Message, "Online Help", MessageBoxButtons.OK, MessageBoxIcon.Error);
	}
	finally
	{
		// Setting Cursor to null in finally brings back the default cursor whether or not the
		// browser could be started.
		Cursor = null;
	}
}

/// <summary>
/// Posts the product id and the running version as a form-encoded body to the update address and
/// parses the reply as name-value pairs; the reply's version entry decides the outcome.
/// </summary>
private void toolStripMenuCheckUpdates_Click(object sender, EventArgs e)
{
	Cursor = Cursors.WaitCursor;

	try
	{
		using (WebClient client = new WebClient())
		{
			try
			{
				client.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
				client.Headers.Add(HttpRequestHeader.UserAgent, Core.USER_AGENT);

				NameValueCollection nvc = new NameValueCollection(2)
					{ 
						{ "productID", Core.PRODUCT_ID.ToString() }, 
						{ "version", ProductVersion }
					};

				nvc = Utilities.ToNameValueCollection(client.UploadString(Core.URL_UPDATES, Utilities.ToNameValueString(nvc)));

				Version latestVersion = new Version(nvc["version"]);
				
				// Version compares each part as a number, so 1.2.10 counts as newer than 1.2.9,
				// which a plain string comparison would order the other way.
				if (latestVersion > new Version(ProductVersion))
				{
					if (MessageBox.Show(string.Format("A newer version {0} is available. Would you like to navigate to download the latest version?", latestVersion),
							CAPTION_CHECK_UPDATES, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						Cursor = Cursors.WaitCursor;

						try
						{
							Process.Start("https://www.vendor.example/products/thinkhighlight/?ref=app");
						}
						catch (Exception ex)
						{
							MessageBox.Show(ex.Message, CAPTION_CHECK_UPDATES, MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					}
				} 
				else
				{
					MessageBox.Show("You already have the latest version of ThinkHighlight for SQL Server installed.", 
						CAPTION_CHECK_UPDATES, MessageBoxButtons.OK, MessageBoxIcon.Information);	
				}
			}
			catch (Exception ex)
			{
				// Network errors, an unparsable reply and a missing version entry, which makes new
				// Version(null) throw, all end here in one error box.
				MessageBox.Show(ex.Message, CAPTION_CHECK_UPDATES, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
	finally
	{
		Cursor = null;
	}
}

private void toolStripMenuAbout_Click(object sender, EventArgs e)
{
	MessageBox.Show(string.Format("{0}\nVersion {1}", Core.PRODUCT_NAME, ProductVersion), 			
		string.Format("About {0}", Core.PRODUCT_NAME), MessageBoxButtons.OK, MessageBoxIcon.Information);
}

private void StartBatch()
{
	// Disables the controls that could start another operation while a batch runs; the Debug menu
	// items keep their current state.
	toolStripButtonConnect.Enabled = toolStripComboBoxDatabases.Enabled = toolStripMenuLicense.Enabled =
		toolStripMenuInstall.Enabled = toolStripMenuUpgrade.Enabled = toolStripMenuUninstall.Enabled = false;
}

private void EndBatch()
{
	toolStripButtonConnect.Enabled = true;
	toolStripComboBoxDatabases.Enabled = true;
	toolStripMenuLicense.Enabled = true;
	toolStripMenuInstall.Enabled = toolStripMenuUpgrade.Enabled = toolStripMenuUninstall.Enabled = true;

	// Called with a null e, the handler sets the per-database items from the current selection
	// without querying the server, overriding the blanket enable above.
	toolStripComboBoxDatabases_SelectedIndexChanged(toolStripComboBoxDatabases, null);

	ConsoleWriteLine();
}

/// <summary>
/// With args, the text is a composite format string, so braces in it are read as format items;
/// without them it is written as it is.
/// </summary>
private void ConsoleWrite(string text, params string[] args)
{
	textBoxLog.AppendText(args.Length == 0 ? text : string.Format(text, args));
}

private void ConsoleWriteLine()
{
	textBoxLog.AppendText(Environment.NewLine);
}

private void ConsoleWriteLine(string text, params string[] args)
{
	// A null text writes only the line break.
	if (text != null) ConsoleWrite(text, args);
	textBoxLog.AppendText(Environment.NewLine);
}

private static string QuoteName(string name)
{
	// Brackets an identifier as T-SQL QUOTENAME does and doubles each closing bracket: a]b becomes
	// [a]]b], and null becomes [].
	return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
}

/// <summary>
/// Runs one statement on a reused command and logs the description, or the SQL itself when none is
/// given; on failure it logs the message and returns false instead of throwing.
/// </summary>
private bool ExecuteSql(SqlCommand cmd, string sql, string description = null)
{
	// Clears parameters left from an earlier use so they are not bound into this statement.
	cmd.Parameters.Clear();
	cmd.CommandText = sql;

	try 
	{
		if (description == null)
			ConsoleWriteLine(sql);
		else
			ConsoleWriteLine(description);

		// Lets the log repaint before the call that may take a while blocks the UI thread.
		Application.DoEvents();
		cmd.ExecuteNonQuery();

	} catch (Exception ex) {

		ConsoleWriteLine("Exception: " + ex.Message);
		return false;
	}

	return true;
}

private void InstanceInstall()
{
	ConsoleWrite("Installing security prerequisites...");

	using (SqlCommand cmd = _cn.CreateCommand())
	{
		StringBuilder sb = new StringBuilder();

		// TRUSTWORTHY is switched on only if it was off, and the saved @trustworthy value turns it
		// back off at the end of the same batch.
		sb.Append(
			"USE [master]\r\n" +
			"DECLARE @trustworthy bit\r\n" + 
			"SELECT @trustworthy = is_trustworthy_on FROM sys.databases WHERE name = 'master'\r\n" + 
			"IF @trustworthy = 0\r\n" +
			"	ALTER DATABASE MASTER SET TRUSTWORTHY ON\r\n" +
			"IF EXISTS(SELECT * FROM sys.assemblies WHERE name = N'ThinkHighlight')\r\n" +
			"   DROP ASSEMBLY ThinkHighlight\r\n");

		sb.Append("CREATE ASSEMBLY ThinkHighlight AUTHORIZATION dbo FROM 0x");

		foreach (byte data in Resources.Assembly)
			sb.AppendFormat("{0:x2}", data);

		// The assembly stays in master only long enough to create an asymmetric key from the key
		// it is signed with, and is then dropped. The login built from that key gets serveradmin
		// and UNSAFE ASSEMBLY, which lets an assembly signed with the same key be created as
		// UNSAFE. An old login is dropped before the old key because the login depends on it.
		sb.Append(" WITH PERMISSION_SET = UNSAFE\r\n" +
			"IF EXISTS(SELECT * FROM sys.syslogins WHERE name = N'ThinkHighlight_Login')\r\n" +
			"   DROP LOGIN ThinkHighlight_Login\r\n" +
			"IF EXISTS(SELECT * FROM sys.asymmetric_keys WHERE name = N'ThinkHighlight_Key')\r\n" +
			"   DROP ASYMMETRIC KEY ThinkHighlight_Key\r\n" +
			"CREATE ASYMMETRIC KEY ThinkHighlight_Key FROM ASSEMBLY ThinkHighlight\r\n" +
			"DROP ASSEMBLY ThinkHighlight\r\n" +
			"CREATE LOGIN ThinkHighlight_Login FROM ASYMMETRIC KEY ThinkHighlight_Key\r\n" +
			"EXEC sp_addsrvrolemember @loginame = N'ThinkHighlight_Login', @rolename = N'serveradmin'\r\n" +
			"GRANT UNSAFE ASSEMBLY TO ThinkHighlight_Login\r\n" +
			"IF @trustworthy = 0\r\n" +
			"	ALTER DATABASE MASTER SET TRUSTWORTHY OFF");

		cmd.CommandTimeout = SQL_COMMAND_TIMEOUT;
		cmd.CommandText = sb.ToString();
		cmd.ExecuteNonQuery();
	}

	ConsoleWriteLine(" Done.");
}

private void InstanceUninstall()
{
	ConsoleWrite("Uninstalling security prerequisites...");	

	using (SqlCommand cmd = _cn.CreateCommand())
	{
		cmd.CommandTimeout = SQL_COMMAND_TIMEOUT;
		// Drops the assembly, then the login, then the key, since the login has to go before the
		// key it was created from.
		cmd.CommandText = "BEGIN TRANSACTION\r\n" +
			"USE [master]\r\n" +
			"IF EXISTS(SELECT * FROM sys.assemblies WHERE name = N'ThinkHighlight')\r\n" +
			"     DROP ASSEMBLY ThinkHighlight\r\n" +
			"IF EXISTS(SELECT * FROM sys.syslogins WHERE name = N'ThinkHighlight_Login')\r\n" +
			"     DROP LOGIN ThinkHighlight_Login\r\n" +
			"IF EXISTS(SELECT * FROM sys.asymmetric_keys WHERE name = N'ThinkHighlight_Key')\r\n" +
			"     DROP ASYMMETRIC KEY ThinkHighlight_Key\r\n" +
			"COMMIT";

		cmd.ExecuteNonQuery();

		ConsoleWriteLine(" Done.");
	}
}
}
}
