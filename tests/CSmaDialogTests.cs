/*
 * Runs CSmaDialog against an in-process CSmaPlant, which each test starts in its constructor and
 * reaches through the SMA_BLUETOOTH_LINK variable pointing at the plant's local port. Run wraps
 * each test's work. RunDialog makes the dialog, retrying while an earlier instance still blocks
 * construction. It lets the test subscribe to events before Start, runs Start with a time limit,
 * then the job, then Stop. Run then forces a collection so the dialog is finalized before the next
 * test. Handle records parameter values per sender through static notification handlers, which
 * Dispose clears along with stopping the plant.
 */
namespace PanelAssignment.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using SmaPlant;
    using Xunit;

    // The dialog's jobs against the plant stand-in, started in-process. CSmaDialog allows one instance per
    // process until the last is finalized, so each test stops its dialog and lets it go before the next.
    public class CSmaDialogTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own plant
        /// on its own port.
        /// </summary>
        readonly CSmaPlant objPlant = new CSmaPlant();
        /// <summary>
        /// The three inverter serial numbers whose values the measurement and settings tests
        /// expect; results are looked up or sorted by key, so order does not matter.
        /// </summary>
        static readonly ulong[] aInverters = { CSmaDialog.uiSerialNoI153, CSmaDialog.uiSerialNoI604, CSmaDialog.uiSerialNoI282 };

        public CSmaDialogTests()
        {
            objPlant.Start();
            // Links opened afterwards connect to this plant; tests that need another endpoint
            // overwrite the variable themselves.
            Environment.SetEnvironmentVariable("SMA_BLUETOOTH_LINK", "127.0.0.1:" + objPlant.iPort);
        }

        public void Dispose()
        {
            // Handlers added through the static AddParamValueNotificationHandler outlive the
            // dialog, so they are cleared here or they would still fire during the next test.
            CSmaDialog.ResetParamValueNotificationHandler();
            objPlant.Stop();
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart, so about ten seconds, and returns quietly on
        /// timeout; the assertions after it then show which value is missing.
        /// </summary>
        static void WaitFor(Func<bool> bDone)
        {
            for (int i = 0; i < 100 && !bDone(); i++)
                Thread.Sleep(100);
        }

        // Start a dialog, let the job run on it, stop it, and wait until it is finalized.
        static void Run(Action<CSmaDialog> job, string strUserName = "user", string strPassword = "0000", Action<CSmaDialog> subscribe = null)
        {
            RunDialog(job, strUserName, strPassword, subscribe ?? (d => { }));
            // RunDialog has returned, so nothing here still refers to the dialog; collecting and
            // waiting for finalizers frees the single-instance slot for the next Run.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Kept as a separate, non-inlined method so that once it returns, no frame of Run holds
        /// the dialog and the collection in Run can finalize it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RunDialog(Action<CSmaDialog> job, string strUserName, string strPassword, Action<CSmaDialog> subscribe)
        {
            CSmaDialog objSmaDialog = null;
            // The constructor throws while a previous dialog is not yet finalized. Each failure
            // collects, waits for finalizers and sleeps 100 ms. At i == 100 the filter is false,
            // so the 101st failure reaches the test.
            for (int i = 0; objSmaDialog == null; i++)
            {
                try { objSmaDialog = new CSmaDialog(); }
                catch (Exception) when (i < 100) { GC.Collect(); GC.WaitForPendingFinalizers(); Thread.Sleep(100); }
            }
            // Subscribing before Start lets handlers also catch events raised while Start runs.
            subscribe(objSmaDialog);
            // Stop runs even when Start or the job throws, so every dialog is stopped before Run
            // collects it.
            try
            {
                // Start runs on a task so that a hang fails after 30 s instead of blocking; an
                // exception from Start comes out of Wait wrapped in an AggregateException.
                Assert.True(System.Threading.Tasks.Task.Run(() => objSmaDialog.Start(CSmaDialog.uiSerialNoI153, strUserName, strPassword)).Wait(30000), "Start did not complete.");
                job(objSmaDialog);
            }
            finally { objSmaDialog.Stop(); }
        }

        // Handler values by sender for one parameter key.
        static ConcurrentDictionary<ulong, uint[]> Handle(ushort uiKey, ConcurrentDictionary<ulong, string> dctText = null)
        {
            // Each notification replaces that sender's earlier values, so the dictionary holds the
            // last six words per device and its Count is the number of senders heard.
            ConcurrentDictionary<ulong, uint[]> dct = new ConcurrentDictionary<ulong, uint[]>();
            CSmaDialog.AddParamValueNotificationHandler(CSmaParameter.Lookup(uiKey), (uiSerialNo, objSmaParameter, bType, dtm, strValue, v1, v2, v3, v4, v5, v6) =>
            {
                dct[uiSerialNo] = new[] { v1, v2, v3, v4, v5, v6 };
                // The text form is kept only when the caller passes a dictionary for it.
                if (dctText != null) dctText[uiSerialNo] = strValue;
            });
            return dct;
        }

        /// <summary>
        /// Takes the first tag whose top byte is 0x01 and keeps its low 24 bits: 0x01000134 gives
        /// 308, while 0x0000012F is passed over. First throws when no tag has that top byte.
        /// </summary>
        static uint uiTagInForce(uint[] aTags) => aTags.First(ui => (ui >> 24) == 0x01) & 0xFFFFFF;

        /// <summary>
        /// With the wrong password Start still completes and devices are still announced, but every
        /// inverter stays logged off in the plant.
        /// </summary>
        [Theory]
        [InlineData("user", "0000", true)]
        [InlineData("installer", "1111", true)]
        [InlineData("user", "1111", false)]
        public void StartAnnouncesTheDevicesAndLogsOn(string strUserName, string strPassword, bool bLoggedOn)
        {
            ConcurrentDictionary<ulong, ushort> dctTypes = new ConcurrentDictionary<ulong, ushort>();
            bool[] abLoggedOn = null;
            StringWriter objLog = new StringWriter();
            // The plant writes its log from its own threads, so the writer is synchronized.
            objPlant.objLog = TextWriter.Synchronized(objLog);
            // Logon state is sampled during the job, before Stop logs off; the two-second sleep
            // leaves time for keep-alive pings.
            Run(d => { abLoggedOn = objPlant.aDevices.Where(p => p.bInverter).Select(p => p.bLoggedOn).ToArray(); Thread.Sleep(2000); },
                strUserName, strPassword, d => d.OnDeviceAnnouncement += (s, uiSerialNo, uiType, bArchiveCode) => dctTypes[uiSerialNo] = uiType);

            // Every device of the plant, not only the three inverters, must be announced with its
            // type.
            Assert.Equal(objPlant.aDevices.ToDictionary(p => (ulong)p.uiSerialNo, p => p.uiInvType).OrderBy(kv => kv.Key), dctTypes.OrderBy(kv => kv.Key));
            Assert.All(abLoggedOn, b => Assert.Equal(bLoggedOn, b));
            // Start pings five times; the keep-alive then pings every device that answered the logon.
            int iPings = objLog.ToString().Split('\n').Count(str => str.Contains(" rx ") && str.Substring(str.IndexOf(" rx ") + 4).Split('-')[16] == "03");
            // At least five from Start plus three more from the keep-alive.
            Assert.True(iPings >= 5 + 3, "Pings: " + iPings);
        }

        [Fact]
        public void StartFailsWhenNoLogonPingComes()
        {
            // Port 0 lets the system pick a free port; this listener never sends anything, so no
            // LogonPing reaches the dialog.
            TcpListener objSilentLink = new TcpListener(IPAddress.Loopback, 0);
            objSilentLink.Start();
            Environment.SetEnvironmentVariable("SMA_BLUETOOTH_LINK", "127.0.0.1:" + ((IPEndPoint)objSilentLink.LocalEndpoint).Port);
            try
            {
                // Start's exception comes out of Task.Wait as an AggregateException, and its inner
                // exception carries the dialog's message.
                AggregateException ex = Assert.Throws<AggregateException>(() => Run(d => { }));
                Assert.Equal("Failed to start dialog. No LogonPing received.", ex.InnerException.Message);
            }
            finally { objSilentLink.Stop(); }
        }

        [Fact]
        public void AReadPumpEndsWhenItsOwnLinkIsClosed()
        {
            // A second plant on its own port, so the two links have separate connections.
            CSmaPlant objPlant2 = new CSmaPlant();
            objPlant2.Start();
            CBluetoothDesktop objLink = new CBluetoothDesktop(), objLink2 = new CBluetoothDesktop();
            ManualResetEvent evtPump2Shutdown = new ManualResetEvent(false);
            // Only the second link's pump shutdown is watched.
            objLink2.OnReadPumpShutdown += d => evtPump2Shutdown.Set();
            objLink.Connect(CBluetoothDesktop.baI153);
            // Switching the variable between the two Connect calls sends the first link to the
            // constructor's plant and the second to objPlant2.
            Environment.SetEnvironmentVariable("SMA_BLUETOOTH_LINK", "127.0.0.1:" + objPlant2.iPort);
            objLink2.Connect(CBluetoothDesktop.baI153);

            objLink.Disconnect();
            // Closing the first link must not end the second link's pump within three seconds.
            Assert.False(evtPump2Shutdown.WaitOne(3000), "Another link's Disconnect ended this link's pump.");
            objPlant2.Stop();
            // Stopping objPlant2 closes the second link from the plant side, which must end its
            // pump within five seconds.
            Assert.True(evtPump2Shutdown.WaitOne(5000), "The pump went on after the plant closed the link.");
        }

        [Fact]
        public void StopLogsOffAndAStartAfterItWorks()
        {
            int iAnnouncements = 0;
            Run(d => { });
            // After Stop, no device in the plant is left logged on.
            Assert.DoesNotContain(objPlant.aDevices, p => p.bLoggedOn);
            // The second Run can only start once the first dialog is finalized; the announcement
            // count shows it really ran Start.
            Run(d => { }, subscribe: d => d.OnDeviceAnnouncement += (s, uiSerialNo, uiType, bArchiveCode) => Interlocked.Increment(ref iAnnouncements));
            Assert.True(iAnnouncements >= 3);
        }

        [Fact]
        public void GetDailyOutputTotalDeliversEachInvertersDailyValue()
        {
            ConcurrentDictionary<ulong, ulong> dctDaily = new ConcurrentDictionary<ulong, ulong>();
            // Registered before Run so the handler is in place when the replies arrive; the key is
            // looked up by the parameter's name.
            ConcurrentDictionary<ulong, uint[]> dctHandled = Handle(CSmaParameter.Lookup("Total generated today").uiKey);
            // Waits until both the event and the static handler have heard all three inverters.
            Run(d => { d.GetDailyOutputTotal(); WaitFor(() => dctDaily.Count == 3 && dctHandled.Count == 3); },
                subscribe: d => d.OnDailyOutputMeasurement += (s, uiSerialNo, uiValue, dtm) => dctDaily[uiSerialNo] = uiValue);

            foreach (ulong uiSerialNo in aInverters)
            {
                Assert.Equal(objPlant.objDevice(uiSerialNo).uiTodayWh, dctDaily[uiSerialNo]);
                // The handler's first word must carry the same value as the event.
                Assert.Equal(objPlant.objDevice(uiSerialNo).uiTodayWh, (ulong)dctHandled[uiSerialNo][0]);
            }
        }

        [Fact]
        public void GetPowerToGridRaisesOnPowerOutputMeasurementPerInverter()
        {
            ConcurrentDictionary<ulong, ulong> dctPower = new ConcurrentDictionary<ulong, ulong>();
            Run(d => { d.GetPowerToGrid(); WaitFor(() => dctPower.Count == 3); },
                subscribe: d => d.OnPowerOutputMeasurement += (s, uiSerialNo, uiValue, dtm) => dctPower[uiSerialNo] = uiValue);

            // Exactly the three inverters must report, each with the plant's iPowerW.
            Assert.Equal(aInverters.OrderBy(ui => ui), dctPower.Keys.OrderBy(ui => ui));
            Assert.All(aInverters, ui => Assert.Equal((ulong)objPlant.objDevice(ui).iPowerW, dctPower[ui]));
        }

        [Fact]
        public void GetComponentSettingsDeliversTheNameText()
        {
            ConcurrentDictionary<ulong, string> dctName = new ConcurrentDictionary<ulong, string>();
            // Uses the plant's own key for the name parameter; the device name arrives as the text
            // form.
            Handle(CSmaPlant.uiKeyName, dctName);
            Run(d => { d.GetComponentSettings(); WaitFor(() => dctName.Count == 3); });

            Assert.All(aInverters, ui => Assert.Equal(objPlant.objDevice(ui).strDeviceName, dctName[ui]));
        }

        [Fact]
        public void GetGridMonitoringAndDeviceSettingsDeliverTheSettingsValues()
        {
            ConcurrentDictionary<ulong, string> dctVlmtText = new ConcurrentDictionary<ulong, string>();
            // Four handlers on the settings keys; only VLMT also records its text form.
            ConcurrentDictionary<ulong, uint[]> dctVlmt = Handle((ushort)parameter.VLMT, dctVlmtText), dctIlmt = Handle((ushort)parameter.ILMT),
                dctMfr = Handle((ushort)parameter.MFR), dctActivePower = Handle((ushort)parameter.Active_Power);
            Run(d =>
            {
                d.GetGridMonitoringSettings();
                d.GetDeviceSettings();
                // Both requests are sent before waiting, and the wait needs all four keys from all
                // three inverters.
                WaitFor(() => new[] { dctVlmt, dctIlmt, dctMfr, dctActivePower }.All(dct => dct.Count == 3));
            });

            // Only I604 is checked field by field.
            CPlantDevice objI604 = objPlant.objDevice(CSmaDialog.uiSerialNoI604);
            Assert.Equal((uint)objI604.iValue(CSmaPlant.uiKeyVLMT), dctVlmt[objI604.uiSerialNo][0]);
            // The text form is the raw value divided by 100 and formatted with the current
            // culture, so a raw 25300 would show as "253".
            Assert.Equal((objI604.iValue(CSmaPlant.uiKeyVLMT) / 100.0).ToString(), dctVlmtText[objI604.uiSerialNo]);
            Assert.Equal((uint)objI604.iValue(CSmaPlant.uiKeyILMT), dctIlmt[objI604.uiSerialNo][0]);
            // For MFR only the tag in force is compared.
            Assert.Equal(objI604.uiTagInForce(CSmaPlant.uiKeyMFR), uiTagInForce(dctMfr[objI604.uiSerialNo]));
            Assert.Equal((uint)objI604.iValue(CSmaPlant.uiKeyActivePower), dctActivePower[objI604.uiSerialNo][0]);
        }

        [Fact]
        public void SetActivePowerCallsChangeTheLimitAndCheckTheirBounds()
        {
            ConcurrentDictionary<ulong, ulong> dctChanged = new ConcurrentDictionary<ulong, ulong>(), dctPower = new ConcurrentDictionary<ulong, ulong>();
            Exception exSb = null, exTri = null;
            Run(d =>
            {
                // I604 is set through the Sb call, and I282 through SetActivePower with 5060 as
                // its third argument.
                d.SetSbActivePower(CSmaDialog.uiSerialNoI604, 3000);
                d.SetActivePower(CSmaDialog.uiSerialNoI282, 2000, 5060);
                // Record.Exception keeps the job running after the rejected calls, so the waits
                // and the read still happen; 5061 and 10101 are each one over their bounds.
                exSb = Record.Exception(() => d.SetSbActivePower(CSmaDialog.uiSerialNoI604, 5061));
                exTri = Record.Exception(() => d.SetTriActivePower(CSmaDialog.uiSerialNoI604, 10101));
                // Waits for the change notifications from both devices.
                WaitFor(() => dctChanged.Count == 2);
                d.GetPowerToGrid();
                WaitFor(() => dctPower.Count == 3);
            }, subscribe: d =>
            {
                d.OnParameterChange += (s, uiSerialNo, objSmaParameter, uiValue, uiMax, uiDivisor, dtm) =>
                    { if (objSmaParameter.uiKey == (ushort)parameter.Active_Power && uiMax == 5060) dctChanged[uiSerialNo] = uiValue; };
                d.OnPowerOutputMeasurement += (s, uiSerialNo, uiValue, dtm) => dctPower[uiSerialNo] = uiValue;
            });

            Assert.Equal(3000UL, dctChanged[CSmaDialog.uiSerialNoI604]);
            Assert.Equal(2000UL, dctChanged[CSmaDialog.uiSerialNoI282]);
            // Output read after the change must lie between 0 and the new limit.
            Assert.InRange(dctPower[CSmaDialog.uiSerialNoI604], 0UL, 3000UL);
            Assert.InRange(dctPower[CSmaDialog.uiSerialNoI282], 0UL, 2000UL);
            Assert.Equal("Failed to set active power. Value is greater than 5060.", exSb.Message);
            Assert.Equal("Failed to set active power. Value is greater than 10100.", exTri.Message);
        }

        [Fact]
        public void SetVlmtAndSetMfrReachTheDeviceAndShowInTheNextRead()
        {
            ConcurrentDictionary<ulong, string> dctMfrText = new ConcurrentDictionary<ulong, string>();
            ConcurrentDictionary<ulong, uint[]> dctVlmt = Handle((ushort)parameter.VLMT), dctMfr = Handle((ushort)parameter.MFR, dctMfrText);
            Exception exVlmt = null;
            Run(d =>
            {
                // 250 is stored as 25000, the same factor of 100 as the VLMT text.
                d.SetVLMT(CSmaDialog.uiSerialNoI604, 250);
                d.SetMFR(CSmaDialog.uiSerialNoI604, true);
                // 281 is one over the bound of 280.
                exVlmt = Record.Exception(() => d.SetVLMT(CSmaDialog.uiSerialNoI604, 281));
                // Gives the two sets one second to reach the plant before the read.
                Thread.Sleep(1000);
                d.GetGridMonitoringSettings();
                WaitFor(() => dctVlmt.Count == 3 && dctMfr.Count == 3);
            });

            Assert.Equal(25000u, dctVlmt[CSmaDialog.uiSerialNoI604][0]);
            // SetMFR(true) makes 308 the tag in force on I604, while I282 and I153 keep 303, so
            // the change stays on the one device.
            Assert.Equal(308u, uiTagInForce(dctMfr[CSmaDialog.uiSerialNoI604]));
            Assert.Equal(303u, uiTagInForce(dctMfr[CSmaDialog.uiSerialNoI282]));
            Assert.Equal("303", dctMfrText[CSmaDialog.uiSerialNoI153]);
            Assert.Equal("Failed to set VLMT. Value is greater than 280.", exVlmt.Message);
        }
    }
}
