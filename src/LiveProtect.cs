/*
 * Queues one file for live backup under a login. It looks up the account, reads any existing
 * tbl_protect row for the file, and inserts a queue entry through LiveProtectFile, carrying over
 * the stored dates or filling them in.
 */
using System;
using System.Windows.Forms;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Common.DB;

namespace EvriTro
{
	/// <summary>
	/// LiveProtect class.
	/// </summary>
	public sealed class LiveProtect
	{
		/// <summary>
		/// Writes the file to database.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="login">The login.</param>
		public static void WriteFileIntoLiveBackup(string fileName, string login)
		{
			try
			{
				var accountRepository = new AccountRepository(DB.Config());

				int accountID = accountRepository.GetAccountId(login);

				// An unknown login yields 0 here; the file is then skipped without a log entry.
				if (accountID == 0)
				{
					return;
				}

				var liveProtectFile = LoadFile(fileName, login);

				if (liveProtectFile == null)
				{
					// insert
				    new LiveProtectFile(fileName).SaveForLiveProtect(login, accountID);
				}
				else
				{
					// update
					PlaceForLiveProtect(liveProtectFile, login, accountID);
				}

				Program.Log.Info("File has been added for live protect: [{0}]",
					              fileName);
			}
			catch (Exception ex)
			{
				// Any failure, including a database error, is logged and swallowed, so callers
				// cannot tell whether the file was queued.
				Program.Log.Error(ex, "LiveProtect.WriteFileIntoLiveBackup([{0}], [{1}])",
					                 fileName, login);
			}
		}

		private static LiveProtectFile LoadFile(string fileName, string userName)
		{
			const string cSQLstr = "SELECT dLastprotecdate, dModDate FROM tbl_protect WHERE tUsername = ? AND tFname = ?";

			var row = DB.Config().ExecuteQueryOne(cSQLstr, userName, fileName);

			// No row means the file was never protected, and the caller takes the insert path with
			// both dates at DateTime.MinValue.
			if (row == null) 
				return null;

			var result = new LiveProtectFile(fileName);

			// set fields
			try
			{
				if (!row.IsNull("dLastprotecdate"))
				{
					result.LastProtectDate = Convert.ToDateTime(row["dLastprotecdate"]);
				}

				if (!row.IsNull("dModDate"))
				{
					result.ModDate = Convert.ToDateTime(row["dModDate"]);
				}
			}
			catch (Exception ex)
			{
				// A bad date value is logged and the result is still returned, holding whatever
				// dates converted before the failure.
				Program.Log.Error(ex);
			}

			return result;
		}

		private static void PlaceForLiveProtect(LiveProtectFile file, string userName, int id)
		{
			// Missing dates become now, and SaveForLiveProtect then keeps only the date part; for
			// example, a null dModDate is stored as today's date.
			if (file.LastProtectDate == DateTime.MinValue)
			{
				file.LastProtectDate = DateTime.Now;
			}

			if (file.ModDate == DateTime.MinValue)
			{
				file.ModDate = DateTime.Now;
			}

			file.SaveForLiveProtect(userName, id);
		}
	}
}
