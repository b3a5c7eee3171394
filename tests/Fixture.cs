using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DorbeVex.Common.DB;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvriTro.Tests
{
	/// <summary>
	/// A new login with its account and folder, and the watcher, manager and engine joined as FrmMain
	/// joins them, with a short ChangeSpan.
	/// </summary>
	public class Fixture : IDisposable
	{
		public readonly string Login = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
		public readonly string Folder;
		public VALSAFENFileWatcher Watcher = new VALSAFENFileWatcher { ChangeSpan = 300 };
		public readonly ProtectEngine Engine = new ProtectEngine();
		public readonly FileWatcherManager Manager;

		public Fixture()
		{
			Program.Login = Login;
			Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Login)).FullName;
			DB.Config().ExecuteNonQuery("INSERT INTO tbl_account (tUsername) VALUES (?)", Login);
			Manager = new FileWatcherManager(Watcher);
			Watcher.FileModified += e => Engine.WriteFileAndStartLiveProtect(e.fileName);
			Watcher.FileRemoved += e => Engine.WriteFileAndStartLiveProtect(e.fileName);
			Watcher.FileRenamed += e =>
			{
				Engine.RenameProtectedFileInDatabase(e.oldName, e.newName);
				Engine.WriteFileAndStartLiveProtect(e.newName);
			};
		}

		/// <summary>
		/// Creates the file and, unless protect is false, its live-protected row in tbl_protect.
		/// </summary>
		public string File(string name, bool protect = true, DateTime? lastProtectDate = null)
		{
			var fileName = Path.Combine(Folder, name);
			Directory.CreateDirectory(Path.GetDirectoryName(fileName));
			System.IO.File.WriteAllText(fileName, "data");
			if (protect)
			{
				Protect(fileName, lastProtectDate);
			}
			return fileName;
		}

		public void Protect(string fileName, DateTime? lastProtectDate = null)
		{
			DB.Config().ExecuteNonQuery("INSERT INTO tbl_protect (tUsername, tFname, bLiveProtect, dLastprotecdate) VALUES (?, ?, 1, ?)",
				Login, fileName, lastProtectDate);
		}

		public DataRow[] Queued()
		{
			return DB.Config().ExecuteQuery("SELECT * FROM tbl_liveBackupFilesToBeProcessed WHERE tUsername = ? ORDER BY id", Login)
				.Rows.Cast<DataRow>().ToArray();
		}

		public string[] QueuedNames()
		{
			return Queued().Select(row => (string)row["tFilename"]).ToArray();
		}

		public bool Watched(string fileName)
		{
			return Watcher.GetWatchFileList.ContainsKey(fileName);
		}

		/// <summary>
		/// Waits for the queue to hold count rows, then a few ChangeSpans more so that a late extra row
		/// would be seen.
		/// </summary>
		public string[] WaitQueued(int count)
		{
			WaitFor(() => Queued().Length >= count);
			Thread.Sleep(1000);
			return QueuedNames();
		}

		[DllImport("libc")]
		private static extern int rename(string oldName, string newName);

		/// <summary>
		/// Renames as the system does: Mono's File.Move links the new name and unlinks the old one,
		/// which a watcher sees as a delete.
		/// </summary>
		public static void Rename(string oldName, string newName)
		{
			Assert.Equal(0, rename(oldName, newName));
		}

		public static void WaitFor(Func<bool> condition)
		{
			var end = DateTime.Now.AddSeconds(15);
			while (!condition() && DateTime.Now < end)
			{
				Thread.Sleep(100);
			}
		}

		public void Dispose()
		{
			foreach (var fileName in Watcher.GetWatchFileList.Keys.Cast<string>().ToList())
			{
				Watcher.UnwatchFile(fileName);
			}
			Directory.Delete(Folder, true);
		}
	}
}
