/*
 * Turns file and folder events into live-backup work. Each file is either written straight to the
 * backup queue in the database or, while the upload agent runs, held in a shared string
 * collection. After each event, if no agent is running, a new one is started with that collection.
 * Folders are walked recursively, so every file under them goes through the same path.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using DorbeVex.Common.DB;

namespace EvriTro
{
    public class ProtectEngine
    {
        #region Fields
        /// <summary>
        /// Shared with each agent started below and locked while being added to; files collect here
        /// only while an agent is running.
        /// </summary>
        private StringCollection _filesToProtect = new StringCollection();
        #endregion

        #region Public
        public void WriteFileAndStartLiveProtect (string fileName)
        {
            AddFileToProtect(fileName);

            if (ValsafenUploadAgentProcess.ValsafenUploadAgentIsRuning) return;

            var agentProcess = new ValsafenUploadAgentProcess(_filesToProtect);
            agentProcess.Start();
        }


        public void WriteFolderAndStartLiveProtect (string folderName)
        {
            FolderLiveBackup(new DirectoryInfo(folderName));

            if (ValsafenUploadAgentProcess.ValsafenUploadAgentIsRuning) return;

            var agentProcess = new ValsafenUploadAgentProcess(_filesToProtect);
            agentProcess.Start();
        }


        public void RenameProtectedFileInDatabase(string oldName, string newName)
        {
            // Changes every tbl_protect row whose name matches exactly, for all logins, since no
            // user name is in the condition.
            DB.Config().ExecuteNonQuery("UPDATE tbl_protect SET tFname = ? WHERE tFname = ?", newName, oldName);
        }
        #endregion

        #region Private

        private void AddFileToProtect (string fileName)
        {
            Program.Log.Info("Trying to add file [{0}] to protect", fileName);

            // Names ending in .tmp, compared case-sensitively, or containing ~ anywhere are
            // skipped; for example, ~$report.docx and data.tmp never reach the queue.
            var fi = new FileInfo(fileName);

            // Исключение из живого бэкапа файлов с расширением *.tmp и *~*
            if ((fi.Extension == ".tmp") || (fi.Name.IndexOf('~') >= 0))
            {
                return;
            }

            if (ValsafenUploadAgentProcess.ValsafenUploadAgentIsRuning)
            {
                lock (_filesToProtect)
                {
                    _filesToProtect.Add(fileName);
                }
                Program.Log.Info("File [{0}] was added to strings collection", fileName);
            }
            else
            {
                Program.Log.Info("Write file [{0}] into LiveBackup", fileName);
                LiveProtect.WriteFileIntoLiveBackup(fileName, Program.Login);
            }
        }


        private void FolderLiveBackup(DirectoryInfo di)
        {
            Program.Log.Info("Trying to add folder [{0}] to protect", di.FullName);

            // обходим все файлы в директории и добавляем их на защиту.
            var files = di.GetFiles();

            Program.Log.Info("There are [{0}] files in folder [{1}]", files.Length, di.FullName);

            // A folder's files are added before its subfolders are walked, and the agent is
            // started only once, after the whole tree.
            foreach (FileInfo fi in files)
            {
                AddFileToProtect(fi.FullName);
            }

            // обходим все поддиректории. Рекурсия!!!
            var dirs = di.GetDirectories();

            Program.Log.Info("There are [{0}] folders in folder [{1}]", dirs.Length, di.FullName);

            foreach (DirectoryInfo d in dirs)
            {
                FolderLiveBackup(d);
            }
        }
        #endregion
    }
}
