// Stand-in for the maker's database library (DorbeVex.Common.DB): hands on to MySqlConnector, with
// the connection string "DB" of the program's config file. Values fill the SQL's ? in order.
using System.Configuration;
using System.Data;
using MySqlConnector;

namespace DorbeVex.Common.DB
{
	public class DB
	{
		private readonly string connectionString;

		private DB(string connectionString)
		{
			this.connectionString = connectionString;
		}

		public static DB Config()
		{
			return new DB(ConfigurationManager.ConnectionStrings["DB"].ConnectionString);
		}

		public DataTable ExecuteQuery(string sql, params object[] values)
		{
			using (var connection = new MySqlConnection(connectionString))
			using (var reader = Command(connection, sql, values).ExecuteReader())
			{
				var table = new DataTable();
				table.Load(reader);
				return table;
			}
		}

		/// <summary>
		/// The first row of the result, or null when there is none.
		/// </summary>
		public DataRow ExecuteQueryOne(string sql, params object[] values)
		{
			var table = ExecuteQuery(sql, values);
			return table.Rows.Count == 0 ? null : table.Rows[0];
		}

		public int ExecuteNonQuery(string sql, params object[] values)
		{
			using (var connection = new MySqlConnection(connectionString))
			{
				return Command(connection, sql, values).ExecuteNonQuery();
			}
		}

		private static MySqlCommand Command(MySqlConnection connection, string sql, object[] values)
		{
			connection.Open();
			var command = new MySqlCommand(sql, connection);
			foreach (var value in values)
			{
				command.Parameters.Add(new MySqlParameter { Value = value });
			}
			return command;
		}
	}
}
