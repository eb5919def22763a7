using System;
using System.IO;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// Local copies of linked files: a server file is copied into the LinkedFiles folder next to the application, so
    /// that it can be shown offline.
    /// </summary>
    public static class LocalLinks
    {
        private static string Folder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LinkedFiles"); }
        }

        private static string LocalPath(string fileName)
        {
            return Path.Combine(Folder, Path.GetFileName(fileName));
        }

        /// <summary>The path of the local copy of the file, or null when there is none.</summary>
        public static string LocalFileExist(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            string local = LocalPath(fileName);
            return File.Exists(local) ? local : null;
        }

        /// <summary>
        /// Copies the file to the local folder when copy is true and the file can be read, and returns the local
        /// copy's path; null when there is no local copy.
        /// </summary>
        public static string GetFile(string fileName, bool copy)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            if (copy && File.Exists(fileName))
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    File.Copy(fileName, LocalPath(fileName), true);
                }
                catch (Exception ex)
                {
                    Logger.Log(string.Format("Linked file {0} could not be copied: {1}", fileName, ex.Message));
                }
            }
            return LocalFileExist(fileName);
        }
    }
}
