/*
 * Keeps a copy of one file so a caller can put the original back after a change goes wrong. Backup
 * copies the source to the backup path, Restore puts the backup in place of the source, and Delete
 * removes the backup. Each of them catches and logs any exception and reports failure as false.
 * Both Dispose and the finalizer call Delete, so Restore must run before the helper is disposed.
 */
using System;
using System.IO;

namespace ZALRELIN.Common
{
    public class FileBackupHelper : IDisposable
    {
        private const string DefaultBackupExtension = ".tmp";
        private string sourcePath;
        private string backupPath;

        public FileBackupHelper(string sourcePath) : this(sourcePath, string.Empty)
        {
        }

        public FileBackupHelper(string sourcePath, string backupPath)
        {
            this.sourcePath = sourcePath;
            this.backupPath = backupPath;
            if (string.IsNullOrEmpty(backupPath))
            {
                // For example "data.xml" backs up to "data.xml.tmp".
                this.backupPath = sourcePath + DefaultBackupExtension;
            }
        }

        ~FileBackupHelper()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The flag is ignored; the backup file is deleted on both paths.
            this.Delete();
        }

        public bool Backup()
        {
            try
            {
                FileInfo file = new FileInfo(sourcePath);
                if (file.Exists)
                {
                    // Overwrite is on, so an older backup at the same path is replaced.
                    FileInfo backupFile = file.CopyTo(backupPath, true);
                    return backupFile.Exists;
                }
            }
            catch (Exception ex)
            {
                Loger.Write("Backup file error: ", ex);
            }
            // Also false when the source file does not exist.
            return false;
        }

        public bool Restore()
        {
            try
            {
                FileInfo backupFile = new FileInfo(backupPath);
                if (backupFile.Exists)
                {
                    // Replace moves the backup onto the source, so the backup file is gone
                    // afterwards; it throws if the source file is missing, which ends up as false.
                    FileInfo file = backupFile.Replace(sourcePath, null);
                    return file.Exists;
                }
            }
            catch (Exception ex)
            {
                Loger.Write("Restore file error: ", ex);
            }
            return false;
        }

        public bool Delete()
        {
            try
            {
                FileInfo backupFile = new FileInfo(backupPath);
                if (backupFile.Exists)
                {
                    backupFile.Delete();
                }
                // True also when there was no backup to delete.
                return true;
            }
            catch (Exception ex)
            {
                Loger.Write("Delete Backup Error: ", ex);
                return false;
            }
        }

        public string SourcePath
        {
            get { return this.sourcePath; }
        }

        public string BackupPath
        {
            get { return this.backupPath; }
        }
    }
}
