using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Garlezo.Core.Database
{
	public class MasterDatabases
	{
		private string _connectionString = string.Empty;

		/// <summary>
		/// Lists all the databases on the master..sysdatabases.
		/// </summary>
		/// <param name="connectionString">The connection string for the connection with access to master database.</param>
		/// <returns>A list of database names.</returns>
		public List<string> ListAllDatabases(string connectionString)
		{
			// The string is kept in a field for the protected worker, so one instance shared
			// across threads can list against the wrong server.
			_connectionString = connectionString;
			return InternalListAllDatabases();
		}

		/// <summary>
		/// Lists all the databases on the master..sysdatabases.
		/// </summary>
		/// <returns>A list of database names.</returns>
		protected List<string> InternalListAllDatabases()
		{
			var databases = new List<string>();
			var connection = new SqlConnection(_connectionString);
			var command = new SqlCommand();

			command.Connection = connection;
			// Rows come back sorted by name, so the list is in alphabetical order.
			command.CommandText = "SELECT name FROM master..sysdatabases ORDER BY name";
			command.CommandType = CommandType.Text;

			var adapter = new SqlDataAdapter(command);
			var dataTable = new DataTable();

			connection.Open();
			try
			{
				adapter.Fill(dataTable);
			}
			finally
			{
				connection.Close();
			}

			foreach (DataRow row in dataTable.Rows)
			{
				databases.Add(row["name"].ToString());
			}

			return databases;
		}
	}
}
