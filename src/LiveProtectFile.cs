using System;
using DorbeVex.Common.DB;

namespace EvriTro
{
	/// <summary>
	/// One pending row for the live-backup queue. DateTime.MinValue marks a date that has not been
	/// set.
	/// </summary>
	public class LiveProtectFile
	{
		private const string insertSql = @"
	INSERT INTO tbl_liveBackupFilesToBeProcessed 
		(tUsername, tFilename, id_account, bIsProsessed, dLastprotecdate, dModDate) 
	VALUES (?, ?, ?, ?, ?, ?)";

		private readonly string fileName;

		private DateTime lastProtectDate;
		private DateTime modDate;

		public LiveProtectFile(string fileName)
		{
			// An empty name is rejected too, and is reported as ArgumentNullException.
			if (String.IsNullOrEmpty(fileName))
			{
				throw new ArgumentNullException("fileName");
			}

			this.fileName = fileName;
			lastProtectDate = DateTime.MinValue;
			modDate = DateTime.MinValue;
		}

		/// <summary>
		/// Gets or sets the last protect date.
		/// </summary>
		/// <value>The last protect date.</value>
		public DateTime LastProtectDate
		{
			get { return lastProtectDate; }
			set { lastProtectDate = value; }
		}


		/// <summary>
		/// Gets or sets the mod date.
		/// </summary>
		/// <value>The mod date.</value>
		public DateTime ModDate
		{
			get { return modDate; }
			set { modDate = value; }
		}

		/// <summary>
		/// Saves for live protect.
		/// </summary>
		public void SaveForLiveProtect(string userName, int id)
		{
			// Only the date part is stored. For example, 14:35 on a given day is saved as 00:00 of
			// that day. MinValue is passed through unchanged. Every row is inserted as not yet
			// processed.
			DateTime from = lastProtectDate != DateTime.MinValue ? lastProtectDate.Date : DateTime.MinValue;
			DateTime to = modDate != DateTime.MinValue ? modDate.Date : DateTime.MinValue;

			DB.Config().ExecuteNonQuery(insertSql, userName, fileName, id, false, from, to);
		}
	}
}
