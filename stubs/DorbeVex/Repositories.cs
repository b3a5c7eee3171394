// Stand-in for the maker's repositories (DorbeVex.Client.Library.Repositories), on the tables of
// db/schema.sql.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DorbeVex.Client.Library.Repositories
{
	public class AccountRepository
	{
		private readonly Common.DB.DB db;

		public AccountRepository(Common.DB.DB db)
		{
			this.db = db;
		}

		/// <summary>
		/// The login's account id, or 0 for an unknown login.
		/// </summary>
		public int GetAccountId(string login)
		{
			var row = db.ExecuteQueryOne("SELECT id_account FROM tbl_account WHERE tUsername = ?", login);
			return row == null ? 0 : Convert.ToInt32(row["id_account"]);
		}
	}

	public class ProtectRepository
	{
		public static List<string> GetLiveProtectFiles(string login)
		{
			return Common.DB.DB.Config()
				.ExecuteQuery("SELECT tFname FROM tbl_protect WHERE tUsername = ? AND bLiveProtect = 1", login)
				.Rows.Cast<DataRow>().Select(row => (string)row["tFname"]).ToList();
		}
	}
}
