/*
 * Connects to the plant through the root inverter I153, using a user name and password from the
 * command line. It attaches console printers to the dialog's events and to three parameter tags,
 * then sends a fixed series of read requests and two writes to I604. The handlers are attached
 * before Start, so any event raised while the link comes up reaches them. Main sleeps five seconds
 * before Stop so that replies to the last requests can still be printed.
 */
using System;
using System.Threading;
using PanelAssignment;

namespace Example
{
    /// <summary>
    /// Reads an SMA plant through the root inverter I153: Example.exe [user|installer] [password]
    /// </summary>
    class Program
    {
        /// <summary>
        /// Shared by the three tags registered below. Of its many arguments it prints only the
        /// serial number, the text value, and the parameter's description and units; the type, time
        /// and six numeric words are ignored.
        /// </summary>
        static void OnParamValue(ulong uiSerialNo, CSmaParameter objSmaParameter, byte bType, DateTime dtm, string strValue,
            uint uiValue1, uint uiValue2, uint uiValue3, uint uiValue4, uint uiValue5, uint uiValue6)
        {
            Console.WriteLine("{0} {1}: {2} {3}", uiSerialNo, objSmaParameter.description, strValue, objSmaParameter.units);
        }

        static void Main(string[] args)
        {
            string strUserName = args.Length > 0 ? args[0] : "user";
            // The password is read only when a user name is also given, so with one argument it
            // stays 0000.
            string strPassword = args.Length > 1 ? args[1] : "0000";

            CSmaDialog objSmaDialog = new CSmaDialog();
            objSmaDialog.OnDeviceAnnouncement += (d, uiSerialNo, uiDeviceType, bArchiveCode) =>
                Console.WriteLine("Device {0} type {1:X4} archive code {2:X2}", uiSerialNo, uiDeviceType, bArchiveCode);
            objSmaDialog.OnParameterChange += (d, uiSerialNo, objSmaParameter, uiValue, uiMax, uiDivisor, dtm) =>
                Console.WriteLine("{0} {1} set to {2} of {3}", uiSerialNo, objSmaParameter.description, uiValue, uiMax);
            objSmaDialog.OnPowerOutputMeasurement += (d, uiSerialNo, uiValue, dtm) =>
                Console.WriteLine("{0} power output {1} W at {2}", uiSerialNo, uiValue, dtm);
            objSmaDialog.OnDailyOutputMeasurement += (d, uiSerialNo, uiValue, dtm) =>
                Console.WriteLine("{0} generated today {1} Wh at {2}", uiSerialNo, uiValue, dtm);
            // AddParamValueNotificationHandler is static, so these registrations belong to the
            // class rather than to objSmaDialog; Lookup finds each parameter by the tag text.
            foreach (string strTag in new[] { "Total Power", "Total generated today", "Total generated" })
                CSmaDialog.AddParamValueNotificationHandler(CSmaParameter.Lookup(strTag), OnParamValue);

            // Start takes the root inverter's serial number; the other requests and writes go out
            // after it.
            objSmaDialog.Start(CSmaDialog.uiSerialNoI153, strUserName, strPassword);
            objSmaDialog.GetDailyOutputTotal();
            objSmaDialog.GetPowerToGrid();
            objSmaDialog.GetComponentSettings();
            objSmaDialog.GetGridMonitoringSettings();
            objSmaDialog.GetDeviceSettings();
            // Writes name their target by serial number, here I604: 4000 for the active power
            // setting, then MFR switched on.
            objSmaDialog.SetSbActivePower(CSmaDialog.uiSerialNoI604, 4000);
            objSmaDialog.SetMFR(CSmaDialog.uiSerialNoI604, true);
            // Gives the replies time to arrive as events before Stop ends the dialog.
            Thread.Sleep(5000);
            objSmaDialog.Stop();
        }
    }
}
