/*
 * Keeps a file watcher's watch list in step with the live-protect file list stored for the current
 * login. Initialize does the first load, watching only names that exist on disk, and then sets a
 * flag. Refresh does nothing until that flag is set; after that it reloads the list, watches new
 * names and unwatches names that are no longer listed.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DorbeVex.Client.Library.Repositories;
using DorbeVex.Common;

namespace EvriTro
{
	public class FileWatcherManager
	{
		private readonly VALSAFENFileWatcher fileWatcher;
		/// <summary>
		/// Set only at the end of Initialize, so a Refresh that arrives earlier returns without
		/// touching the watcher.
		/// </summary>
		private bool initialized;

		public FileWatcherManager(VALSAFENFileWatcher fileWatcher)
		{
			Guard.AgainstNull(fileWatcher, "fileWatcher");

			this.fileWatcher = fileWatcher;
		}

		public void Initialize()
		{
			Program.Log.Info("Initialize FileWatcherManager");
			Program.Log.Info("Loading [{0}] LiveProtect files from database...", Program.Login);

			var fileNames = GetLiveProtectFiles();

			Program.Log.Info("Successfully. Result collection contains [{0}] files", fileNames.Count);

			foreach (var fileName in fileNames)
			{
				if (!File.Exists(fileName))
				{
					Program.Log.Debug("Doesn't exists [{0}]", fileName);
					continue;
				}

				fileWatcher.WatchFile(fileName);
				Program.Log.Debug("Watching [{0}]", fileName);
			}

			initialized = true;
		}

		public void Refresh()
		{
			if (!initialized)
			{
				return;
			}

			Program.Log.Debug("Refreshing watching list for [{0}]", Program.Login);

			try
			{
				var fileNames = GetLiveProtectFiles();

				// Holds the names from the current list as keys. A duplicate name makes Add throw,
				// which the catch below logs, ending this refresh.
				var hashtable = new Hashtable();
				var oldFileNames = new Hashtable();

				foreach (var fileName in fileNames)
				{
					hashtable.Add(fileName, null);

					if (!fileWatcher.GetWatchFileList.ContainsKey(fileName))
					{
						fileWatcher.WatchFile(fileName);
					}
				}

				// The unwatch loop below works on this copy of the watched names rather than on
				// the watcher's own list, taken under the lock that the watcher changes it under.
				lock (fileWatcher.GetWatchFileList)
				{
					foreach (string fileName in fileWatcher.GetWatchFileList.Keys)
					{
						oldFileNames.Add(fileName, null);
					}
				}

				// Example: with a and b watched and b and c listed, c was watched above and a is
				// unwatched here.
				foreach (string fileName in oldFileNames.Keys)
				{
					if (!hashtable.ContainsKey(fileName))
					{
						fileWatcher.UnwatchFile(fileName);
					}
				}

			}
			catch (System.Exception ex)
			{
				Program.Log.Error(ex, "Can't refresh");
			}
		}

		private List<string> GetLiveProtectFiles()
		{
			return ProtectRepository.GetLiveProtectFiles(Program.Login);
		}
	}
}
