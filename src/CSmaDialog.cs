/*
 * Runs a Bluetooth session with a fixed group of inverters and a sensor. It connects, performs a
 * staged handshake and logon, pings the logged-on devices on a timer, and sends requests and
 * parameter settings. Start blocks on wait handles that ReceivedSmaPacket sets as replies arrive
 * on the driver's thread, so that handler must be subscribed before the first wait. Replies become
 * events for device announcements, power, daily output and parameter changes. dctLogonResponses is
 * the shared list of devices that later requests and the keep-alive thread address. Stop ends the
 * keep-alive loop and closes the link, and only one instance may be alive at a time.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Management;
using PanelAssignment.Packets;


    namespace PanelAssignment
    {
        /// <summary>
        /// ReceivedSmaPacket writes instance state on the receiving thread, while Start, KeepAlive
        /// and the Get methods read it on other threads; each dictionary is locked on its own, and
        /// the wait handles carry the signalling between them.
        /// </summary>
        public class CSmaDialog
        {
            /// <summary>
            /// Static registry of per-parameter notification handlers, shared by every instance and
            /// keyed by CSmaParameter.uiKey; every access in this class locks on the dictionary
            /// itself.
            /// </summary>
            public static System.Collections.Generic.Dictionary<ushort, List<System.Delegate>> dctParam_Handler = new Dictionary<ushort, List<System.Delegate>>();
            public delegate void ___OnDailyOutputMeasurement(CSmaDialog objSmaDialog, ulong uiSerialNo, ulong uiValue, System.DateTime dtm);
            public delegate void ___OnDeviceAnnouncement(CSmaDialog objSmaDialog, ulong uiSerialNo, ushort uiDeviceType, byte bArchiveCode);
            /// <summary>
            /// Signature of the handlers stored in dctParam_Handler; it carries the sender, the
            /// parameter, a type byte, a timestamp, a string value and six numeric values.
            /// </summary>
            public delegate void ___OnParamValueNotification(ulong uiSendersSerialNo, CSmaParameter objSmaParameter, byte bType, System.DateTime dtm, string strValue, uint uiValue1, uint uiValue2, uint uiValue3, uint uiValue4, uint uiValue5, uint uiValue6);
            /// <summary>
            /// Raised for SetParamNotification_Black replies with the reported value and maximum;
            /// the divisor passed from there is always 0.
            /// </summary>
            public delegate void ___OnParameterChange(CSmaDialog objSmaDialog, ulong uiSerialNo, CSmaParameter objSmaParameter, ulong uiValue, ulong uiMax, ulong uiDivisor, System.DateTime dtm);
            public event ___OnParameterChange OnParameterChange;
            public delegate void ___OnPowerOutputMeasurement(CSmaDialog objSmaDialog, ulong uiSerialNo, ulong uiValue, System.DateTime dtm);
            public event ___OnPowerOutputMeasurement OnPowerOutputMeasurement;
            public event ___OnDailyOutputMeasurement OnDailyOutputMeasurement;
            private DateTime dtmStart;
            public event ___OnDeviceAnnouncement OnDeviceAnnouncement;
            /// <summary>
            /// After Start this field and objBluetoothDesktop refer to the same driver object.
            /// </summary>
            private object objBlueToothDriver;
            private CBluetoothDesktop objBluetoothDesktop;
            /// <summary>
            /// Serial number given to Start; TimeResponse packets are accepted only from this
            /// device.
            /// </summary>
            private ulong uiDestSerialNo;
            public const ulong uiSerialNoSENSOR = 18025;
            public const ulong uiSerialNoI604 = 2110134604;
            public const ulong uiSerialNoI153 = 2110196153;
            public const ulong uiSerialNoI282 = 2100605282;
            public const ulong uiSerialNoPC = 940058275;
            /// <summary>
            /// All 48 bits set (0xFFFFFFFFFFFF); used as the destination of broadcast templates
            /// such as Level1Init and LogonRequest.
            /// </summary>
            public const ulong uiSerialNoBroadcast = 281474976710655;
            public const ulong uiSerialNoRoot = 0;
            /// <summary>
            /// Devices pinged during Start and after the dialog sequence completes; unlike
            /// aSerialInvsNos it includes the sensor.
            /// </summary>
            private ulong[] aSerialNos = { uiSerialNoI153, uiSerialNoI604, uiSerialNoI282, uiSerialNoSENSOR };
            private ulong[] aSerialInvsNos = { uiSerialNoI153, uiSerialNoI604, uiSerialNoI282 };
            /// <summary>
            /// Signalled when the destination device reports its time; the three fields below hold
            /// the reported times and are written before the Set.
            /// </summary>
            private AutoResetEvent evtTimeResponseRange = new AutoResetEvent(false);
            private DateTime dtmTimeRange_When;
            private DateTime dtmTimeRange_Min;
            private DateTime dtmTimeRange_Max;
            /// <summary>
            /// Counts live instances across threads; it goes up in the constructor and comes down
            /// only on rejection or in the finalizer.
            /// </summary>
            private static int iInstanceCount = 0;
            /// <summary>
            /// Maps each serial number that answered Level1Init to the fields of its first answer;
            /// Start waits until it holds at least three entries.
            /// </summary>
            private Dictionary<UInt64, Dictionary<string, object>> dctDevices = new Dictionary<UInt64, Dictionary<string, object>>();
            /// <summary>
            /// Channel byte taken from the first LogonPing and echoed back at offset 0x1A in
            /// Start's LogonPing reply.
            /// </summary>
            private byte bSmaBlueToothChannelNo = 0;
            private AutoResetEvent evtLogonPingRecv = new AutoResetEvent(false);
            private AutoResetEvent evtLogonPing2Recv = new AutoResetEvent(false);
            private CSmaDialogSequence objSmaDialogSequence1 = null;
            private AutoResetEvent evtSmaDialogSequence1Complete = new AutoResetEvent(false);
            private AutoResetEvent evtNewDeviceResponse = new AutoResetEvent(false);
            /// <summary>
            /// Latest logon response per serial number; a repeated response replaces the older one.
            /// Its keys are the devices addressed by keep-alive, daily output and device-settings
            /// requests.
            /// </summary>
            private System.Collections.Generic.Dictionary<UInt64, CSmaPacket_FFFD040X> dctLogonResponses = new Dictionary<ulong, CSmaPacket_FFFD040X>();
            private AutoResetEvent evtLogonResponse = new AutoResetEvent(false);
            /// <summary>
            /// Time of the latest ping response per serial number, written by ReceivedSmaPacket.
            /// </summary>
            private System.Collections.Generic.Dictionary<UInt64, DateTime> dctLastPingResponse = new Dictionary<ulong, DateTime>();
            /// <summary>
            /// Cleared by Stop and never set back, so once an instance is stopped its keep-alive
            /// loop does not run again, even if Start is called later.
            /// </summary>
            private bool bKeepAlive = true;
            private AutoResetEvent evtShutdownKeepAlive = new AutoResetEvent(false);
            /// <summary>
            /// Each of Start's four waits gets its own 15 seconds, so a failing Start can block for
            /// about a minute before it throws.
            /// </summary>
            private TimeSpan tsStartTimeout = new TimeSpan(0, 0, 15);
            public CSmaDialog()
            {
                // The atomic increment decides whether this is the only live instance; a result
                // above 1 means another dialog exists, so the count is put back before throwing.
                if (System.Threading.Interlocked.Increment(ref iInstanceCount) > 1)
                {
                    System.Threading.Interlocked.Decrement(ref iInstanceCount);
                    string strMsg = "Failed to start new dialog. There is an existing dialog.";
                    System.Diagnostics.Debug.Print(strMsg);
                    // Without this the rejected object would still be finalized, and its finalizer
                    // would decrement the count a second time, admitting a further instance while
                    // the first is alive.
                    GC.SuppressFinalize(this);
                    throw new Exception(strMsg);
                }
            }
            /// <summary>
            /// A new dialog can be created only after the previous one has been collected and
            /// finalized; dropping the reference alone does not free the slot.
            /// </summary>
            ~CSmaDialog()
            {
                System.Threading.Interlocked.Decrement(ref iInstanceCount);
            }
            public static void ResetParamValueNotificationHandler()
            {
                lock (dctParam_Handler)
                {
                    dctParam_Handler.Clear();
                }
            }
            /// <summary>
            /// Appends eh to the list for the parameter's key and creates the list on first use;
            /// adding the same delegate twice stores it twice.
            /// </summary>
            public static void AddParamValueNotificationHandler(CSmaParameter objSmaParam, ___OnParamValueNotification eh)
            {
                lock (dctParam_Handler)
                {
                    ushort uiKey = objSmaParam.uiKey;

                    if (!dctParam_Handler.ContainsKey(uiKey))
                    {
                        System.Collections.Generic.List<System.Delegate> lstDelegates = new List<Delegate>();
                        lstDelegates.Add(eh);
                        dctParam_Handler.Add(uiKey, lstDelegates);
                    }
                    else
                    {
                        System.Collections.Generic.List<System.Delegate> lstDelegates = dctParam_Handler[uiKey];
                        lstDelegates.Add(eh);
                        dctParam_Handler[uiKey] = lstDelegates;
                    }
                }
            }
            /// <summary>
            /// Returns at once for a key with no list; otherwise finds the last entry equal to eh
            /// and removes one occurrence. When nothing matches, dReturn stays null.
            /// </summary>
            public static void RemoveParamValueNotificationHanlder(CSmaParameter objSmaParam, ___OnParamValueNotification eh)
            {
                lock (dctParam_Handler)
                {
                    ushort uiKey = objSmaParam.uiKey;

                    if (!dctParam_Handler.ContainsKey(uiKey))
                    {
                        return;
                    }

                    System.Delegate dReturn = null;
                    System.Collections.Generic.List<System.Delegate> lstDelegates = dctParam_Handler[uiKey];
                    // Delegate equality compares the target object and method, so a handler newly
                    // built from the same method on the same object still matches.
                    foreach (System.Delegate d in lstDelegates)
                        if (d.Equals(eh))
                            dReturn = d;
                    
                    lstDelegates.Remove(dReturn);            
                    dctParam_Handler[uiKey] = lstDelegates;
                }
            }
            /// <summary>
            /// Blocks the caller through the whole handshake: connect, LogonPing exchange, pings,
            /// Level1Init until three devices answer, logon until three devices answer, then
            /// keep-alive. Any failure is printed and rethrown, and the keep-alive thread is then
            /// not started.
            /// </summary>
            public void Start(ulong uiDestSerialNo, string strUserName, string strPassword)
            {
                try
                {
                    this.dtmStart = DateTime.Now;
                    this.uiDestSerialNo = uiDestSerialNo;

                    // The static address and friendly-name tables are filled before the connection
                    // opens and before the first templated packet is built.
                    CSmaPacketAddressing.InitSerailNoToBtAddressTable();
                    CSmaPacketAddressing.InitSerailNoToSerialAddress();

                    CSmaPacket.InitDct1FriendlyNames();
                    CSmaPacket.InitDctFuncFriendlyNames();

                    // Connect opens the link to the I153 address; the local adapter address read
                    // afterwards becomes the PC source address in every templated packet.
                    this.objBlueToothDriver = this.objBluetoothDesktop = new CBluetoothDesktop();
                    objBluetoothDesktop.Connect(CBluetoothDesktop.baI153);
                    CSmaPacket.abAddrPC = CBluetoothDesktop.abAddrLocal;
                    CSmaPacketTemplate.Init(CBluetoothDesktop.abAddrLocal);

                    // Only ReceivedSmaPacket sets the events that Start waits on below, so this
                    // subscription has to be in place before the first wait.
                    objBluetoothDesktop.ReceivedSmaPacket += new CBluetoothDesktop.___ReceivedSmaPacket(this.ReceivedSmaPacket);

                    // The device opens with a LogonPing; its handler also stores the channel
                    // number that the reply below must echo.
                    if (!evtLogonPingRecv.WaitOne(tsStartTimeout))
                        throw new Exception("Failed to start dialog. No LogonPing received.");
                    // The reply goes to the I153 address with the channel, priority and encryption
                    // status fields set to all ones.
                    objBluetoothDesktop.Send(CSmaPacket.NewTemplated(0, "LogonPing",
                        new CSmaPacket.SmaPacketByteSequence[] { new CSmaPacket.SmaPacketByteSequence(0x1A, new byte[] { bSmaBlueToothChannelNo }) },
                        CSmaPacket.uiSerialAddrPC,
                        CSmaPacket.abAddrI153,
                        new byte[] { 0, 0, 0, 0, 0, 0 },
                        0xFF, // channel
                        0xFF, // priority
                        0xFFFF));      // encyption status

                    if (!evtLogonPing2Recv.WaitOne(tsStartTimeout))
                        throw new Exception("Failed to start dialog. No LogonPing2 received.");
                    objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiDestSerialNo, "Ping"));

                    // Pings all four known devices, the sensor included; uiDestSerialNo is pinged
                    // twice if it is one of them.
                    foreach (ulong serialNo in aSerialNos)
                    {
                        objBluetoothDesktop.Send(CSmaPacket.NewTemplated(serialNo, "Ping"));
                    }

                    // Each device answers this broadcast with a Level1InitResponse, which
                    // ReceivedSmaPacket adds to dctDevices.
                    objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNoBroadcast, "Level1Init"));

                    DateTime dtmWait = DateTime.Now;
                    // The count, not the event, ends this loop: the event only shortens each 100
                    // ms wait, and several Sets before a wait count as one. Three answers arriving
                    // together leave the count at 3 and end the loop at the next check.
                    while (dctDevices.Count < 3)
                    {
                        if (DateTime.Now - dtmWait > tsStartTimeout)
                            throw new Exception("Failed to start dialog. Fewer than three devices answered.");
                        evtNewDeviceResponse.WaitOne(100);
                    }

                    #region this stuff was in the original messages, so I thought I'd leav it anyway

                    // Second init broadcast; Stop sends the same template before it disconnects.
                    objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNoBroadcast, "Level1Init2"));

                    #endregion

                    Thread.Sleep(200);
                    // Broadcast logon; each device that accepts it sends a LogonResponse, which is
                    // recorded in dctLogonResponses.
                    objBluetoothDesktop.Send(spLogon(strUserName, strPassword));

                    #region this stuff was in the original messages, so I thought I'd leav it anyway

                    dtmWait = DateTime.Now;
                    // Same polling pattern as above; the threshold counts any three devices, so
                    // the sensor answering counts the same as an inverter.
                    while (dctLogonResponses.Count < 3)
                    {
                        if (DateTime.Now - dtmWait > tsStartTimeout)
                            throw new Exception("Failed to start dialog. Fewer than three devices answered the logon.");
                        evtLogonResponse.WaitOne(100);
                    }
                    #endregion

                    // ping to keep alive
                    Thread keepAlivethread = new Thread(KeepAlive);
                    keepAlivethread.Name = "SmaDialog::KeepAlive()";
                    // A thread created this way is a foreground thread by default, so it keeps the
                    // process alive until Stop ends its loop.
                    keepAlivethread.Start();
                }
                catch (Exception ex)
                {
                    Debug.Print("CSmaDialog::Start() Exception " + ex);
                    throw;
                }
            }
            /// <summary>
            /// Waits one second, pings every logged-on device, then waits up to 15 × 4 s = 60 s
            /// before the next round. The keys are copied under the lock so ReceivedSmaPacket can
            /// add responses while pings go out. Any exception is printed and ends the thread.
            /// </summary>
            private void KeepAlive()
            {
                try
                {
                    System.Threading.Thread.Sleep(1000);
                    while (bKeepAlive)
                    {
                        UInt64[] asSerialNos;
                        lock (dctLogonResponses)
                            asSerialNos = dctLogonResponses.Keys.ToArray<ulong>();
                        foreach (UInt64 uiSerialNo in asSerialNos)
                            Ping(uiSerialNo);

                        // ping once a minute, waking on an event to end early
                        int iQ = 15;
                        // Each 4-second slice rechecks bKeepAlive; Stop's Set only cuts the
                        // current slice short, so the flag is what ends both loops.
                        while (bKeepAlive && iQ-- > 0)
                        {
                            evtShutdownKeepAlive.WaitOne(4000);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.Print("CSmaDialog::KeepAlive() Exception " + ex);
                }
            }
            /// <summary>
            /// Sends without waiting; the reply is recorded by ReceivedSmaPacket in
            /// dctLastPingResponse.
            /// </summary>
            public void Ping(ulong uiDestSerialNo)
            {
                objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiDestSerialNo, "Ping"));
            }
            /// <summary>
            /// Sends two requests to each logged-on device; replies arrive later, and only those
            /// with key 0x2622 raise OnDailyOutputMeasurement. If no device has logged on, nothing
            /// is sent.
            /// </summary>
            public void GetDailyOutputTotal()
            {
                UInt64[] asSerialNos;
                lock (dctLogonResponses)
                    asSerialNos = dctLogonResponses.Keys.ToArray<ulong>();
                foreach (UInt64 uiSerialNo in asSerialNos)
                {
                    objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNo, "S1.5-0054-Black"));
                    objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNo, "S1.F-0054-26-Orange"));
                }
            }
            /// <summary>
            /// One request; replies parsed as ParamValues51000201_Brown raise
            /// OnPowerOutputMeasurement for each sender.
            /// </summary>
            public void GetPowerToGrid()
            {
                objBluetoothDesktop.Send((new CSmaPacket_51000200_Request_Current_Power_Output(true))._objSmaPacket);
            }
            /// <summary>
            /// Sends the two request templates as broadcasts, in order, without waiting for
            /// replies.
            /// </summary>
            public void GetComponentSettings()
            {
                            objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNoBroadcast, "Get Settings Components 1 (Global)"));
                            objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNoBroadcast, "Get Settings Components 2 (Global)"));
            }
            /// <summary>
            /// Sends the four request templates as broadcasts, in sequence order, without waiting
            /// for replies.
            /// </summary>
            public void GetGridMonitoringSettings()
            {
                        objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNoBroadcast, "GridMonSettingsReq Sequence 1"));
                        objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNoBroadcast, "GridMonSettingsReq Sequence 2"));
                        objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNoBroadcast, "GridMonSettingsReq Sequence 3"));
                        objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNoBroadcast, "GridMonSettingsReq Sequence 4"));
            }
            /// <summary>
            /// Skips the sensor; each other logged-on device is pinged and then sent the four
            /// request templates in order.
            /// </summary>
            public void GetDeviceSettings()
            {
                UInt64[] asSerialNos;
                lock (dctLogonResponses)
                    asSerialNos = dctLogonResponses.Keys.ToArray<ulong>();
                foreach (UInt64 uiSerialNo in asSerialNos)
                {
                    if (uiSerialNo == uiSerialNoSENSOR)
                        continue;

                    Ping(uiSerialNo);
                    objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNo, "DevSettingsReq Sequence 1"));
                    objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNo, "DevSettingsReq Sequence 2"));
                    objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNo, "DevSettingsReq Sequence 3"));
                    objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNo, "DevSettingsReq Sequence 4"));
                }
            }
            /// <summary>
            /// Rejects values above 10100 and sends 10100 as the maximum, so the device gets the
            /// value with its scale, e.g. 5050 of 10100. The catch only rethrows.
            /// </summary>
            public void SetTriActivePower(UInt64 uiDestSerialNo, UInt16 uiValue)
            {
                try
                {
                    if (uiValue > 10100)
                    {
                        throw new Exception("Failed to set active power. Value is greater than 10100.");
                    }
                    SetParameterValue(CSmaParameter.Lookup((ushort)parameter.Active_Power), uiDestSerialNo, 10100, uiValue);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            /// <summary>
            /// Same pattern with 5060 as both the limit and the maximum; a rejection is printed
            /// before it is rethrown.
            /// </summary>
            public void SetSbActivePower(UInt64 uiDestSerialNo, UInt16 uiValue)
            {
                try
                {
                    if (uiValue > 5060)
                    {
                        throw new Exception("Failed to set active power. Value is greater than 5060.");
                    }
                    SetParameterValue(CSmaParameter.Lookup((ushort)parameter.Active_Power), uiDestSerialNo, 5060, uiValue);
                }
                catch (Exception ex)
                {
                    Debug.Print("CSmaDialog::SetSbActivePower Exception " + ex);
                    throw;
                }
            }
            /// <summary>
            /// No range check here; the caller supplies the maximum, and uiValue is not compared
            /// with it.
            /// </summary>
            public void SetActivePower(UInt64 uiDestSerialNo, UInt16 uiValue, UInt16 uiMax)
            {
                try
                {
                    SetParameterValue(CSmaParameter.Lookup((ushort)parameter.Active_Power), uiDestSerialNo, uiMax, uiValue);
                }
                catch (Exception ex)
                {
                    Debug.Print("CSmaDialog::SetActivePower Exception " + ex);
                    throw;
                }
            }
            /// <summary>
            /// Accepts 0 to 280, scales the value by 100 and sends it with maximum 28000 and
            /// divisor 10000. For example, 230 becomes 23000; the largest case, 280 × 100 = 28000,
            /// still fits a UInt16.
            /// </summary>
            public void SetVLMT(UInt64 uiDestSerialNo, UInt16 uiValue)
            {
                try
                {
                    if (uiValue > 280)
                    {
                        throw new Exception("Failed to set VLMT. Value is greater than 280.");
                    }
                    uiValue *= 100;
                    SetParameterValue(CSmaParameter.Lookup((ushort)parameter.VLMT), uiDestSerialNo, 28000, uiValue, 10000);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            /// <summary>
            /// Maps true and false onto two state codes and sends the code through
            /// SetParameterState.
            /// </summary>
            public void SetMFR(UInt64 uiDestSerialNo, bool bOn)
            {
                try
                {
                    SetParameterState(CSmaParameter.Lookup((ushort)parameter.MFR), uiDestSerialNo, (byte)(bOn ? 0x34 : 0x2F));
                }
                catch (Exception ex)
                {
                    Debug.Print("CSmaDialog::SetMFR() Exception " + ex);
                    throw;
                }
            }
            /// <summary>
            /// Picks the packet by parameter key, and only VLMT passes uiDivisor, so the divisor
            /// has no effect for the other keys. The packet constructor takes the value before the
            /// maximum, the reverse of this method's order. An unknown key is printed and nothing
            /// is sent, with no exception.
            /// </summary>
            public void SetParameterValue(CSmaParameter objSmaParameter, ulong uiDestSerialNo, UInt16 uiMax, UInt16 uiValue, UInt16 uiDivisor = 0)
            {
                try
                {
                    // Start sets this field, so a call made before Start throws here before any
                    // packet is built.
                    if (objBluetoothDesktop == null)
                    {
                        throw new Exception("Failed to Set Parameter. Not connected.");
                    }
                    switch (objSmaParameter.uiKey)
                    {
                        case ((ushort)parameter.Active_power_limit_of_unit):
                            {
                                objBluetoothDesktop.Send(new CSmaPacket_5802010E(uiDestSerialNo, objSmaParameter, uiValue, uiMax)._objSmaPacket);
                                break;
                            }
                        case ((ushort)parameter.VLMT):
                            {
                                objBluetoothDesktop.Send(new CSmaPacket_5802010E(uiDestSerialNo, objSmaParameter, uiValue, uiMax, null, uiDivisor)._objSmaPacket);
                                break;
                            }
                        case ((ushort)parameter.ILMT):
                            {
                                objBluetoothDesktop.Send(new CSmaPacket_5802010E(uiDestSerialNo, objSmaParameter, uiValue, uiMax)._objSmaPacket);
                                break;
                            }
                        case ((ushort)parameter.Active_Power):
                            {
                                objBluetoothDesktop.Send(new CSmaPacket_5802010E(uiDestSerialNo, objSmaParameter, uiValue, uiMax)._objSmaPacket);
                                break;
                            }
                        default:
                            {
                                Debug.Print("CSmaDialog::SetParameterValue() Unknown Parameter key: " + objSmaParameter.uiKey.ToString("X2"));
                                break;
                            }
                    }
                }
                catch (Exception ex)
                {
                    Debug.Print("CSmaDialog::SetParameterValue() Exception " + ex);
                    throw;
                }
            }
            /// <summary>
            /// Only the MFR key sends a packet; any other key is printed and dropped.
            /// </summary>
            public void SetParameterState(CSmaParameter objSmaParameter, ulong uiDestSerialNo, byte bState)
            {
                try
                {
                    switch (objSmaParameter.uiKey)
                    {
                        case ((ushort)parameter.MFR):
                            {
                                objBluetoothDesktop.Send(new CSmaPacket_5800010E(uiDestSerialNo, objSmaParameter, bState)._objSmaPacket);
                                break;
                            }
                        default:
                            {
                                Debug.Print("CSmaDialog::SetParameterState() Unknown Parameter key: " + objSmaParameter.uiKey.ToString("X2"));
                                break;
                            }
                    }
                }
                catch (Exception ex)
                {
                    Debug.Print("CSmaDialog::SetParameterState() Exception " + ex);
                    throw;
                }
            }
            /// <summary>
            /// Before Start only the flag and the event change. After Start, a Level1Init2
            /// broadcast is flushed and given 2 s before the link is closed.
            /// </summary>
            public void Stop()
            {
                bKeepAlive = false;
                evtShutdownKeepAlive.Set();
                if (objBluetoothDesktop != null)
                {
                    objBluetoothDesktop.Send(CSmaPacket.NewTemplated(uiSerialNoBroadcast, "Level1Init2"));
                    objBluetoothDesktop.Flush();
                    Thread.Sleep(2000);
                    objBluetoothDesktop.Disconnect();
                }
            }
            /// <summary>
            /// Writes the low iBytes bytes of ui, least significant first. For example, ui = 0x1234
            /// with iBytes = 3 gives {0x34, 0x12, 0x00}. An exception is printed, and the array
            /// built so far, or null, is returned.
            /// </summary>
            private byte[] abValue(ulong ui, uint iBytes)
            {
                byte[] ab = null;
                try
                {
                    ab = new byte[iBytes];
                    long i = 0;
                    while (i < iBytes)
                    {
                        ab[i++] = (byte)(ui & 0xFF);
                        ui >>= 8;
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.Print("abValue() Exception " + ex);
                }
                return ab;
            }
            /// <summary>
            /// Completion handler of the dialog sequence. It sets the completion event, then after
            /// 2 s pings all four known devices, on the thread that raised the completion.
            /// </summary>
            private void objSmaDialogSequence1_evtDialogSequenceCompleted(CSmaDialogSequence objSmaDialogSequence, bool bSuccess, CSmaDialogSequence.SmaDialogErrorReason reason)
            {
                evtSmaDialogSequence1Complete.Set();

                //
                // now lets ping each inverter
                //
                Thread.Sleep(2000);                        
                foreach (UInt64 serialNo in aSerialNos)
                {
                    objBluetoothDesktop.Send(CSmaPacket.NewTemplated(serialNo, "Ping"));
                }
            }
            /// <summary>
            /// Called on the driver's receive thread for each packet. The cases store state and set
            /// the events that Start and other callers wait on, or raise this class's events.
            /// TriggerNotifications then runs for the packet, unless a cast or handler throws
            /// first; in that case the exception is printed and rethrown to the driver.
            /// </summary>
            private void ReceivedSmaPacket(CBluetoothDesktop objBluetoothDesktop, CSmaPacket objSmaPacket)
            {
                try
                {
                    string strPacket = objSmaPacket.ToString();
                    switch (objSmaPacket.SmaPacketType)
                    {
                        case CSmaPacket.eSmaPacketType.LogonPing:
                            // Stored before the Set, so Start, once woken, echoes the new channel
                            // in its reply.
                            bSmaBlueToothChannelNo = objSmaPacket.bSmaBlueToothChannelNo;
                            evtLogonPingRecv.Set();
                            break;

                        case CSmaPacket.eSmaPacketType.LogonPing2:
                            evtLogonPing2Recv.Set();
                            break;

                        case CSmaPacket.eSmaPacketType.PingResponse:
                            {
                                byte[] abAddr = objSmaPacket.ab1From;
                                UInt64 uiSerialNo = objSmaPacket.i2FromSerialNo;

                                // Remove followed by Add keeps one entry per serial number,
                                // holding the latest time.
                                lock (dctLastPingResponse)
                                {
                                    if (dctLastPingResponse.ContainsKey(uiSerialNo))
                                        dctLastPingResponse.Remove(uiSerialNo);

                                    dctLastPingResponse.Add(uiSerialNo, DateTime.Now);
                                }

                                break;
                            }
                        case CSmaPacket.eSmaPacketType.Level1InitResponse:
                            {
                                CSmaPacket_00000201 objDetailedPacket = (CSmaPacket_00000201)objSmaPacket.objDetailedPacket;
                                UInt64 uiSerialNo = objDetailedPacket._uiSerialNumber;
                                lock (this.dctDevices)
                                {
                                    // Only the first answer per serial number is stored; later
                                    // answers still set the event and raise OnDeviceAnnouncement
                                    // each time.
                                    if (!this.dctDevices.ContainsKey(uiSerialNo))
                                    {
                                        this.dctDevices.Add(uiSerialNo, objSmaPacket.PacketsFields);
                                    }
                                }
                                evtNewDeviceResponse.Set();

                                if (this.OnDeviceAnnouncement != null)
                                {
                                    this.OnDeviceAnnouncement(this, objDetailedPacket._uiSerialNumber, objDetailedPacket._uiInvType, objDetailedPacket._bArchiveCode);
                                }
                                break;
                            }
                        case CSmaPacket.eSmaPacketType.TimeResponse:
                            {
                                // Responses from other devices are ignored; the three times are
                                // written before the Set, so a waiter reads a complete set.
                                if (this.uiDestSerialNo == objSmaPacket.i2FromSerialNo)
                                {
                                    this.dtmTimeRange_When = (DateTime)objSmaPacket.PacketsFields["dtm1"];
                                    this.dtmTimeRange_Min = (DateTime)objSmaPacket.PacketsFields["dtm2"];
                                    this.dtmTimeRange_Max = (DateTime)objSmaPacket.PacketsFields["dtm3"];
                                    evtTimeResponseRange.Set();
                                }
                                break;
                            }
                        case CSmaPacket.eSmaPacketType.Time7E:
                            {
                                break;
                            }
                        case CSmaPacket.eSmaPacketType.SetParamNotification_Black:
                            {
                                CSmaPacket_5802020A_Black objDetailedPacket = (CSmaPacket_5802020A_Black)objSmaPacket.objDetailedPacket;
                                UInt16 uiParam = objDetailedPacket.uiParam;
                                DateTime dtm = objDetailedPacket.dtm1;
                                UInt16 uiMax1 = objDetailedPacket.uiMax1;
                                UInt16 uiMax2 = objDetailedPacket.uiMax2;
                                UInt16 uiValue1 = objDetailedPacket.uiValue1;
                                UInt16 uiValue2 = objDetailedPacket.uiValue2;
                                System.Diagnostics.Debug.Print("SetParamNotification Paramater {0} Set to {1} of {2}", uiParam.ToString("X4"), uiValue1, uiMax1);
                                if (this.OnParameterChange != null)
                                {
                                    // Only the first value and maximum are forwarded, and the
                                    // divisor argument is 0 for these notifications.
                                    this.OnParameterChange(this, objSmaPacket.i2FromSerialNo, CSmaParameter.Lookup(uiParam), uiValue1, uiMax1, 0, dtm);
                                }
                                break;
                            }
                        case CSmaPacket.eSmaPacketType.LogonResponse:
                            {
                                CSmaPacket_FFFD040X objDetailedPacket = (CSmaPacket_FFFD040X)objSmaPacket.objDetailedPacket;
                                // Locked because KeepAlive and the Get methods copy the keys from
                                // other threads.
                                lock (dctLogonResponses)
                                {
                                    if (this.dctLogonResponses.ContainsKey(objSmaPacket.i2FromSerialNo))
                                    {
                                        this.dctLogonResponses.Remove(objSmaPacket.i2FromSerialNo);
                                    }
                                    this.dctLogonResponses.Add(objSmaPacket.i2FromSerialNo, objDetailedPacket);
                                }
                                // Set after the dictionary is updated, so Start's count check sees
                                // the new entry.
                                evtLogonResponse.Set();
                                break;
                            }
                        case CSmaPacket.eSmaPacketType.ParamValues51000201_Brown:
                            {
                                CSmaPacket_51000201_Brown objDetailedPacket = (CSmaPacket_51000201_Brown)objSmaPacket.objDetailedPacket;
                                if (this.OnPowerOutputMeasurement != null)
                                    this.OnPowerOutputMeasurement(this, objSmaPacket.i2FromSerialNo, objDetailedPacket.uiTotalPower, objDetailedPacket.dtm);
                                break;
                            }
                        case CSmaPacket.eSmaPacketType.ParamValues54000201:
                            {
                                CSmaPacket_54000201 objDetailedPacket = (CSmaPacket_54000201)objSmaPacket.objDetailedPacket;
                                // Only key 0x2622 is forwarded; other keys of this packet type
                                // raise nothing.
                                if (this.OnDailyOutputMeasurement != null && objDetailedPacket.uiKey == 0x2622) // Total generated today
                                    this.OnDailyOutputMeasurement(this, objSmaPacket.i2FromSerialNo, objDetailedPacket.uiValue, objDetailedPacket.dtm);
                                break;
                            }
                        default:
                            {
                                // Packets of any type not listed above go to the dialog sequence,
                                // if one is set.
                                if (objSmaDialogSequence1 != null)
                                    this.objSmaDialogSequence1.RecvPacket(objSmaPacket);
                                break;
                            }
                    }
                    // Runs for each packet that got through the switch, including those that set
                    // events above.
                    objSmaPacket.TriggerNotifications();
                }
                catch (Exception ex)
                {
                    Debug.Print("CSmaDialog::ReceivedSmaPacket() Exception " + ex);
                    throw;
                }
            }
            /// <summary>
            /// The user name is trimmed and compared without regard to case against "installer".
            /// The result picks both the role byte at 0x33 and the key used to encode the password.
            /// The current UTC time goes in at 0x3B and the 12-byte password at 0x43.
            /// </summary>
            private CSmaPacket spLogon(string strUserName, string strPassword)
            {
            bool bLogonAsInstaller = (strUserName.Trim().ToLower() == "installer");

            CSmaPacket.SmaPacketByteSequence[] aSequences = new CSmaPacket.SmaPacketByteSequence[3];
            aSequences[0] = (new CSmaPacket.SmaPacketByteSequence(0x33, bLogonAsInstaller ? new byte[] { 0x0A } : new byte[] { 7 }));
            aSequences[1] = (new CSmaPacket.SmaPacketByteSequence(0x3B, abTime(DateTime.UtcNow)));
            aSequences[2] = (new CSmaPacket.SmaPacketByteSequence(0x43, abPassword(bLogonAsInstaller, strPassword)));

            return CSmaPacket.NewTemplated(uiSerialNoBroadcast, "LogonRequest", aSequences);
            }
            /// <summary>
            /// Broadcast with three times at offsets 0x3F, 0x43 and 0x47, each as four
            /// little-endian bytes from abTime.
            /// </summary>
            private CSmaPacket spTime01(DateTime dtm1, DateTime dtm2, DateTime dtm3)
            {
                return CSmaPacket.NewTemplated(uiSerialNoBroadcast, "Time01", new CSmaPacket.SmaPacketByteSequence[] {
                    new CSmaPacket.SmaPacketByteSequence(0x3F, this.abTime(dtm1)),
                    new CSmaPacket.SmaPacketByteSequence(0x43, this.abTime(dtm2)),
                    new CSmaPacket.SmaPacketByteSequence(0x47, this.abTime(dtm3)) });
            }
            /// <summary>
            /// Same three-time field layout as spTime01, built from the Time32 template.
            /// </summary>
            private CSmaPacket spTime7E(DateTime dtm1, DateTime dtm2, DateTime dtm3)
            {
                return CSmaPacket.NewTemplated(uiSerialNoBroadcast, "Time32", new CSmaPacket.SmaPacketByteSequence[] {
                    new CSmaPacket.SmaPacketByteSequence(0x3F, this.abTime(dtm1)),
                    new CSmaPacket.SmaPacketByteSequence(0x43, this.abTime(dtm2)),
                    new CSmaPacket.SmaPacketByteSequence(0x47, this.abTime(dtm3)) });
            }
            /// <summary>
            /// Broadcast with two times at offsets 0x34 and 0x38.
            /// </summary>
            private CSmaPacket spTime70(DateTime dtm1, DateTime dtm2)
            {
                return CSmaPacket.NewTemplated(uiSerialNoBroadcast, "Time70", new CSmaPacket.SmaPacketByteSequence[] {
                    new CSmaPacket.SmaPacketByteSequence(0x34, this.abTime(dtm1)),
                    new CSmaPacket.SmaPacketByteSequence(0x38, this.abTime(dtm2)) });
            }
            /// <summary>
            /// Seconds since 1970-01-01 as a uint, least significant byte first; for example,
            /// 0x01020304 seconds gives {0x04, 0x03, 0x02, 0x01}. The DateTime kind is not
            /// converted, so callers pass UTC themselves, as spLogon does.
            /// </summary>
            private byte[] abTime(DateTime dtm)
            {
                byte[] ab = new byte[4];
                // The cast drops fractional seconds.
                uint ui = (uint)(dtm - new DateTime(1970, 1, 1)).TotalSeconds;
                ab[3] = (byte)((ui / 0x1000000) & 0xFF);
                ab[2] = (byte)((ui / 0x10000) & 0xFF);
                ab[1] = (byte)((ui / 0x100) & 0xFF);
                ab[0] = (byte)(ui & 0xFF);
                return ab;
            }
            /// <summary>
            /// Returns 12 bytes. Each character up to the first NUL is added to the key (187 for
            /// installer, 136 otherwise) modulo 256. From the first NUL on, every byte is the key
            /// itself, and characters past the twelfth are ignored. For example, "ab" without
            /// installer gives 97+136=233, 98+136=234, then ten bytes of 136.
            /// </summary>
            private byte[] abPassword(bool bLogonAsInstaller, string strPassword)
            {
                List<byte> lstResult = new List<byte>();
                byte b = (byte)(bLogonAsInstaller ? 187 : 136);
                strPassword = strPassword.PadRight(12, '\0');
                for (int i = 0, j = 0; i < 12; i++)
                {
                    // j stops advancing at the first NUL, so that check repeats for every
                    // remaining position and the key byte fills the rest of the output.
                    if (strPassword[j] == 0)
                    {
                        lstResult.Add(b);
                    }
                    else
                    {
                        ushort c = strPassword[j];
                        // Only the low byte of the sum is kept; for example, 'z' (122) + 187 = 309
                        // gives 53.
                        byte x = (byte)((c + b) % 256);
                        lstResult.Add(x);
                        j++;
                    }
                }
                return lstResult.ToArray();
            }
        }
    }
