/*
 * Checks licensing through a cached CMLicenseManager and confirms that the crib's recorded device
 * computer name matches this machine. CheckLicense returns true only when CheckLicensing succeeds.
 * It reports a license exception found as the innermost cause, rethrows other exceptions, and
 * reinitializes the manager after any failed check. VerifyCribDeviceComputerName runs its check at
 * most once per hour while the system is not idle, and an interlocked flag makes overlapping calls
 * skip the work. The check claims the crib's device name when it is empty, and otherwise compares
 * it with the machine name while ignoring case.
 */
using System;
using System.Net.NetworkInformation;
using Csla.WORMapper;
using ValviVik.ATR.BOL.Properties;
using ValviVik.ATR.Hardware;
using ValviVik.CribMaster.BOL.Managers;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Util;
using System.Threading;

namespace ValviVik.ATR.BOL
{
    /// <summary>
    /// Helper Methods for checking license
    /// </summary>
    public static class LicenseHelper
    {
        const int VERIFYCOMPUTERNAMEMINUTES = 60;        
        
        /// <summary>
        /// MinValue makes the first non-idle call run the check immediately.
        /// </summary>
        static DateTime _lastComputerNameCheck = DateTime.MinValue;
        /// <summary>
        /// The value is 0 when free and 1 while a check runs. It is claimed atomically with
        /// CompareExchange and released in the finally block.
        /// </summary>
        static int _lastComputerNameCheckBusy = 0;

        static CMLicenseManager _licensemanager;

        /// <returns>Returns the output of CMLicenseManager.CheckLicensing</returns>
        public static bool CheckLicense()
        {
            string warning = string.Empty;
            try
            {
                bool licensed = LicenseManager.CheckLicensing();
                if (licensed) return true;                    
            }
            catch(Exception ex)
            {
                // Only exceptions whose innermost cause is a LicenseException are absorbed and
                // reported. Anything else propagates unchanged.
                var lex = ExceptionHelper.GetInnermostException(ex) as LicenseException;
                if (lex == null) throw;
                warning = ex.Message;
                LicenseExceptionJustHappened(warning);
            }

            try
            {
                // The manager is reinitialized after any failed check, and errors here are
                // ignored, so the method still returns false.
                LicenseManager.Initialize();
            }
            catch (Exception)
            {
                                
            }

            return false;         
        }

        private static void LicenseExceptionJustHappened(string message)
        {
            if (Settings.Default.NotifyOnLicenseExpiry)
            {
                ATRLiteManager.Global.OnErrorMessage(message);
            }
        }

        /// <summary>
        /// This function checks the device computer name of the crib.
        /// If it does not exist, the function will set the device
        /// computer name to the current computer name.
        /// </summary>
        /// <returns>true or false depending upon the results</returns>
        public static bool VerifyCribDeviceComputerName()
        {
            bool isValid = true;
            //Verify that we are not already busy.  If we are, we won't add our work item
            if (Interlocked.CompareExchange(ref _lastComputerNameCheckBusy, 1, 0) == 0)
            {
                try
                {
                    if (!ATRLiteManager.Global.IsIdle)
                    {
                        // The timestamp advances only on success, so a failed check is retried on
                        // the next call instead of waiting an hour.
                        if ((DateTime.Now - _lastComputerNameCheck).TotalMinutes >= VERIFYCOMPUTERNAMEMINUTES)
                        {
                            Exception e = null;
                            isValid = VerifyCribDeviceComputerName(out e);
                            if (!isValid)
                            {
                                // A null exception means the name did not match or the crib record
                                // was not found, which raises a user warning. A caught exception
                                // is only logged. Both cases then mark the connection as
                                // disconnected.
                                if (e == null)
                                    ATRLiteManager.Global.OnWarningMessage(CommonResources.ATRMessage.Cannot_verify_the_machine_name_for_this_crib_running_in_disconnected_mode);
                                else ATRLiteManager.Logger.Warn("Unable to reach DB to verify computer name for crib.", e);
                                ATRLiteManager.SetDisconnected(e);
                            }
                            else
                                _lastComputerNameCheck = DateTime.Now;
                        }
                    }
                }
                finally
                {
                    // Clearing the flag in finally keeps an exception from blocking every later
                    // check.
                    _lastComputerNameCheckBusy = 0;
                }
            }

            // Calls that were skipped because another check was busy, idle, or too recent return
            // true.
            return isValid;
        }

        public static bool VerifyCribDeviceComputerName(out Exception e)
        {
            // Dual-port setups and all-remote machine types bypass the name check and count as
            // valid.
            if (MachineManager.GlobalManager.HaveDualPort()
                || ATRLiteManager.Global.AllRemoteMachineTypes())
            {
                e = null;
                return true;
            }

            bool isValid = true;

            e = null;
            try
            {
                string cribSystemComputer = Crib.GetField<string>("DeviceComputerName", ATRLiteManager.Global.ClientCrib);
                string myName = System.Environment.MachineName;
                if (string.IsNullOrEmpty(cribSystemComputer))
                {
                    // An empty stored name is claimed for this machine. The result depends on
                    // whether the crib record could be found and saved.
                    isValid = SetCribDeviceName(myName);
                }
                else
                {
                    if (cribSystemComputer.Equals(myName, StringComparison.CurrentCultureIgnoreCase))
                        isValid = true;
                    else isValid = false;
                }

            }
            catch (Exception ex)
            {
                e = ex;
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Returns false when the client crib record does not exist. Otherwise it saves the new
        /// name and returns true.
        /// </summary>
        internal static bool SetCribDeviceName(string myName)
        {
            bool isValid = false;
            Crib c = Crib.Get(ATRLiteManager.Global.ClientCrib);
            if (c != null)
            {
                c.DeviceComputerName = myName;
                c = (Crib)c.Save();
                isValid = true;
            }
            else
                isValid = false;

            return isValid;
        }

        public static CMLicenseManager LicenseManager
        {
            get
            {
                try
                {
                    // A new manager is built when none exists or the cached one reports itself
                    // stale.
                    if (_licensemanager == null || _licensemanager.IsStale)
                    {
                        _licensemanager = new CMLicenseManager();
                        _licensemanager.Initialize();
                    }
                }
                catch
                {
                    // If creating or initializing the manager throws, it is retried once outside
                    // the try, so a second failure reaches the caller.
                    _licensemanager = new CMLicenseManager();
                    _licensemanager.Initialize();
                }

                return _licensemanager; 

            }
        }
    }
}
