/*
 * Static helpers shared across the application. They build folder paths under the machine-wide
 * common application data folder and create each folder when it is first asked for. They also give
 * the per-user InfoPath form cache path, default network credentials and a date format, and probe
 * the machine through WMI for the logon type and through the network stack for connectivity. Only
 * strPath depends on another member, building on strApplicationPath.
 */
using System;
using System.Net;
using System.Management;
using System.Windows.Forms;
using System.Net.NetworkInformation;

using System.IO;


namespace PanelAssignment
{
    public static class CGlobal
    {
        /// <summary>
        /// The seconds follow the minutes after a space, not a colon, so text parsed with this
        /// format must use that layout.
        /// </summary>
        public const string strDateTimeExactFormatString = "yyyy/MM/dd HH:mm ss";
        /// <summary>
        /// Both names are public and writable, so changing them moves every folder built below; the
        /// application folder nests inside the company folder.
        /// </summary>
        public static string strPathCompany = "Contoso Labs";
        public static string strPathApplication = "Pannel Assignment";

        /// <summary>
        /// Recomputes the path and checks the disk on every read; CreateDirectory also makes the
        /// company folder if it is missing.
        /// </summary>
        public static string strApplicationPath
        {
            get
            {
                string strPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + String.Format("\\{0}\\{1}", strPathCompany, strPathApplication);
                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }
                return strPath;
            }
        }

        /// <summary>
        /// Creates a folder directly under the company folder, beside the application folder rather
        /// than inside it; an offset with backslashes gives nested folders, all created at once.
        /// </summary>
        public static string strGlobalPath(string strOffset)
        {
            string strPath = String.Format("{0}\\{1}\\{2}",
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), strPathCompany, strOffset);
            if (!Directory.Exists(strPath))
            {
                Directory.CreateDirectory(strPath);
            }
            return strPath;
        }

        /// <summary>
        /// Example: strPath("Logs") gives &lt;common
        /// data&gt;\&lt;company&gt;\&lt;application&gt;\Logs.
        /// </summary>
        public static string strPath(string strOffset)
        {
            string strPath = String.Format("{0}\\{1}", strApplicationPath, strOffset);
            if (!Directory.Exists(strPath))
            {
                Directory.CreateDirectory(strPath);
            }
            return strPath;
        }
        /// <summary>
        /// Unlike the other path members, this only builds the string and neither checks nor
        /// creates the folder.
        /// </summary>
        public static string strPathInfoPathCache
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                  @"\Microsoft\InfoPath\FormCache3";
            }
        }

        public static NetworkCredential nc = CredentialCache.DefaultNetworkCredentials;

        /// <summary>
        /// Returns the LogonType of the session named by the first WMI row's Dependent path; later
        /// rows are never read. Returns 99 when there are no rows or any step throws, after logging
        /// the exception.
        /// </summary>
        public static uint iLogonType
        {
            get
            {
                try
                {
                    ObjectQuery objQuery = new ObjectQuery("SELECT * FROM Win32_LoggedOnUser");

                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope(@"\\.\ROOT\cimv2"),
                         objQuery))
                    {
                        using (ManagementObjectCollection sessions = searcher.Get())
                        {
                            foreach (ManagementObject item in sessions)
                            {
                                using (ManagementObject item2 = new ManagementObject(item["Antecedent"].ToString()))
                                {
                                    using (ManagementObject item3 = new ManagementObject(item["Dependent"].ToString()))
                                    {
                                        uint u1 = ((uint)item3["LogonType"]);
                                        return u1;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (System.Exception objException)
                {
                    CTrace.vLogException(objException);
                }
                return 99;
            }
        }

        /// <summary>
        /// True unless some interface reports Up after skipping loopback, tunnel and names starting
        /// with "vmware " in lower case; with no interfaces it stays true. Exceptions are logged
        /// and rethrown, so callers must handle them.
        /// </summary>
        public static bool IsOffline
        {
            get
            {
                bool bIsOffline = true;
                try
                {
                    NetworkInterface[] NICs = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface Nic in NICs)
                    {
                        if (Nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        {
                            continue;
                        }
                        if (Nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        {
                            continue;
                        }
                        if (Nic.Name.ToLower().StartsWith("vmware "))
                        {
                            continue;
                        }
                        if (Nic.OperationalStatus == OperationalStatus.Up)
                        {
                            bIsOffline = false;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    CTrace.vLog("CGlobal::IsOffline() Exception " + ex);
                    throw;
                }
                return bIsOffline;
            }
        }

        public static DateTime NullDateTime
        {
            get
            {
                return new DateTime(2000, 1, 1);
            }
        }
    }
}
