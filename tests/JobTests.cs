/*
 * Runs each job of the tray program on a new Fixture and checks the result in the watcher's list,
 * the queue table and tbl_protect. Watcher jobs are checked through WaitQueued, which polls and
 * then waits a second more so that a late duplicate row would also be caught. The folder job is
 * called directly, so its rows are read at once. Private members of the main form are reached by
 * reflection through Field.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Common.DB;
using Xunit;

namespace EvriTro.Tests
{
	/// <summary>
	/// One test a job of the program, against the real database.
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// GetField gives null for a name that does not exist, so a renamed private field surfaces
		/// here as a NullReferenceException.
		/// </summary>
		private static T Field<T>(object owner, string name)
		{
			return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
		}

		[Fact]
		public void Start_ShowsTheTitleWatchesExistingFilesAndExitRemovesTheTrayIcon()
		{
			using (var fixture = new Fixture())
			{
				var existing = fixture.File("a.txt");
				var missing = Path.Combine(fixture.Folder, "missing.txt");
				// The missing file has a protect row but no file on disk, so the test can check
				// that start-up watches only files that exist.
				fixture.Protect(missing);
				// The title is expected to be the app name followed by the LiveProtect name, which
				// is App LiveProtect here.
				Program.AppName = "App";

				var form = new FrmMain();
				// Watched and the fixture's Dispose now read the form's own watcher, while the
				// fixture's Manager still holds the watcher it was built with.
				fixture.Watcher = Field<VALSAFENFileWatcher>(form, "axFileWatcher1");
				try
				{
					form.Show();

					Assert.Equal("App LiveProtect", form.Text);
					Assert.True(fixture.Watched(existing));
					Assert.False(fixture.Watched(missing));

					// The exit item is expected both to dispose the form and to hide the tray
					// icon, so no icon is left behind.
					Field<MenuItem>(form, "miExit").PerformClick();

					Assert.True(form.IsDisposed);
					Assert.False(Field<NotifyIcon>(form, "niLiveProtect").Visible);
				}
				finally
				{
					// The form's refresh timer is disposed here even when an assertion fails, so
					// it cannot fire after the test.
					Field<System.Timers.Timer>(form, "tmRefresh").Dispose();
				}
			}
		}

		[Fact]
		public void Refresh_WatchesFilesAddedToTheListAndUnwatchesDroppedOnes()
		{
			using (var fixture = new Fixture())
			{
				var kept = fixture.File("kept.txt");
				var dropped = fixture.File("dropped.txt");
				fixture.Manager.Refresh();
				// Refresh before Initialize is expected to start no watching at all.
				Assert.False(fixture.Watched(kept));

				fixture.Manager.Initialize();
				var added = fixture.File("added.txt");
				// Clearing bLiveProtect removes the file from GetLiveProtectFiles, which reads
				// only rows with bLiveProtect = 1, so the next Refresh should unwatch it.
				DB.Config().ExecuteNonQuery("UPDATE tbl_protect SET bLiveProtect = 0 WHERE tFname = ?", dropped);
				fixture.Manager.Refresh();

				Assert.True(fixture.Watched(kept));
				Assert.True(fixture.Watched(added));
				Assert.False(fixture.Watched(dropped));
			}
		}

		[Fact]
		public void ChangedFile_IsQueuedOnceAfterABurstWithTheDatePartOfItsProtectDates()
		{
			using (var fixture = new Fixture())
			{
				// The protect date carries a time of day, which the queue row is expected to drop
				// and keep only the day.
				var lastProtectDate = new DateTime(2026, 12, 1, 14, 35, 0);
				var file = fixture.File("a.txt", lastProtectDate: lastProtectDate);
				fixture.Manager.Initialize();

				File.AppendAllText(file, "1");
				File.AppendAllText(file, "2");
				// The three writes land well within the fixture's 300 ms ChangeSpan, so they are
				// expected to produce a single row.
				File.AppendAllText(file, "3");

				Assert.Equal(new[] { file }, fixture.WaitQueued(1));
				var row = fixture.Queued()[0];
				// The row's account must be the one the Fixture inserted for its login.
				Assert.Equal(new AccountRepository(DB.Config()).GetAccountId(fixture.Login), Convert.ToInt32(row["id_account"]));
				Assert.False(Convert.ToBoolean(row["bIsProsessed"]));
				Assert.Equal(lastProtectDate.Date, (DateTime)row["dLastprotecdate"]);
				Assert.Equal(DateTime.Today, (DateTime)row["dModDate"]);
			}
		}

		[Fact]
		public void RemovedFile_IsQueuedAndNoLongerWatched()
		{
			using (var fixture = new Fixture())
			{
				var file = fixture.File("a.txt");
				fixture.Manager.Initialize();

				File.Delete(file);

				Assert.Equal(new[] { file }, fixture.WaitQueued(1));
				Assert.False(fixture.Watched(file));
			}
		}

		[Fact]
		public void RenamedFile_FollowsInProtectIsWatchedUnderItsNewNameAndQueued()
		{
			using (var fixture = new Fixture())
			{
				var file = fixture.File("a.txt");
				var renamed = Path.Combine(fixture.Folder, "b.txt");
				fixture.Manager.Initialize();

				// A real rename is used so that the watcher reports a rename and not a delete
				// followed by a create.
				Fixture.Rename(file, renamed);

				Assert.Equal(new[] { renamed }, fixture.WaitQueued(1));
				Assert.True(fixture.Watched(renamed));
				Assert.False(fixture.Watched(file));
				// The protect row is expected to follow the file, leaving only the new name
				// live-protected.
				Assert.Equal(new[] { renamed }, ProtectRepository.GetLiveProtectFiles(fixture.Login));
			}
		}

		[Fact]
		public void Folder_QueuesEveryFileBelowItButTmpAndTildeNamesWithUnsetDates()
		{
			using (var fixture = new Fixture())
			{
				// These files get no protect rows, so the folder job must find them by walking the
				// tree itself.
				var top = fixture.File("tree/a.txt", false);
				var nested = fixture.File("tree/sub/b.doc", false);
				fixture.File("tree/sub/c.tmp", false);
				fixture.File("tree/sub/~d.txt", false);

				fixture.Engine.WriteFolderAndStartLiveProtect(Path.Combine(fixture.Folder, "tree"));

				// Rows come back ordered by id, so the top folder's file is expected to be written
				// before the file in its subfolder.
				Assert.Equal(new[] { top, nested }, fixture.QueuedNames());
				var row = fixture.Queued()[0];
				Assert.Equal(DateTime.MinValue, (DateTime)row["dLastprotecdate"]);
				Assert.Equal(DateTime.MinValue, (DateTime)row["dModDate"]);
			}
		}
	}
}
