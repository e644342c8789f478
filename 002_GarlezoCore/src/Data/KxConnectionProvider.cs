/*
 * Supplies SQL Server connection strings and opened connections from one shared Connection object,
 * which is built from configuration the first time CurrentConnection is read. When the
 * ConnectionName app setting is empty, the "Garlezo" and "Web" entries of the connectionStrings
 * section fill it. Otherwise a ConnectionManager returns the connection with that name. The
 * default string prefers the main string and falls back to the web string. The command timeout
 * comes from the CommandTimeout app setting, defaulting to 30 with a floor of 15.
 */
using Garlezo.Core.Database;
using System.Configuration;
using System.Data.SqlClient;
using System.Web;

namespace Garlezo.Core.Data
{
	public class KxConnectionProvider
	{
		#region Fields

		/// <summary>
		/// Created on the first read of ConnectionProvider; every caller then shares its
		/// CurrentConnection.
		/// </summary>
		private static KxConnectionProvider _connectionProvider;
		private Connection _currentConnection;

		#endregion Fields

		#region Singletons

		/// <summary>
		/// Gets a reference to this data access's connection provider.
		/// </summary>
		public static KxConnectionProvider ConnectionProvider
		{
			get
			{
				if (_connectionProvider == null)
				{
					_connectionProvider = new KxConnectionProvider();
				}

				return _connectionProvider;
			}
		}

		#endregion Singletons

		#region Public properties

		/// <summary>
		/// Default connection string
		/// </summary>
		public string DefaultConnectionString
		{
			get
			{
				// The main string wins, and the web string is used only when the main one is
				// absent.
				if (CurrentConnection.HasConnectionString)
				{
					return CurrentConnection.ConnectionString;
				}
				else if (CurrentConnection.HasWebConnectionString)
				{
					return CurrentConnection.WebConnectionString;
				}
				else
				{
					throw new System.Exception("No connection settings found");
				}
			}
		}

		/// <summary>
		/// Gets the default database connection.
		/// </summary>
		public SqlConnection DefaultConnection
		{
			get
			{
				// Each read creates and opens a new connection, which the caller must close or
				// dispose.
				var cn = new SqlConnection(DefaultConnectionString);
				cn.Open();

				return cn;
			}
		}

		/// <summary>
		/// Gets the web connection string.
		/// </summary>
		public string WebConnectionString
		{
			get
			{
				if (CurrentConnection.HasWebConnectionString)
				{
					return CurrentConnection.WebConnectionString;
				}
				else
				{
					throw new System.Exception("No connection settings found");
				}
			}
		}

		/// <summary>
		/// Gets the web database connection.
		/// </summary>
		public SqlConnection WebConnection
		{
			get
			{
				var cn = new SqlConnection(WebConnectionString);
				cn.Open();

				return cn;
			}
		}

		/// <summary>
		/// Gets the KxConnection string.
		/// </summary>
		public string KxConnectionString
		{
			get
			{
				if (CurrentConnection.HasConnectionString)
				{
					return CurrentConnection.ConnectionString;
				}
				else
				{
					throw new System.Exception("No connection settings found");
				}
			}
		}

		/// <summary>
		/// Gets the KxConnection.
		/// </summary>
		public SqlConnection KxConnection
		{
			get
			{
				var cn = new SqlConnection(KxConnectionString);
				cn.Open();

				return cn;
			}
		}

		/// <summary>
		/// Gets or sets the current connection.
		/// </summary>
		public Connection CurrentConnection
		{
			get
			{
				if (_currentConnection == null)
				{
					// If configuration yields nothing, the field stays null and this getter
					// returns null, so every later read retries the load.
					InitialiseDefaultConnection();
				}

				return _currentConnection;
			}

			// Assigning bypasses configuration, and assigning null makes the next read load from
			// configuration again.
			set { _currentConnection = value; }
		}

		#endregion Public properties

		#region Private methods

		private void InitialiseDefaultConnection()
		{
			if (_currentConnection == null)
			{
				// A non-empty name selects the connection through ConnectionManager, while a
				// missing or empty name falls back to the connectionStrings section.
				string connectionName = ConfigurationManager.AppSettings["ConnectionName"];

				// Try old method
				if (string.IsNullOrEmpty(connectionName))
				{
					ConnectionStringSettings kxConnectionString = ConfigurationManager.ConnectionStrings["Garlezo"];
					ConnectionStringSettings webConnectionString = ConfigurationManager.ConnectionStrings["Web"];

					if (kxConnectionString != null || webConnectionString != null)
					{
						_currentConnection = new Connection();

						// An entry whose string is empty leaves that property unassigned.
						if (kxConnectionString != null && !string.IsNullOrEmpty(kxConnectionString.ConnectionString))
						{
							_currentConnection.ConnectionString = kxConnectionString.ConnectionString;
						}

						if (webConnectionString != null && !string.IsNullOrEmpty(webConnectionString.ConnectionString))
						{
							_currentConnection.WebConnectionString = webConnectionString.ConnectionString;
						}
					}
				}
				else
				{
					ConnectionManager manager;

					if (HttpContext.Current != null)
					{
						// Inside a web request the manager is rooted at the application's physical
						// root folder.
						manager = new ConnectionManager(HttpContext.Current.Server.MapPath("~\\"));
					}
					else
					{
						// Outside a web request a manager registered with the service locator is
						// used, else a default-constructed one.
						manager = ServiceLocator.ServiceLocator.ResolveService<ConnectionManager>() ?? new ConnectionManager();
					}

					// This throws only when the manager holds no connections at all.
					if (manager.Connections.Count == 0)
						throw new System.Exception("No connection settings found");

					_currentConnection = manager.GetConnection(connectionName);
				}

				int commandTimeout = 0;
				string timeoutSetting = ConfigurationManager.AppSettings["CommandTimeout"];

				// A missing or non-numeric setting gives 30, so "abc" becomes 30.
				if (!int.TryParse(timeoutSetting, out commandTimeout))
				{
					commandTimeout = 30;
				}

				// Make sure we allow enough time
				if (commandTimeout < 15)
				{
					// For example "5" or "0" becomes 15, while "60" stays 60.
					commandTimeout = 15;
				}

				// The legacy path with neither entry present leaves no connection, so no timeout
				// is applied.
				if (_currentConnection != null)
				{
					_currentConnection.CommandTimeout = commandTimeout;
				}
			}
		}

		#endregion Private methods
	}
}
