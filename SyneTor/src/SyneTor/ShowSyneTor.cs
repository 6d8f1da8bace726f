/*
 * Exposes a COM object that shows a project's workflow diagram in its own window. SetConnectData
 * stores the Oracle server and login. It then replaces the login with the schema user name and
 * password read from the global table and translated by VLogger.ReplaceClientKey. It must be
 * called first, because every later GetConnection builds its connection string from those fields.
 * ShowWorkflowGraphic writes the project's stored picture to a temp file, opens a
 * WorkflowGraphicHost over it with a fresh connection, and deletes the temp files afterwards;
 * errors are shown in message boxes rather than thrown to the COM caller.
 */
using System;
using System.IO;
using System.Data;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Data.OracleClient;
using Zalsalin.APIWrapper;

namespace SyneTor
{
	/// <summary>
	/// ClassInterfaceType.None means COM clients reach this class only through
	/// IShowZalsalinWorkflow.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible (true)]
	[Guid("EB588185-C6C2-49c3-A24F-DDF7B4DED139")]
	public class SyneTor : IShowZalsalinWorkflow
	{

		/// <summary>
		/// Oracle data source and login read by GetConnectionString; they hold the passed values
		/// until the schema lookup in SetConnectData replaces user name and password.
		/// </summary>
		private string server = "";
		private string username = "";
		private string password = "";
		
		public void SetConnectData(string schemaServer, string schemaUsername,string schemaPassword)
		{
			
			// The passed login is stored before GetConnection, which reads these fields, so the
			// schema lookup below runs under it.
			this.server = schemaServer;
			this.username = schemaUsername;
			this.password = schemaPassword;

			string schemaUsernameCode = "";
			string schemaPasswordCode = "";
			
			OracleConnection connection = GetConnection();
			if (connection != null)
			{
				
				OracleDataReader rdr = null;
				OracleDataReader rdr2 = null;

				try
				{
					VLogger translatedValues = new VLogger();

					string sqlText = "SELECT param_value FROM global WHERE param_id = 'ORACLE_SCHEMA'";

					OracleCommand cmd = connection.CreateCommand();
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = sqlText;

					rdr = cmd.ExecuteReader();

					if (rdr.Read())
					{
						schemaUsernameCode = rdr.GetString(0);
					}
					
					// A missing row or empty value keeps the passed user name; a one-character
					// code makes ReplaceClientKey return an empty string, which then replaces it.
					if (schemaUsernameCode.Length > 0)
					{
						username = translatedValues.ReplaceClientKey(schemaUsernameCode);
					}

					string sqlText2 = "SELECT param_value FROM global WHERE param_id = 'ORACLE_PASSWORD'";

					OracleCommand cmd2 = connection.CreateCommand();
					cmd2.CommandType = CommandType.Text;
					cmd2.CommandText = sqlText2;

					rdr2 = cmd2.ExecuteReader();

					if (rdr2.Read())
					{
						schemaPasswordCode = rdr2.GetString(0);
					}

					if (schemaPasswordCode.Length > 0)
					{
						password = translatedValues.ReplaceClientKey(schemaPasswordCode);
					}
				}
				catch(System.Exception ex)
				{
					MessageBox.Show("Error while calling SetConnectData: " + ex.Message);
				}
				finally
				{
					if (rdr != null)
					{
						rdr.Close();
					}
					if (rdr2 != null)
					{
						rdr2.Close();
					}
					// Both readers are closed before the connection; later calls open fresh
					// connections with the translated login.
					connection.Close();
				}	

			}
		}

		private string GetConnectionString()
		{
			// For example, server ORCL, user app and password pw give "User
			// Id=app;Password=pw;Data Source=ORCL".
			return "User Id=" + username + ";Password=" + password + ";Data Source=" + server;
		}

		/// <summary>
		/// Returns null instead of throwing, both when Open fails and when the state after Open is
		/// not Open; every caller tests for null.
		/// </summary>
		private OracleConnection GetConnection()
		{
			try
			{
				OracleConnection connection = new OracleConnection();

				string connectString = this.GetConnectionString();
				connection.ConnectionString = connectString;
				connection.Open();
				if (connection.State == System.Data.ConnectionState.Open)
				{
					return connection;
				}
			}
			catch(System.Exception ex)
			{
				MessageBox.Show("Unable to get connection to database: " + ex.Message);
			}
			return null;
		}

		public void ShowWorkflowGraphic(double projectId, double instanceId,int screenX, int screenY, int width, int height)
		{
			try
			{
				WorkflowGraphicHost newHost = new WorkflowGraphicHost();
				newHost.Left = screenX;
				newHost.Top = screenY;
				newHost.Width = width;
				newHost.Height = height;
				// The window is shown before the database work, so it is already on screen while
				// the picture and node details load.
				newHost.Show();

				// An empty path comes back when no picture could be written; LoadFile is still
				// called with it if a connection opens.
				string tempGraphicFilePath = LoadPictureFileFromDB(projectId);

				OracleConnection connection = GetConnection();
				if (connection != null)
				{
					// The connection stays open for LoadFile, which runs its per-node queries over
					// it.
					newHost.LoadFile(tempGraphicFilePath, instanceId, connection);
				}
				// The diagram is read by LoadFile, so its .gif copy and the empty temp file named
				// before it are removed.
				if (tempGraphicFilePath.Length > 0)
				{
					File.Delete(tempGraphicFilePath);
					File.Delete(Path.ChangeExtension(tempGraphicFilePath, null));
				}
			}
			catch(System.Exception ex)
			{
				MessageBox.Show("Unable to display workflow graphic control: " + ex.Message);
			}
		}

		/// <summary>
		/// Returns the path of the written .gif, or an empty string when there is no connection, no
		/// project row, an empty picture or an error.
		/// </summary>
		private string LoadPictureFileFromDB(double projectId)
		{
			FileStream fs = null;
			OracleConnection conn = null;
			OracleDataReader reader = null;

			try
			{
				conn = this.GetConnection();
				if (conn != null)
				{
					OracleCommand cmd = conn.CreateCommand();
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = "SELECT proj_picture FROM project WHERE project_id=:projectId";
					cmd.Parameters.AddWithValue("projectId", projectId);

					reader = cmd.ExecuteReader();

					if (reader.Read())
					{
						OracleBinary binaryData = reader.GetOracleBinary(0);
						
						if (binaryData.Length > 0)
						{
							string filename = System.IO.Path.GetTempFileName();
							filename += ".gif";

							fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
							fs.Write(binaryData.Value, 0, binaryData.Length);

							// Returning inside try still runs the finally block, so the stream is
							// closed and the file complete before the caller reads it.
							return filename;
						}

					}
				}
			}
			catch(System.Exception ex)
			{
				MessageBox.Show("Unable to write temporary workflow graphic picture to disk: " + ex.Message);
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
				}
				if (conn != null)
				{
					conn.Close();
				}
				if (fs != null)
				{
					fs.Close();
				}
			}
			return "";
		}
	}

	/// <summary>
	/// COM contract implemented by SyneTor; the fixed GUID keeps its identity stable for registered
	/// clients.
	/// </summary>
	[Guid("EB5AF66E-490E-4760-B256-5FC919AFAEC7")]	
	[ComVisible (true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]

	public interface IShowZalsalinWorkflow
	{	
		[DispId(1)]
		void SetConnectData(string server, string schemaUsername, string schemaPassword);
		[DispId(2)]
		void ShowWorkflowGraphic(double projectId, double instanceId, int screenX, int screenY, int width, int height);
	}

	
}
