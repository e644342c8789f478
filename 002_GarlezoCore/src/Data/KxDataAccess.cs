using Garlezo.Core.Utility;
using System;
using System.Data.SqlClient;
using System.Text;

namespace Garlezo.Core.Data
{
	public class KxDataAccess
	{
		#region Properties

		public static string ConnectionString
		{
			get { return KxConnectionProvider.ConnectionProvider.DefaultConnectionString; }
		}

		public static int CommandTimeout
		{
			get
			{
				return KxConnectionProvider.ConnectionProvider.CurrentConnection.CommandTimeout;
			}
		}

		public static SqlConnection Connection
		{
			get
			{
				return KxConnectionProvider.ConnectionProvider.DefaultConnection;
			}
		}

		#endregion Properties

		#region Database to Xml helper methods

		/// <summary>
		/// Returns a field of a data reader as an XML element whose value
		/// is wrapped in CDATA
		/// </summary>
		public static string FieldToString(SqlDataReader reader, int idx)
		{
			// Immaculate the field name
			string tag = reader.GetName(idx).ToLower();

			// NULL becomes an empty CDATA section, so it cannot be told apart from an empty
			// string.
			if (reader.IsDBNull(idx))
			{
				return "          <" + tag + "><![CDATA[]]></" + tag + ">";
			}
			else
			{
				// Indented with ten spaces to nest inside the caller's XML; a "]]>" in the value is
				// split across two CDATA sections, so it cannot close the section early.
				return "          <" + tag + "><![CDATA[" + DBObjectToString(reader, idx).Replace("]]>", "]]]]><![CDATA[>") + "]]></" + tag + ">";
			}
		}

		/// <summary>
		/// Converts a field of a data reader to a string, base64-encoding
		/// binary and text data
		/// </summary>
		public static string DBObjectToString(SqlDataReader reader, int idx)
		{
			// Type names are lowercased so the switch matches regardless of the case the server
			// reports.
			var dataType = reader.GetDataTypeName(idx).ToLower();

			switch (dataType)
			{
				case "binary":
					return DbBinaryEncode(reader, idx);

				case "bit":
					return reader.GetBoolean(idx).ToString();

				case "datetime":
					// The "F" pattern follows the current culture, so the same value can format
					// differently on another machine.
					return reader.GetDateTime(idx).ToString("F");

				case "image":
					return DbBinaryEncode(reader, idx);

				case "smalldatetime":
					return reader.GetDateTime(idx).ToString("F");

				case "timestamp":
					return DbBinaryEncode(reader, idx);

				case "uniqueidentifier":
					return reader.GetGuid(idx).ToString();

				case "varbinary":
					return DbBinaryEncode(reader, idx);

				case "xml":
					return KxBase64.Base64Encode(reader.GetValue(idx).ToString());

				case "text":
					return KxBase64.Base64Encode(reader.GetValue(idx).ToString());

				case "ntext":
					return KxBase64.Base64Encode(reader.GetValue(idx).ToString());

				default:
					return reader.GetValue(idx).ToString();
			}
		}

		/// <summary>
		/// Returns a byte[] as a base64-encoded string
		/// </summary>
		public static string DbBinaryEncode(SqlDataReader reader, int idx)
		{
			// Calling GetBytes with a null buffer returns the field length, which sizes the array;
			// fields over int.MaxValue bytes make Convert throw an OverflowException.
			byte[] blob = new byte[Convert.ToInt32(reader.GetBytes(idx, 0, null, 0, int.MaxValue))];
			reader.GetBytes(idx, 0, blob, 0, blob.Length);

			return KxBase64.Base64Encode(blob);
		}

		#endregion Database to Xml helper methods
	}
}
