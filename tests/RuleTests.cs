/*
 * Checks the rules beneath the jobs: a login without an account, the spreadsheet and office-file
 * branches that decide an event after the ChangeSpan, many renames settling at once, and the
 * case-insensitive table. File changes are made with File calls and real renames. Each outcome is
 * read back from the queue, the watcher's list and tbl_protect. Where two rows may land in either
 * order, the names are sorted before comparison.
 */
using System;
using System.IO;
using System.Linq;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Common.DB;
using Xunit;

namespace EvriTro.Tests
{
	/// <summary>
	/// The rules that the jobs rest on: the unknown login, the spreadsheet and office branches of
	/// the watcher, and the case-insensitive table.
	/// </summary>
	public class RuleTests
	{
		[Fact]
		public void UnknownLogin_QueuesNothing()
		{
			using (var fixture = new Fixture())
			{
				var file = fixture.File("a.txt");
				var unknown = "unknown-" + fixture.Login;

				// GetAccountId gives 0 for a login with no tbl_account row, and the test expects
				// that to stop any row from being written.
				LiveProtect.WriteFileIntoLiveBackup(file, unknown);

				// The unknown login is queried directly, because Fixture.Queued filters on the
				// fixture's own login.
				Assert.Empty(DB.Config().ExecuteQuery("SELECT * FROM tbl_liveBackupFilesToBeProcessed WHERE tUsername = ?", unknown).Rows);
			}
		}

		[Fact]
		public void DeletedSpreadsheet_IsModifiedWhenItIsBackAfterChangeSpanAndRemovedWhenNot()
		{
			using (var fixture = new Fixture())
			{
				var back = fixture.File("back.xls");
				var gone = fixture.File("gone.xlsx");
				// saved.tmp has no protect row and plays the temporary copy that an editor renames
				// over the original on save.
				var saved = fixture.File("saved.tmp", false);
				fixture.Manager.Initialize();

				File.Delete(back);
				Fixture.Rename(saved, back);
				// By the end of the ChangeSpan, back.xls exists again under its own name while
				// gone.xlsx does not. The first is expected to count as modified and stay watched,
				// and the second as removed and be unwatched.
				File.Delete(gone);

				Assert.Equal(new[] { back, gone }, fixture.WaitQueued(2).OrderBy(name => name));
				Assert.True(fixture.Watched(back));
				Assert.False(fixture.Watched(gone));
			}
		}

		[Fact]
		public void OfficeFileRenamedToTmp_CountsAsOneChangeOfTheOriginal()
		{
			using (var fixture = new Fixture())
			{
				var document = fixture.File("a.doc");
				fixture.Manager.Initialize();

				Fixture.Rename(document, Path.Combine(fixture.Folder, "a.tmp"));
				// The office file goes to a.tmp and a new a.doc appears in its place, which is
				// expected to count as one change of a.doc and not as a rename to a.tmp.
				File.WriteAllText(document, "saved");

				Assert.Equal(new[] { document }, fixture.WaitQueued(1));
				Assert.True(fixture.Watched(document));
				Assert.Equal(new[] { document }, ProtectRepository.GetLiveProtectFiles(fixture.Login));
			}
		}

		[Fact]
		public void RenamedSpreadsheet_IsRenamedWhenTheNewNameStaysAndModifiedWhenItGoes()
		{
			using (var fixture = new Fixture())
			{
				var stays = fixture.File("stays.xls");
				var staysRenamed = Path.Combine(fixture.Folder, "stays2.xls");
				var goes = fixture.File("goes.xls");
				var goesRenamed = Path.Combine(fixture.Folder, "goes2.xls");
				fixture.Manager.Initialize();

				Fixture.Rename(stays, staysRenamed);
				Fixture.Rename(goes, goesRenamed);
				// goes2.xls is gone by the time the wait ends, so goes is expected to be queued
				// under its old name and keep its protect row. stays is expected to move to
				// stays2.xls in both the queue and tbl_protect.
				File.Delete(goesRenamed);

				Assert.Equal(new[] { goes, staysRenamed }, fixture.WaitQueued(2).OrderBy(name => name));
				Assert.True(fixture.Watched(staysRenamed));
				Assert.False(fixture.Watched(stays));
				Assert.Equal(new[] { goes, staysRenamed }, ProtectRepository.GetLiveProtectFiles(fixture.Login).OrderBy(name => name));
			}
		}

		[Fact]
		public void SpreadsheetsRenamedTogether_AreAllWatchedUnderTheirNewNames()
		{
			// Their waits end together on pool threads, which watch and unwatch at the same time.
			using (var fixture = new Fixture())
			{
				var names = Enumerable.Range(0, 40).Select(i => fixture.File(i + ".xls")).ToArray();
				fixture.Manager.Initialize();

				foreach (var name in names)
				{
					// Each name gains an x, turning for example 0.xls into 0.xlsx, which stays a
					// spreadsheet name.
					Fixture.Rename(name, name + "x");
				}

				// Forty rows are expected, one per rename, with no extra row appearing during the
				// extra second that WaitQueued waits.
				Assert.Equal(40, fixture.WaitQueued(40).Length);
				Assert.All(names, name => Assert.True(fixture.Watched(name + "x")));
				Assert.All(names, name => Assert.False(fixture.Watched(name)));
			}
		}

		[Fact]
		public void CaseInsensitiveTable_ContainsAndRemoveIgnoreCase()
		{
			var table = new CaseInsensitiveStringHashTable { { "/Folder/File.DOC", null } };

			Assert.True(table.Contains("/folder/file.doc"));
			table.Remove("/FOLDER/file.Doc");
			// The table is empty only if Remove found the entry despite the different case of its
			// key.
			Assert.Empty(table);
		}
	}
}
