// Stands in for the CribMaster utility library (ValviVik.CribMaster.Util): exception unwrapping, the licence
// exception, the database server's clock and the machine's network address.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace ValviVik.CribMaster.Util
{
    public static class ExceptionHelper
    {
        public static Exception GetInnermostException(Exception ex)
        {
            while (ex != null && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex;
        }

        public static string GetInnermostMessage(Exception ex)
        {
            Exception inner = GetInnermostException(ex);
            return inner == null ? string.Empty : inner.Message;
        }
    }

    /// <summary>What a failed licence check throws (callers look for it inside the exception they catch).</summary>
    public class LicenseException : Exception
    {
    }

    /// <summary>
    /// The database server's time: the offset is read from the "Base" store by TRANS.InitDatabaseTimeSettings().
    /// </summary>
    public static class DateTimeHelper
    {
        internal static TimeSpan DatabaseOffset { get; set; }

        public static DateTime Now
        {
            get { return DateTime.Now.Add(DatabaseOffset); }
        }
    }

    public static class Network
    {
        public static string GetDefaultMACAddress()
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .FirstOrDefault(n => n.GetPhysicalAddress().GetAddressBytes().Length > 0);
            return nic == null ? string.Empty : nic.GetPhysicalAddress().ToString();
        }
    }
}
