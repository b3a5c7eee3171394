/*
 * Watches single files and turns raw file-system notifications into FileModified, FileRenamed and
 * FileRemoved events. Each file gets its own FileSystemWatcher, stored in _watchedFiles. Change,
 * Office temp-rename and Excel delete or rename notifications are held back for ChangeSpan
 * milliseconds on a pool thread through delegate BeginInvoke, then finished in a callback.
 * watchingList holds paths whose wait is under way, so a burst of notifications for one path
 * collapses into one event. ValsafenUploadAgentProcess writes queued file names into the live
 * backup and then launches the external upload agent, running again on exit while names remain
 * queued.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Diagnostics;
using System.Threading;
using VALSAFENOnlineBackup.Common;
using System.Linq;

namespace EvriTro
{
	public delegate void FileCreatedEventHandler(FileCreatedEventArgs args);
	public class VALSAFENFileWatcher
	{
		/// <summary>
		/// Only .doc, .docx and .ppt are registered. OnFileRenamed checks the old extension against
		/// these keys, and the null values are not used.
		/// </summary>
		public VALSAFENFileWatcher()
		{
			_officeExtensions.Add(".doc", null);
			_officeExtensions.Add(".docx", null);
			_officeExtensions.Add(".ppt", null);
		}

		#region PROPERTIES
		/// <summary>
		/// Holds paths passed to WatchFile whose extension is exactly ".xls" or ".xlsx". A delete
		/// or rename of one of these paths takes the delayed Excel route instead of being reported
		/// at once.
		/// </summary>
		readonly CaseInsensitiveStringHashTable _excelFiles = new CaseInsensitiveStringHashTable();

		readonly CaseInsensitiveStringHashTable _officeExtensions = new CaseInsensitiveStringHashTable();

		/// <summary>
		/// Maps each watched path, as passed in, to its FileSystemWatcher. The table is also the
		/// lock for every read or change of itself.
		/// </summary>
		readonly CaseInsensitiveStringHashTable _watchedFiles = new CaseInsensitiveStringHashTable();

		/// <summary>
		/// Used as a set of paths whose debounce wait is running. A path is added when the wait
		/// starts and removed when it ends.
		/// </summary>
		readonly CaseInsensitiveStringHashTable watchingList = new CaseInsensitiveStringHashTable();


		/// <summary>
		/// Value is in milliseconds because Thread.Sleep takes milliseconds, so the default 6000
		/// delays each debounced event by about six seconds.
		/// </summary>
		int _changeSpan = 6000;
		public int ChangeSpan
		{
			get { return _changeSpan; }
			set { _changeSpan = value; }
		}

		/// <summary>
		/// Returns the live table that WatchFile and UnwatchFile lock and change, not a snapshot.
		/// </summary>
		public CaseInsensitiveStringHashTable GetWatchFileList
		{
			get { return _watchedFiles; }
		}
		#endregion

		#region EVENTS
		public event FileCreatedEventHandler FileCreated;
		public event FileModifiedEventHandler FileModified;
		public event FileRenamedEventHandler FileRenamed;
		public event FileRemovedEventHandler FileRemoved;
		public event FolderCreatedEventHandler FolderCreated;
		public event FolderMovedEventHandler FolderMoved;
		#endregion

		#region DELEGATES...
		/// <summary>
		/// BeginInvoke on these delegates runs the sleep on a pool thread and hands the same args
		/// object to the completion callback.
		/// </summary>
		delegate FileModifiedEventArgs SleepTimeModifiedDelegate(FileModifiedEventArgs a);

		delegate FileRenamedEventArgs SleepTimeRenamedDelegate(FileRenamedEventArgs a);

		#endregion

		#region PUBLIC METHODS...
		/// <summary>
		/// Paths are compared in lower case, so "C:\A.txt" is skipped once "c:\a.txt" is watched.
		/// The watcher's Filter is the bare file name, so it reports only that one file in its
		/// folder.
		/// </summary>
		public void WatchFile(string fileName)
		{
			// Watcher events and their waits run on pool threads, so the table is changed under
			// its own lock.
			lock (_watchedFiles)
			{
				//Check if the file is already being watched
				if (_watchedFiles.Keys.Cast<string>().Any(watchedFile => watchedFile.ToLower() == fileName.ToLower()))
				{
					return;
				}
				//Load the file attributes
				var fInfo = new FileInfo(fileName);
				// The comparison is exact, so "Book.xls" is recorded but "Book.XLS" is not.
				if (fInfo.Extension == ".xls" || fInfo.Extension == ".xlsx")
				{
					if (!_excelFiles.ContainsKey(fileName))
					{
						_excelFiles.Add(fileName, null);
					}
				}
				//Create the instance
				var fsw = new FileSystemWatcher
				{
					//Folder where file is
					Path = fInfo.DirectoryName,

					//File name to be watched
					Filter = fInfo.Name
				};

				//Add CallBack Functions
				fsw.Changed += OnFileChanged;
				fsw.Deleted += OnFileDeleted;
				fsw.Renamed += OnFileRenamed;

				//Start the Service
				fsw.EnableRaisingEvents = true;

				//Add it to Hash Table
				_watchedFiles.Add(fileName, fsw);
			}
		}

		/// <summary>
		/// Finds the entry case-insensitively and turns its events off before dropping it. An
		/// unknown path is ignored.
		/// </summary>
		public void UnwatchFile(string fileName)
		{
			lock (_watchedFiles)
			{
				foreach (string file in _watchedFiles.Keys)
				{
					if (file.ToLower() != fileName.ToLower())
						continue;
					var fswRemoved = (FileSystemWatcher)_watchedFiles[file];
					fswRemoved.EnableRaisingEvents = false;
					_watchedFiles.Remove(file);
					// Leaving the loop right after Remove stops the enumeration from moving on
					// over a collection it has just changed.
					break;
				}
			}
		}

		#endregion

		#region EVENT CALLBACKS...

		/// <summary>
		/// A burst of writes becomes one event. If writes come at 0 s, 1 s and 3 s with ChangeSpan
		/// 6000, the first adds the path and starts the wait, the next two find it in watchingList
		/// and return, and FileModified fires at about 6 s. A write at 7 s starts a new wait.
		/// </summary>
		private void OnFileChanged(object sender, FileSystemEventArgs args)
		{
			// No event assigned
			if (FileModified == null)
				return;

			// Build event args
			var eArgs = new FileModifiedEventArgs { fileName = args.FullPath };

			// Let the handler decide if we should throw the changed event.
			lock (watchingList)
			{
				Program.Log.Info("Checking if [{0}] is being watched", eArgs.fileName);
				if (watchingList.Contains(eArgs.fileName))
				{
					Program.Log.Info("[{0}] is already being watched, terminating...", eArgs.fileName);
					return;
				}
				watchingList.Add(eArgs.fileName, null);
				Program.Log.Info("[{0}] was added to watching list", eArgs.fileName);
				var caller = new SleepTimeModifiedDelegate(SleepTimeModified);
				// The delegate itself is passed as state so the callback can call EndInvoke on it.
				caller.BeginInvoke(eArgs, RemoveChangedFile, caller);
			}
		}

		// Debounce timeout for FileChanged
		private FileModifiedEventArgs SleepTimeModified(FileModifiedEventArgs a)
		{
			Thread.Sleep(ChangeSpan);
			return a;
		}

		// Debounce timeout for FileRenamed
		private FileRenamedEventArgs SleepTimeRenamed(FileRenamedEventArgs a)
		{
			Thread.Sleep(ChangeSpan);
			return a;
		}

		/// <summary>
		/// The path is removed before FileModified is raised, so the next change starts a fresh
		/// wait. The handler runs outside the lock, so it does not block other callbacks.
		/// </summary>
		private void RemoveChangedFile(IAsyncResult ar)
		{
			var caller = (SleepTimeModifiedDelegate)ar.AsyncState;
			FileModifiedEventArgs eArgs = caller.EndInvoke(ar);
			lock (watchingList)
			{
				Program.Log.Debug("Stop watching [{0}]", eArgs.fileName);
				watchingList.Remove(eArgs.fileName);
			}
			FileModified(eArgs);
		}

		/// <summary>
		/// Deleting a tracked spreadsheet is not final at once: ThrowExcelEvent looks again after
		/// ChangeSpan. Other files are unwatched first, then reported removed.
		/// </summary>
		private void OnFileDeleted(object sender, FileSystemEventArgs args)
		{
			// No event assigned
			if (FileRemoved == null)
				return;

			// Build event args
			var eArgs = new FileRemovedEventArgs { fileName = args.FullPath };
			var fInfo = new FileInfo(args.FullPath);

			//Send OnModify for Existing Excel Instances
			if (_excelFiles.ContainsKey(fInfo.FullName))
			{
				var e = new FileModifiedEventArgs { fileName = fInfo.FullName };
				// Debounce the event raised by an overwriting excel save
				var caller = new SleepTimeModifiedDelegate(SleepTimeModified);
				// This wait does not use watchingList, so each delete notification starts its own
				// wait and its own event.
				caller.BeginInvoke(e, ThrowExcelEvent, caller);
				//Terminate the Throw Removed Event for Excel Files
				return;
			}

			//Stop the watching
			UnwatchFile(args.FullPath);
			// Let the handler decide if we should throw the removed event.
			FileRemoved(eArgs);
		}

		/// <summary>
		/// If the file exists again after the wait, it was replaced, not deleted, and is reported
		/// as modified. Otherwise it is unwatched and reported removed.
		/// </summary>
		private void ThrowExcelEvent(IAsyncResult ar)
		{
			var caller = (SleepTimeModifiedDelegate)ar.AsyncState;
			FileModifiedEventArgs e = caller.EndInvoke(ar);
			// Check if the file still exist
			if (!File.Exists(e.fileName))
			{
				//Build the proper args
				var eArgs = new FileRemovedEventArgs { fileName = e.fileName };

				//Terminate the Watchers
				UnwatchFile(eArgs.fileName);

				//Throw the correct Event
				FileRemoved(eArgs);

				//Terminate the Event				
				return;
			}
			//Throw the Changed Event
			FileModified(e);
		}

		/// <summary>
		/// Three cases are handled. A watched Office file renamed to .tmp is reported as modified
		/// after the wait. A tracked spreadsheet is checked again after the wait. Any other watched
		/// file moves its watcher to the new name and raises FileRenamed at once.
		/// </summary>
		private void OnFileRenamed(object sender, RenamedEventArgs args)
		{

			if (FileRenamed == null)
				return;

			//Build the parameters
			var eArgs = new FileRenamedEventArgs { oldName = args.OldFullPath, newName = args.FullPath };
			var oldFInfo = new FileInfo(args.OldFullPath);
			var newFInfo = new FileInfo(args.FullPath);
			Program.Log.Info("File [{0}] renamed to [{1}]", args.OldFullPath, args.FullPath);
			//Renamed to Temp => OnModify
			if (_officeExtensions.Contains(oldFInfo.Extension) && newFInfo.Extension == ".tmp")
			{
				var e1 = new FileModifiedEventArgs();
				lock (watchingList)
				{
					if (watchingList.Contains(oldFInfo.FullName)) return;
					watchingList.Add(oldFInfo.FullName, null);
					e1.fileName = oldFInfo.FullName;
					var caller = new SleepTimeModifiedDelegate(SleepTimeModified);
					caller.BeginInvoke(e1, RemoveOfficeFile, caller);
				}
			}
			else if (_excelFiles.ContainsKey(oldFInfo.FullName))
			{
				var e1 = new FileRenamedEventArgs { oldName = oldFInfo.FullName, newName = newFInfo.FullName };
				var caller = new SleepTimeRenamedDelegate(SleepTimeRenamed);
				caller.BeginInvoke(e1, ThrowRenamedExcelEvent, caller);
			}
			else
			{
				//Stop the execution...
				lock (_watchedFiles)
				{
					// The lock covers only the check, because WatchFile and UnwatchFile take the
					// same lock themselves.
					if (newFInfo.Extension == ".tmp" || !_watchedFiles.Contains(oldFInfo.FullName)) return;
				}
				WatchFile(args.FullPath);
				UnwatchFile(eArgs.oldName);
				FileRenamed(eArgs);
			}
		}

		/// <summary>
		/// If the new name exists after the wait, the watcher is moved to it and FileRenamed is
		/// raised. If not, the rename is reported as a change of the old name.
		/// </summary>
		private void ThrowRenamedExcelEvent(IAsyncResult ar)
		{
			var caller = (SleepTimeRenamedDelegate)ar.AsyncState;
			var e = caller.EndInvoke(ar);
			if (File.Exists(e.newName))
			{
				WatchFile(e.newName);
				UnwatchFile(e.oldName);
				FileRenamed(e);
			}
			else
			{
				//Should be treated as a changed event...
				var e1 = new FileModifiedEventArgs { fileName = e.oldName };
				FileModified(e1);
			}
		}

		/// <summary>
		/// WatchFile returns at once while the old path is still in _watchedFiles, so it adds a
		/// watcher only when that entry is gone. FileModified is raised either way.
		/// </summary>
		private void RemoveOfficeFile(IAsyncResult ar)
		{
			var caller = (SleepTimeModifiedDelegate)ar.AsyncState;
			FileModifiedEventArgs eArgs = caller.EndInvoke(ar);
			
			lock (watchingList)
			{
				watchingList.Remove(eArgs.fileName);
			}
			WatchFile(eArgs.fileName);
			FileModified(eArgs);
		}
		#endregion
	}

	/**
	 *	CALLBACK EVENT ARGS & DELEGATES
	 */
	public class FileCreatedEventArgs
	{
		public string fileName;
		public FileCreatedEventArgs()
		{
		}
	}

	public class FileModifiedEventArgs
	{
		public string fileName;
		public FileModifiedEventArgs()
		{
		}
	}

	public delegate void FileModifiedEventHandler(FileModifiedEventArgs args);

	public class FileRenamedEventArgs
	{
		public string oldName;
		public string newName;
		public FileRenamedEventArgs()
		{
		}
	}

	public delegate void FileRenamedEventHandler(FileRenamedEventArgs args);

	public class FileRemovedEventArgs
	{
		public string fileName;
		public FileRemovedEventArgs()
		{
		}
	}

	public delegate void FileRemovedEventHandler(FileRemovedEventArgs args);


	//FolderWatcher -- not implemented
	public class FolderCreatedEventArgs
	{
		public string folderName;
		public FolderCreatedEventArgs()
		{
		}
	}
	public class FolderMovedEventArgs
	{
		public string oldName;
		public string newName;
		public FolderMovedEventArgs()
		{
		}
	}
	public class FolderDeletedEventArgs
	{
		public string folderName;
		public FolderDeletedEventArgs()
		{
		}
	}
	public class FolderChangedEventArgs
	{
		public string folderName;
		public FolderChangedEventArgs()
		{
		}
	}
	public delegate void FolderChangedEventHandler(FolderChangedEventArgs args);
	public delegate void FolderCreatedEventHandler(FolderCreatedEventArgs args);
	public delegate void FolderMovedEventHandler(FolderMovedEventArgs args);
	public delegate void FolderDeletedEventHandler(FolderDeletedEventArgs args);

	/// <summary>
	/// Writes the pending file names into the live backup, then runs the external agent and repeats
	/// when names were added during the run.
	/// </summary>
	public class ValsafenUploadAgentProcess
	{
		/// <summary>
		/// The constructor replaces this instance with the caller's collection, so both sides share
		/// one list.
		/// </summary>
		private readonly StringCollection filesToProtect = new StringCollection();

		public ValsafenUploadAgentProcess(StringCollection filesToProtect)
		{
			Program.Log.Info("Init ValsafenUploadAgent Process: [{0}] files to protect.", filesToProtect.Count);
			this.filesToProtect = filesToProtect;

		}

		/// <summary>
		/// Process names are upper-cased before comparing with "SOSUPLOADAGENT". Any exception
		/// while listing processes is logged and gives false.
		/// </summary>
		public static bool ValsafenUploadAgentIsRuning
		{
			get
			{
				try
				{
					Program.Log.Info("Detecting wether ValsafenUploadAgent is runing...");
					foreach (Process process in Process.GetProcesses())
					{
						if (process.ProcessName.ToUpper() == "SOSUPLOADAGENT")
						{
							Program.Log.Info("Detected");
							return true;
						}
					}
					Program.Log.Info("Not detected");
					return false;
				}
				catch (Exception ex)
				{
					Program.Log.Error(ex);
					return false;
				}
			}
		}
		/// <summary>
		/// Each queued name is written and the list is cleared under its lock. The agent is then
		/// started with arguments like backupnow "user" liveprotect. A null login becomes "", and
		/// quotes are stripped so the login stays one argument.
		/// </summary>
		public void Start()
		{
			if (filesToProtect != null && filesToProtect.Count > 0)
			{
				// ProtectEngine adds to the same list from watcher threads under this lock, so no
				// name is added between the copy, the writes and the Clear.
				lock (filesToProtect)
				{
					if (Program.Log.IsDebugEnabled)
					{
						string[] files = new string[filesToProtect.Count];
						filesToProtect.CopyTo(files, 0);
						Program.Log.Debug("Writing files into LiveBackup: [{0}]", string.Join("; ", files));
					}
					foreach (string file in filesToProtect)
					{
						LiveProtect.WriteFileIntoLiveBackup(file, Program.Login);

					}
					Program.Log.Info("Clear FilesToProtect list");
					filesToProtect.Clear();
				}
			}

			try
			{
				var process = new Process();
				process.StartInfo.FileName = Path.Combine(ApplicationSettings.ApplicationFolder, "sosuploadagent.exe");
				process.StartInfo.Arguments = string.Format("backupnow \"{0}\" liveprotect", (Program.Login ?? string.Empty).Replace("\"", string.Empty));
				Program.Log.Info("Starting ValsafenUploadAgent: [{0}] with arguments [{1}]", process.StartInfo.FileName, process.StartInfo.Arguments);
				process.EnableRaisingEvents = true;
				// Exited is hooked before Start, so the restart check in OnExited runs for this
				// launch.
				process.Exited += OnExited;
				process.Start();
			}
			catch (Exception ex)
			{
				Program.Log.Error(ex);
			}
		}

		/// <summary>
		/// The finished process is disposed. If names were queued while it ran, they are logged and
		/// Start runs again, so the cycle repeats until the list is empty at exit.
		/// </summary>
		void OnExited(object sender, EventArgs e)
		{
			Program.Log.Info("ValsafenUploadAgent process Exit");
			((Process)sender).Dispose();
			if (filesToProtect != null && filesToProtect.Count > 0)
			{
				Program.Log.Info("Not all files were protected");
				lock (filesToProtect)
				{
					if (Program.Log.IsWarnEnabled)
					{
						string[] files = new string[filesToProtect.Count];
						filesToProtect.CopyTo(files, 0);
						Program.Log.Warn("The following were not protected: [{0}]", string.Join("; ", files));
					}
				}
				Start();
			}
		}
	}
}
