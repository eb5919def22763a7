/*
 * Checks a web location for newer diagnostic utilities and downloads them into the Diagnostics
 * folder beside the executable. It then opens that folder in the shell and shuts the application
 * down. The update step runs only when an update URL is configured. Opening the folder and exiting
 * depend only on the folder existing afterwards, and otherwise an error message is shown.
 */
using System;
using System.Text;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using CommonResources;
using CMAppSync;

namespace ValviVik.ATR.BOL
{
    public static class DiagnosticUtilitiesMgr
    {
        private static readonly string DiagFolder = "Diagnostics";

        public static void OpenUtilities()
        {
            string exePath = Path.GetDirectoryName(Application.ExecutablePath);
            string utilitiesDirPath = Path.Combine(exePath, DiagFolder);

            if (!string.IsNullOrEmpty(CMAppSync.SyncSettings.Default.ProgramUpdateURL))
            {
                // Builds the Diagnostics URL under the configured base and adds a slash only when
                // one is missing, so bases ending in "updates" and "updates/" both give
                // "updates/Diagnostics/".
                StringBuilder url = new StringBuilder(SyncSettings.Default.ProgramUpdateURL);
                if (!SyncSettings.Default.ProgramUpdateURL.EndsWith("/"))
                    url.Append("/");
                url.Append(DiagFolder);
                url.Append("/");

                ApplicationSync sync = new ApplicationSync();
                if (sync.UpdateAvailable(url.ToString(), utilitiesDirPath, utilitiesDirPath))
                {
                    ATRLiteManager.Global.OnActionMessage(ATRMessage.Downloading_Application_Updates);
                    sync.FetchUpdate(url.ToString(), utilitiesDirPath, utilitiesDirPath);
                    // Clears the status message shown during the download.
                    ATRLiteManager.Global.OnActionMessage(string.Empty);
                }
            }

            if (Directory.Exists(utilitiesDirPath))
            {
                Process.Start(utilitiesDirPath);

                // Forcibly terminate Top Station - make sure that it's done
                CancelEventArgs args = new CancelEventArgs();
                Application.Exit(args);
                // Exit reports through args whether a form refused to close; the application would
                // then keep running, so an exception is raised instead of returning normally.
                if (args.Cancel)
                    throw new Exception("Application termination cancelled");
            }
            else
            {
                ATRLiteManager.Global.OnErrorMessage(ATRMessage.Diagnostics_folder_nonexist);
            }
        }
    }
}
