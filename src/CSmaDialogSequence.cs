/*
 * Runs a request/reply packet dialog on its own background thread. Start resets the counters and
 * launches Pump, which calls SendDialog once per pass until the repeat limit is reached. Each pass
 * sends every outgoing packet through the caller's delegate, then waits for the timeout while
 * RecvPacket, called from the receiving side, removes matching replies from a locked pending list.
 * Success is reported from RecvPacket when that list empties. Timeout and send failure are
 * reported from SendDialog through the same completion event, and the static LastErrorReason is
 * shared by all instances.
 */
#region Usings
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
#endregion

namespace PanelAssignment
{
    public class CSmaDialogSequence
    {
        #region Delegates
        /// <summary>
        /// Called once per outgoing packet in list order; an exception from it ends that pass as
        /// FailedToSendPackets.
        /// </summary>
        public delegate void ___SendPacket(CSmaPacket objSmaPacket);
        /// <summary>
        /// Raised with true and None from RecvPacket, or with false and Timeout or
        /// FailedToSendPackets from SendDialog.
        /// </summary>
        public delegate void ___DialogSequenceCompleted(CSmaDialogSequence objSmaDialogSequence, Boolean bSuccess, SmaDialogErrorReason reason);
        public delegate void ___Timeout(CSmaDialogSequence objSmaDialogSequence);
        #endregion

        #region Enums
        /// <summary>
        /// This class assigns only NotStarted, Running, Stopped and StoppedByError.
        /// </summary>
        public enum SmaDiaglogSequenceState {NotStarted, Paused, Starting, Running, Stopped, StoppedByError };
        public enum SmaDialogStopReason {Error, RepeatLimitReached, CallerRequested};
        public enum SmaDialogErrorReason {None, Timeout, Disconnected, NoExpectedPackets, ExpectedPacketsSequenceIncompete, Exception,
        FailedToSendPackets};
        #endregion

        #region Static Variables
        /// <summary>
        /// Static, so every instance writes the same value and the last writer wins; a completed
        /// dialog resets it to None.
        /// </summary>
        public static SmaDialogErrorReason LastErrorReason = SmaDialogErrorReason.None;
        public static System.Exception LastPumpException = null;
        #endregion

        #region Public Member Variables
        public ulong _i2ToSerialNo;
        public ulong _i2FromSerialNo;
        private DateTime _dtmPumpStarted;
        public DateTime _dtmStart;
        public DateTime _dtLastAttemptStart;
        public DateTime _dtSuccess;
        /// <summary>
        /// Compared after each pass with the pass count already incremented, so 0 and 1 both give
        /// exactly one pass.
        /// </summary>
        public uint _iRepeat = 1;
        /// <summary>
        /// The constructor always replaces this default with its seconds argument.
        /// </summary>
        public TimeSpan _tsSequenceRepeatDelay = new TimeSpan(0, 1, 0);
        public List<CSmaPacket> _lOutgoing = null;
        public List<CSmaPacket> _lIncoming = null;
        /// <summary>
        /// Per-attempt copy of the expected replies, refilled at the start of each attempt. It is
        /// shared between the pump thread and RecvPacket's caller, so changes happen under a lock
        /// on the list itself. If any entry is left when the wait ends, the attempt counts as a
        /// failure.
        /// </summary>
        public List<CSmaPacket> _lPendingIn = new List<CSmaPacket>();
        /// <summary>
        /// The constructor always replaces this default, with 60 seconds if no argument is given.
        /// </summary>
        public TimeSpan _tsTimeout = new TimeSpan(0, 0, 15);
        public SmaDiaglogSequenceState State = SmaDiaglogSequenceState.NotStarted;
        public uint _iNoOfPacketsSent = 0;
        public uint _iNoOfPacketsReceived = 0;
        public uint _iNoOfExpectedPacketsReceived = 0;
        public uint _iNoOfRepeats = 0;
        public uint _iNoOfSuccesses = 0;
        public uint _iNoOfFailures = 0;
        public ___DialogSequenceCompleted _DialogSequenceCompleted = null;
        public event ___DialogSequenceCompleted evtDialogSequenceCompleted = null;
        public event ___Timeout evtTimeout = null;
        public Guid id = Guid.NewGuid();
        public String Name = null;
        public Object Tag = null;
        public SmaDialogStopReason StopReason;
        #endregion

        #region Private Members
        private ___SendPacket SendPacket = null;
        private Thread tPump = null;
        /// <summary>
        /// Every loop in Pump and SendDialog exits once this is false.
        /// </summary>
        private Boolean _bRunPump = true;
        /// <summary>
        /// Used only as an interruptible sleep: each WaitOne returns after its timeout unless the
        /// event is signalled.
        /// </summary>
        private AutoResetEvent _evtShutdownPump = new AutoResetEvent(false);
        #endregion

        #region Constructor
        public CSmaDialogSequence(___SendPacket SendPacket, UInt64 i2ToSerialNo, List<CSmaPacket> lOutgoing,
            List<CSmaPacket> lIncoming, String Name = null, UInt32 i2FromSerialNo = 0, UInt32 iRepeat = 1, UInt32 iSequenceRepeatDelayInSeconds = 60,
            UInt32 iTimeoutInSeconds = 60, ___DialogSequenceCompleted DialogSequenceCompleted = null, Object Tag = null)
        {
            try
            {
                this.SendPacket = SendPacket;
                this._i2ToSerialNo = i2ToSerialNo;
                this._lOutgoing = lOutgoing;
                this._lIncoming = lIncoming;
                this._i2FromSerialNo = i2FromSerialNo;
                this._iRepeat = iRepeat;
                // The uint seconds value is multiplied by the long TicksPerSecond, so the product
                // is a long; 60 gives 600,000,000 ticks, which is one minute.
                this._tsSequenceRepeatDelay = new TimeSpan(iSequenceRepeatDelayInSeconds * TimeSpan.TicksPerSecond);
                this._tsTimeout = new TimeSpan(iTimeoutInSeconds * TimeSpan.TicksPerSecond);
                this._DialogSequenceCompleted = DialogSequenceCompleted;
                this.Name = Name;
                this.Tag = Tag;

                // With no replies supplied, expected replies are derived from the outgoing
                // packets, so _lOutgoing must not be null here.
                if (lIncoming == null) DefaultResponses();
            }
            catch (Exception exc)
            {
                Debug.Print("CSmaDialogSequence() Exception " + exc);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Builds one expected reply per outgoing packet, in the same order. It copies each packet,
        /// swaps the from/to address, serial and usage fields, and sets b2FuncCode1 to 1, so
        /// RecvPacket can match the answer that comes back.
        /// </summary>
        private void DefaultResponses()
        {
            try
            {
                _lIncoming = new List<CSmaPacket>(_lOutgoing.Count);

                foreach (CSmaPacket p in _lOutgoing)
                {
                    CSmaPacket objReply = p.Copy();
                    objReply.ab1From = p.ab1To;
                    objReply.ab1To = p.ab1From;
                    objReply.i2FromSerialAddr = p.i2ToSerialAddr;
                    objReply.i2ToSerialAddr = p.i2FromSerialAddr;
                    objReply.b2FromUsage = p.b2ToUsage;
                    objReply.b2ToUsage = p.b2FromUsage;
                    objReply.b2FuncCode1 = 1;
                    _lIncoming.Add(objReply);
                }
            }
            catch (Exception exc)
            {
                Debug.Print("CSmaDialogSequence::DefaultResponses() Exception " + exc);
                throw;
            }
        }

        public void Start()
        {
            try
            {
                if (tPump != null) tPump = null;

                // Pump compares _iNoOfRepeats with _iRepeat, so it must start again from zero for
                // the repeat limit to hold on every Start.
                _iNoOfRepeats = 0;
                _iNoOfFailures = 0;
                _iNoOfPacketsSent = 0;
                _iNoOfExpectedPacketsReceived = 0;
                _iNoOfPacketsReceived = 0;
                _iNoOfSuccesses = 0;

                tPump = new Thread(Pump);
                tPump.Name = (Name != null) ? "SmaDialogPump-" + Name : "SmaDialogPump";
                tPump.Start();
                State = SmaDiaglogSequenceState.Running;
            }
            catch (Exception exc)
            {
                Debug.Print("CSmaDialogSequence::Start() Exception " + exc);
                throw;
            }
        }

        /// <summary>
        /// Runs on the thread created by Start. _dtmStart is recorded on the first pass only. With
        /// timeout and delay both 60 s, a successful pass returns about 60 s after it began, and
        /// the wait below adds another 60 s, so attempts start roughly 120 s apart.
        /// </summary>
        private void Pump()
        {
            try
            {
                _dtmPumpStarted = DateTime.Now;

                while (_bRunPump)
                {
                    _iNoOfRepeats++;

                    if (_iNoOfRepeats == 1)
                    {
                        _dtmStart = System.DateTime.Now;
                    }

                    SendDialog();

                    // The check comes after sending, so at least one pass always runs.
                    if (_iNoOfRepeats >= _iRepeat)
                    {
                        Debug.Print("CSmaDialogSequence::Pump() No of repeats of Dialog Sequence reached.");
                        State = SmaDiaglogSequenceState.Stopped;
                        StopReason = SmaDialogStopReason.RepeatLimitReached;
                        break;
                    }

                    _evtShutdownPump.WaitOne(_tsSequenceRepeatDelay);
                }
            }
            catch (Exception exc)
            {
                State = SmaDiaglogSequenceState.StoppedByError;
                StopReason = SmaDialogStopReason.Error;
                LastErrorReason = SmaDialogErrorReason.Exception;
                LastPumpException = exc;
                Debug.Print("CSmaDialogSequence::Pump() Exception " + exc);
                throw;
            }
        }

        /// <summary>
        /// The inner loop body returns or throws on every path, so each call makes exactly one
        /// attempt.
        /// </summary>
        private void SendDialog()
        {
            Exception exc;

            try
            {
                while (_bRunPump)
                {
                    // send complete dialog sequence; wait for timeout
                    try
                    {
                        _dtLastAttemptStart = DateTime.Now;
                        _iNoOfPacketsSent = 0;
                        _iNoOfExpectedPacketsReceived = 0;
                        // The list is refilled before any packet goes out, so replies that arrive
                        // while later packets are still being sent are still matched.
                        lock (_lPendingIn)
                        {
                            _lPendingIn.Clear();
                            _lPendingIn.AddRange(_lIncoming);    // take copy of expected replies.
                        }

                        // Each packet is followed by a 200 ms pause; three packets take at least
                        // 600 ms, and that time counts against the timeout because the attempt
                        // start was stamped first.
                        foreach (CSmaPacket p in _lOutgoing)
                        {
                            _iNoOfPacketsSent++;
                            try
                            {
                                SendPacket(p);
                                System.Threading.Thread.Sleep(200);
                            }
                            catch (Exception e)
                            {
                                exc = e;
                                Debug.Print("CSmaDialogSequence::SendDialog() Unable to SendPacket() Exception " + exc);
                                LastErrorReason = SmaDialogErrorReason.FailedToSendPackets;
                                if (evtDialogSequenceCompleted != null) evtDialogSequenceCompleted(this, false, SmaDialogErrorReason.FailedToSendPackets);
                                // The rethrow is caught by the inner handler below, which counts
                                // the failure and returns, so Pump carries on to its next pass.
                                throw;
                            }
                        }

                        // The full timeout is always waited out, even when every reply arrived
                        // early, polling once a second.
                        while (_bRunPump && (DateTime.Now - _dtLastAttemptStart) < _tsTimeout)
                        {
                            _evtShutdownPump.WaitOne(1000);
                        }

                        // Any unmatched reply left makes the attempt a failure, reported through
                        // both the completion and timeout events.
                        if (_lPendingIn.Count > 0)
                        {
                            _iNoOfFailures++;
                            LastErrorReason = SmaDialogErrorReason.Timeout;

                            if (evtDialogSequenceCompleted != null) evtDialogSequenceCompleted(this, false, SmaDialogErrorReason.Timeout);
                            if (evtTimeout != null) evtTimeout(this);
                            return;
                        }

                        // The success path holds the attempt open until the repeat delay has
                        // passed since it started; if the timeout was already at least that long,
                        // this loop exits at once.
                        while (_bRunPump && (DateTime.Now - _dtLastAttemptStart) < _tsSequenceRepeatDelay)
                        {
                            _evtShutdownPump.WaitOne(1000);
                        }
                        return;
                    }
                    catch (Exception e)
                    {
                        // Counts the failure and pauses one second; no completion event is raised
                        // here beyond the one already raised for a send failure.
                        exc = e;
                        _iNoOfFailures++;
                        _evtShutdownPump.WaitOne(1000);
                        return;
                    }

                }
            }
            catch (Exception e)
            {
                // Records the error and state before rethrowing to Pump, whose handler records it
                // again.
                exc = e;
                State = SmaDiaglogSequenceState.StoppedByError;
                LastErrorReason = SmaDialogErrorReason.Exception;
                LastPumpException = exc;
                Debug.Print("CSmaDialogSequence::Pump() Exception " + exc);
                throw;
            }
        }

        /// <summary>
        /// Called for each received packet, possibly from another thread. Every packet is counted,
        /// but only level-2 terminated ones are matched. Each match removes the first matching
        /// pending entry, so a duplicate reply consumes a further entry. Exceptions are printed and
        /// swallowed.
        /// </summary>
        public void RecvPacket(CSmaPacket objSmaPacketReceived)
        {
            try
            {
                CSmaPacket objRemove = null;
                _iNoOfPacketsReceived++;

                if (!objSmaPacketReceived.bLevel2Packet) return;
                if (!objSmaPacketReceived.bTerminated) return;

                lock (_lPendingIn)
                {
                    foreach (CSmaPacket p in _lPendingIn)
                    {
                        if (objSmaPacketReceived.bMatches2SourceAndFunctionPayload(p))
                        {
                            objRemove = p;
                            break;
                        }
                    }

                    if (objRemove != null)
                        _lPendingIn.Remove(objRemove);
                }

                if (objRemove != null)
                {
                    _iNoOfExpectedPacketsReceived++;

                    // Success is raised here, on the caller's thread, while SendDialog keeps
                    // waiting out its timeout.
                    if (_lPendingIn.Count == 0)
                    {
                        _iNoOfSuccesses++;
                        _dtSuccess = DateTime.Now;
                        LastErrorReason = SmaDialogErrorReason.None;
                        if (evtDialogSequenceCompleted != null) evtDialogSequenceCompleted(this, true, SmaDialogErrorReason.None);
                        return;
                    }
                }
            }
            catch (Exception exc)
            {
                Debug.Print("CSmaDialogSeuqnce::RecvPacket() Exception " + exc);
            }
        }

    }
}
