// Stands in for CribMaster's auto-updater (CMAppSync): SyncSettings holds the update location, ApplicationSync compares
// and copies program files from it (a folder path or file:// URL).
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CMAppSync
{
    public sealed class SyncSettings : ApplicationSettingsBase
    {
        private static readonly SyncSettings _default = (SyncSettings)Synchronized(new SyncSettings());

        public static SyncSettings Default
        {
            get { return _default; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ProgramUpdateURL
        {
            get { return (string)this["ProgramUpdateURL"]; }
            set { this["ProgramUpdateURL"] = value; }
        }
    }

    public class ApplicationSync
    {
        private const string StagingFolder = "Update";

        private static string ApplicationDirectory
        {
            get { return Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location); }
        }

        private static string SourceDirectory(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : url;
        }

        private static string[] ChangedFiles(string url, string localDir)
        {
            string source = SourceDirectory(url);
            if (!Directory.Exists(source))
                return new string[0];
            return Directory.GetFiles(source).Where(f =>
            {
                var local = new FileInfo(Path.Combine(localDir, Path.GetFileName(f)));
                var remote = new FileInfo(f);
                return !local.Exists || local.Length != remote.Length || local.LastWriteTimeUtc < remote.LastWriteTimeUtc;
            }).ToArray();
        }

        public bool UpdateAvailable(string url, string localDir, string targetDir)
        {
            return ChangedFiles(url, localDir).Length > 0;
        }

        public void FetchUpdate(string url, string localDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            foreach (string file in ChangedFiles(url, localDir))
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
        }

        public bool UpdateRequired()
        {
            string url = SyncSettings.Default.ProgramUpdateURL;
            return !string.IsNullOrEmpty(url) && UpdateAvailable(url, ApplicationDirectory, ApplicationDirectory);
        }

        public event Action<string> ErrorMessage;
        public event EventHandler UpdaterReady;
        public event Action<object, string> Logging;
        public event Action<object, string> LoggingExtended;

        public void DownloadUpdate()
        {
            string url = SyncSettings.Default.ProgramUpdateURL;
            try
            {
                Logging?.Invoke(this, "Fetching the application update from " + url);
                FetchUpdate(url, ApplicationDirectory, Path.Combine(ApplicationDirectory, StagingFolder));
                LoggingExtended?.Invoke(this, "Update staged in " + Path.Combine(ApplicationDirectory, StagingFolder));
                UpdaterReady?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                ErrorMessage?.Invoke(e.Message);
            }
        }

        public void RestartApplication()
        {
            string staging = Path.Combine(ApplicationDirectory, StagingFolder);
            if (Directory.Exists(staging))
            {
                foreach (string file in Directory.GetFiles(staging))
                {
                    string target = Path.Combine(ApplicationDirectory, Path.GetFileName(file));
                    if (File.Exists(target))
                        File.Move(target, target + ".old." + DateTime.Now.Ticks);
                    File.Move(file, target);
                }
            }
            Process current = Process.GetCurrentProcess();
            Process.Start(current.MainModule.FileName, string.Join(" ", Environment.GetCommandLineArgs().Skip(1)));
            Environment.Exit(0);
        }
    }
}
