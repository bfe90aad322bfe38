/*
 * Buffers log entries in memory per module handle and appends them to a dated, per-process log
 * file, either synchronously when real-time logging is on or every four seconds from a background
 * thread that hrInit starts. The vLog, vLogMaster, vLogMilestone and vLogException entry points
 * work out the calling function and module, ask CTraceFilter whether to capture, and add a
 * CLogEntry under objLock. vLogMasterFlushToDisk drains the current module's list under
 * objLockLogUpload and then objLock, appends the text, and records the character offsets of
 * milestone, "Failed to" and "Exception" lines in named streams through CNTFSSTream. When the log
 * file does not exist yet, a flush treats that as a rollover: it calls _vLogRollOver and queues an
 * environment summary ahead of the pending entries. Errors inside the logger go to a fixed
 * last-resort file. Handlers for system, session, network and unhandled-exception events write
 * their own log lines.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Win32;
using System.Net;
using System.Net.NetworkInformation;
using System.Management;
using System.Diagnostics;
using System.Windows.Forms;

namespace PanelAssignment
{
    public static class CTrace
    {
        /// <summary>
        /// When _vLog is set, vLog(string, params) hands every call to it and bypasses the filter,
        /// the in-memory queue and the log file.
        /// </summary>
        public delegate void __vLog(string strFormat, params object[] a);
        public static __vLog _vLog = null;
        /// <summary>
        /// Called by the flush with the new file name when the log file for the current name does
        /// not exist yet, before anything is written to it.
        /// </summary>
        public delegate void __vLogRollOver(string strLogFileNameNew);
        public static __vLogRollOver _vLogRollOver = null;

        /// <summary>
        /// The level-taking overloads drop a message whose level is greater than this value, so
        /// with 3 here a level-2 message is kept and a level-4 one is dropped. Setting it to 0
        /// through the setters also switches bLogging off.
        /// </summary>
        public static int _iLoggingLevel = 0;
            
        /// <summary>
        /// Template in which %Instance% is replaced to form the file name. vLog and strLogFName
        /// rebuild it on every call so that the date part follows the current day, and hrInit takes
        /// the folder to create from it.
        /// </summary>
        public static string strLogFNameBase = string.Format("{0}\\{1}-%Instance%.log", CGlobal.strPath("Log"), DateTime.Now.ToString("yyyyMMdd"));
        /// <summary>
        /// Written directly by vLastResortLog, one line per call, with no queueing and no
        /// dependence on the rest of this class.
        /// </summary>
        public static string strFilePathLastRestortLog = @"c:\ObratiaError.log";

        // Keep in memory for debugging, as well as disk
        static StringCollection scLog = new StringCollection();
        /// <summary>
        /// Background flush thread. Null means it has not been started, and the logging paths use
        /// that to start it lazily through hrInit.
        /// </summary>
        private static System.Threading.Thread t = null;
        /// <summary>
        /// Cached module whose HINSTANCE becomes the key into dInstances and part of the log file
        /// name.
        /// </summary>
        public static Module mAssembly = null;
        /// <summary>
        /// Guards dInstances and the entry lists inside it. The flush takes objLockLogUpload first
        /// and then this lock, so nested use must keep that order.
        /// </summary>
        private static readonly object objLock = new object();
        private readonly static object objLockLogUpload = new object();

        /// <summary>
        /// Pending entries keyed by the value from iGetModule. A flush drains only the list for the
        /// current key, and the list is cleared only after its text has been built.
        /// </summary>
        static Dictionary<uint, ArrayList> dInstances = new Dictionary<uint, ArrayList>();

        /// <summary>
        /// Master switch: when false, vLog, vLogMaster and vLogException return without queueing
        /// anything.
        /// </summary>
        public static bool bLogging = true;
        /// <summary>
        /// When true, each vLog and vLogMaster call flushes to disk itself instead of waiting for
        /// the background cycle.
        /// </summary>
        public static bool bRealTimeLogging = false;
        public static bool bLogLevelToDisk = false;
        /// <summary>
        /// The background loop runs for as long as this stays false.
        /// </summary>
        static bool bShutDownLogging = false;
        /// <summary>
        /// Rebuilt on each read. With process id 4120 and module value 4194304, the name is
        /// "&lt;Log folder&gt;\&lt;yyyyMMdd&gt;-4120-4194304-&lt;yyMMdd&gt;.log". Because the name
        /// changes at the day boundary, the next flush after that finds no file and treats it as a
        /// rollover. Returns null if building the name throws.
        /// </summary>
        public static string strLogFName
        {
            get
            {
                try
                {
                    uint iModule = iGetModule();
                    // Also reassigns the shared template field as a side effect of reading the
                    // property.
                    strLogFNameBase = string.Format("{0}\\{1}-%Instance%.log", CGlobal.strPath("Log"), DateTime.Now.ToString("yyyyMMdd"));
                    return strLogFNameBase.Replace("%Instance%", Process.GetCurrentProcess().Id + "-" + iModule + "-" + DateTime.Now.ToString("yyMMdd"));
                }
                catch (Exception ex)
                {
                    CTrace.vLastResortLog("strLogFName", "Exception " + ex);
                }
                return null;
            }
        }

        private static Hashtable htModulesOfInterest = new Hashtable();
        private static Hashtable htFunctionOfInterest = new Hashtable();

        public static string strUrlLogFolder = null;
        public static int iLogUploadPollPeriod = 60000;

        /// <summary>
        /// Passed to CTraceFilter.bCaptureFilterIncludes to decide whether an entry is captured.
        /// The type itself is not stored in the CLogEntry.
        /// </summary>
        public enum eType
        {
            FunctionEntry,
            FunctionExit,
            BlockEntry,
            BlockExit,
            Failure,
            Exception,
            Variable,
            Information,
            Progress,
            Warning
        }


        /// <summary>
        /// With no extra arguments C# passes an empty array, so the format string is logged as it
        /// stands and braces in the text cannot make string.Format throw. Otherwise the line is
        /// formatted and queued as Information, and vLogMaster resolves the caller because function
        /// and module are passed as null.
        /// </summary>
        public static void vLog(string strFormat, params object[] a)
        {
            if (_vLog != null)
            {
                _vLog(strFormat, a);
                return;
            }
            try
            {
                strLogFNameBase = string.Format("{0}\\{1}-%Instance%.log", CGlobal.strPath("Log"), DateTime.Now.ToString("yyyyMMdd"));
                string strLine = null;
                if (a != null && a.Length == 0)
                {
                    strLine = strFormat;
                }
                else
                {
                    strLine = string.Format(strFormat, a);
                }
                vLogMaster(eType.Information, null, null, strLine);
            }
            catch (Exception ex)
            {
                // A format failure, for example "{1}" with only one argument, lands here, and the
                // message is written to the last-resort file instead of the log.
                vLastResortLog("vLog", strFormat + " Exception. more information:" + ex.Message);
            }
        }

        /// <summary>
        /// With a level of 3 and _iLoggingLevel at 5 the message is logged. Only a level above the
        /// setting is dropped, so level 0 passes whenever the setting is non-negative.
        /// </summary>
        public static void vLog(int iLoggingLevel, string strTemplate, params object[] a)
        {
            if (iLoggingLevel > _iLoggingLevel)
                return;
            vLog(strTemplate, a);

        }


        /// <summary>
        /// Returns the system message text for the code, or an empty string when building a
        /// Win32Exception from that code throws.
        /// </summary>
        public static string strWin32Error(int iError)
        {
            try
            {
                return (new System.ComponentModel.Win32Exception(iError).Message);
            }
            catch (Exception ex)
            {
                // bogus error codes can throw an exception
            }
            return "";
        }


        public static void vLogException(System.Exception objException)
        {
            vLogException(objException, null, null, false);
        }

        /// <summary>
        /// Logs the message, every stack frame and any SQL details as separate lines that share the
        /// exception's hash code, so the lines of one exception can be grouped. It then hands off
        /// to CTraceException and flushes. Any failure goes to the last-resort file.
        /// </summary>
        public static void vLogException(Exception objException, CTraceCollection tcInit, CTraceCollection tcException, bool bMemoryDump)
        {
            try
            {
                if (!bLogging)
                    return;

                string strFunction = null, strModule = null;

                // Both outputs start as null, so vCaller fills both from the first stack frame
                // outside the logger.
                vCaller(ref strFunction, ref strModule);

                // The filter is asked with the caller found above, so a per-module or per-function
                // filter can suppress exception logging.
                if (!CTraceFilter.bCaptureFilterIncludes(strModule, strFunction, CTrace.eType.Exception))
                    return;

                // Log the exception first 
                vLog("Exception: [" + objException.GetHashCode() + "]  Function: " + strFunction + " Assembly: " + strModule + " Type: " + objException.GetType() + " Message: " + objException.Message);

                vLog("Exception: [" + objException.GetHashCode() + "]  Stackframe: ");
                // The true argument asks for file and line data. Where none is available
                // GetFileName returns null, which is printed as an empty string, and line and
                // column print as 0.
                StackTrace stackTrace = new StackTrace(objException, true);
                StackFrame[] stackFrames = stackTrace.GetFrames();
                foreach (StackFrame fr in stackFrames)
                {
                    vLog("Exception: [" + objException.GetHashCode() + "] " +
                                        string.Format("at {0} {1} line {2} column {3} \n",
                                        fr.GetFileName() == null ? string.Empty : fr.GetFileName(),
                                        fr.GetMethod().ToString(),
                                        fr.GetFileLineNumber(),
                                        fr.GetFileColumnNumber()
                                        ));

                }

                if (objException is SqlException)
                {
                    SqlException sqlException = ((SqlException)objException);

                    // Level 0 passes the level check for any non-negative setting. The "{0}{1}"
                    // template with an empty first argument simply prints the second argument.
                    vLog(0, "{0}{1}", "", "SQLException Line Number: " + sqlException.LineNumber);

                    // The signed error code is reinterpreted as unsigned so that it can be
                    // compared with the hex literal. Negative values become large unsigned
                    // numbers.
                    uint ErrorNumber = (uint)sqlException.ErrorCode;

                    if (ErrorNumber != 0x80131904)
                    {
                        // Many SQL exceptions have no meaningful error code value, e.g.
                        // 'SQLExecCommand could not locate entry point SQLCancel in native ODBC driver'
                        // can safely exclude from logging error meanings

                        vLog(0, "{0}{1}", "", "SQLException ErrorNumber: " + ErrorNumber.ToString("X") + " " + CTrace.strWin32Error((int)ErrorNumber));
                    }

                    // Errors are numbered from 1 in the order of the Errors collection, one line
                    // each.
                    int iCount = 1;
                    foreach (SqlError err in sqlException.Errors)
                    {
                        vLog(0, "{0}{1}", "", "SQLException Error: " + iCount + " Line Number: " + err.LineNumber);
                        iCount++;
                    }
                    vLog("CSQL::vExecuteQuery() Query: ");

                }


                CTraceException.vLogException(objException, tcInit, tcException, bMemoryDump);

                // Flushes straight away instead of waiting for the background cycle, so the
                // exception lines are on disk when this method returns, unless the write itself
                // fails.
                vLogMasterFlushToDisk();

            }
            catch (Exception ex)
            {
                vLastResortLog("vLogException", "Exception " + ex);
            }
        }




        /// <summary>
        /// Walks the current stack from frame 1 and skips frames whose "Type.Method" equals one of
        /// the four logger entry points listed below. The first other frame fills whichever output
        /// is still null, and outputs already set by the caller are kept. If the walk runs past the
        /// last frame, GetFrame returns null, and the resulting exception is caught and logged
        /// while the outputs stay as they were.
        /// </summary>
        public static void vCaller(ref string strFunction, ref string strModule )
        {
            try
            {
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();

                for (int i = 1; ; i++)
                {
                    // The comparison uses only the declaring type's short name plus the method
                    // name, so the match is "CTrace.vLog" no matter which overload it was.
                    string strCaller = (st.GetFrame(i).GetMethod().DeclaringType.Name + "." + st.GetFrame(i).GetMethod().Name);
                    string strAssembly = st.GetFrame(i).GetMethod().Module.Name;

                    if (strCaller != "CTrace.vLog" &&  strCaller != "CTrace.vLogMaster" && strCaller != "CTrace.vCaller" && strCaller != "CTrace.vLogException")
                    {
                        if (strFunction == null)
                            strFunction = strCaller;
                        if (strModule == null)
                            strModule = strAssembly;

                        break;
                    }


                }
            }
            catch (System.Exception ex)
            {
                vLastResortLog("vCaller", "Exception " + ex);
                // client called us with no context
            }
        }




        /// <summary>
        /// Unlike the other level overloads, this one does not compare iLoggingLevel with
        /// _iLoggingLevel. It checks bLogging and the filter, resolves the function and module from
        /// the stack when no function is given, formats the text under objLock and queues it with
        /// the current time.
        /// </summary>
        public static void vLog(int iLoggingLevel, eType iType, string strModule, string strFunction, string strTemplate, params object[] a)
        {
            if (!bLogging)
                return;

            // The current thread's hash code is written on every line to tell threads apart.
            int iThread = Thread.CurrentThread.GetHashCode();

            if (!CTraceFilter.bCaptureFilterIncludes(strModule, strFunction, iType))
                return;

            // Takes the method name at frame 2 and steps to frames 3 and 4 while that name is
            // "vLog" or "vLogMaster". The module comes from the same frame as the chosen name, and
            // only if the caller passed none. Only method names are compared, so a method named
            // vLog in any class is skipped too.
            if (strFunction == null)
            {
                StackTrace st = new System.Diagnostics.StackTrace();
                strFunction = st.GetFrame(2).GetMethod().Name;

                if (strFunction == "vLog" || strFunction == "vLogMaster")
                {
                    strFunction = st.GetFrame(3).GetMethod().Name;
                    if (strFunction == "vLog" || strFunction == "vLogMaster")
                    {
                        strFunction = st.GetFrame(4).GetMethod().Name;
                        if (strModule == null)
                            strModule = st.GetFrame(4).GetMethod().Module.Name;
                    }
                    else if (strModule == null)
                        strModule = st.GetFrame(3).GetMethod().Module.Name;
                }
                else if (strModule == null)
                    strModule = st.GetFrame(2).GetMethod().Module.Name;
            }


            // Serialises the append with the flush, which reads and clears the same ArrayList
            // under this lock.
            lock (objLock)
            {
                try
                {

                    // Formatting happens inside the try, so a bad template drops only this entry
                    // and reports it to the last-resort file.
                    vLogPerDllInstance(new CLogEntry { iThread = iThread, dt = DateTime.Now, strModule = strModule, strFunction = strFunction, strDescription = string.Format(strTemplate, a) });
                }
                catch (Exception ex) // lint !e534
                {
                    vLastResortLog("vLogMaster", "Exception. more information:" + ex.Message);
                }
            }

            // Runs after objLock is released. With real-time logging the entry is written before
            // the call returns. Otherwise the first logging call starts the background writer if
            // hrInit has not run yet.
            if (bRealTimeLogging)
            {
                vLogMasterFlushToDisk();
            }
            else
            {
                // service must have been restrated
                if (t == null)
                {
                    hrInit();
                }
            }

        }




        /// <summary>
        /// Core queueing path. The thread and time are supplied by the caller, so the entry keeps
        /// the moment of the original call. With an application method M calling vLog(string), the
        /// stack here is vLogMaster(6 args), vLogMaster(4 args), vLog, M, so the walk below moves
        /// from frame 2 (vLog) to frame 3 and records M.
        /// </summary>
        public static void vLogMaster(eType iType, string strModule, string strFunction, string s1, int iThread, DateTime dt)
        {
            if (!bLogging)
                return;

            if (!CTraceFilter.bCaptureFilterIncludes(strModule, strFunction, iType))
                return;

            if (strFunction == null)
            {
                StackTrace st = new System.Diagnostics.StackTrace();
                strFunction = st.GetFrame(2).GetMethod().Name;

                if (strFunction == "vLog" || strFunction == "vLogMaster")
                {
                    strFunction = st.GetFrame(3).GetMethod().Name;
                    if (strFunction == "vLog" || strFunction == "vLogMaster")
                    {
                        strFunction = st.GetFrame(4).GetMethod().Name;
                        if (strModule == null)
                            strModule = st.GetFrame(4).GetMethod().Module.Name;
                    }
                    else if (strModule == null)
                        strModule = st.GetFrame(3).GetMethod().Module.Name;
                }
                else if (strModule == null)
                    strModule = st.GetFrame(2).GetMethod().Module.Name;
            }


            lock (objLock)
            {
                try
                {

                    // The description is stored as given, with no formatting, so braces in s1 are
                    // safe.
                    vLogPerDllInstance(new CLogEntry { iThread = iThread, dt = dt, strModule = strModule, strFunction = strFunction, strDescription = s1 });
                }
                catch (Exception ex) // lint !e534
                {
                    vLastResortLog("vLogMaster", "Exception. more information:" + ex.Message);
                }
            }

            if (bRealTimeLogging)
            {
                vLogMasterFlushToDisk();
            }
            else
            {
                // service must have been restrated
                if (t == null)
                {
                    hrInit();
                }
            }


        }


        /// <summary>
        /// Queues a milestone entry without checking bLogging or the filter, and does not flush or
        /// start the writer. At flush time, bMilestone and strMilestoneName make the line's offset
        /// go into that milestone's stream.
        /// </summary>
        public static void vLogMilestone(string strModule, string strFunction, string strMilestoneName, string strDetails)
        {

            lock (objLock)
            {
                try
                {

                    vLogPerDllInstance(new CLogEntry { iThread = Thread.CurrentThread.GetHashCode(), dt = DateTime.Now, bMilestone = true, strMilestoneName = strMilestoneName, strModule = strModule, strFunction = strFunction, strDescription = " Milestone: " + strMilestoneName + " : " + strDetails });
                }
                catch (Exception ex) // lint !e534
                {
                    vLastResortLog("vLogMaster", "Exception. more information:" + ex.Message);
                }
            }

        }


        /// <summary>
        /// Caches the first module of the entry assembly, or of the calling assembly when there is
        /// no entry assembly. It then returns that module's HINSTANCE cut to 32 bits, which is the
        /// same value on every call once the cache is set. Returns 0 if anything throws.
        /// </summary>
        private static uint iGetModule()
        {
            try
            {
                if (mAssembly == null)
                {
                    if (Assembly.GetEntryAssembly() != null)
                    {
                        mAssembly = Assembly.GetEntryAssembly().GetModules()[0];

                    }
                    else
                    {
                        mAssembly = Assembly.GetCallingAssembly().GetModules()[0];
                    }
                }

                if (mAssembly == null)
                    return 0;

                IntPtr hInst = Marshal.GetHINSTANCE(mAssembly);

                // ToInt64 and then the uint cast keep only the low 32 bits. A handle of -1 becomes
                // 4294967295, and that number then appears in the file name and acts as the
                // dictionary key.
                return (uint)hInst.ToInt64();

            }
            catch (Exception ex) // lint !e534
            {
                vLastResortLog("vLogMaster", "Exception. more information:" + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// The caller must hold objLock, because the dictionary and the lists are not synchronised.
        /// The first entry for a module value creates that value's list.
        /// </summary>
        private static void vLogPerDllInstance(CLogEntry objLogEntry)
        {

            uint iModule = iGetModule();

            if (dInstances.ContainsKey(iModule))
            {
                ArrayList al = dInstances[iModule];
                al.Add(objLogEntry);
            }
            else
            {
                ArrayList al = new ArrayList();
                al.Add(objLogEntry);
                dInstances.Add(iModule, al);
            }

        }
        /// <summary>
        /// Stamps the current thread and time and then runs the full capture path.
        /// </summary>
        public static void vLogMaster(eType iType, string strModule, string strFunction, string s1)
        {
            if (!bLogging)
                return;

            vLogMaster(iType, strModule, strFunction, s1, Thread.CurrentThread.GetHashCode(), DateTime.Now);
        }


        /// <summary>
        /// With a level of 6 and the setting at 5, nothing is queued. A level of 5 or less goes on
        /// to the filter and the queue.
        /// </summary>
        public static void vLogMaster(int iLoggingLevel, eType iType, string strModule, string strFunction, string s1)
        {
            if (!bLogging)
                return;

            if (iLoggingLevel > _iLoggingLevel)
                return;

            vLogMaster(iType, strModule, strFunction, s1, Thread.CurrentThread.GetHashCode(), DateTime.Now);
        }

        /// <summary>
        /// Opens the fallback file, appends one timestamped line and closes the file on every call,
        /// without taking a lock. Any failure, such as missing write rights, is swallowed, so this
        /// method never throws back into the code that is already handling an error.
        /// </summary>
        public static void vLastResortLog(string strFunction, string s1)
        {
            try
            {
                using (StreamWriter aFile = File.AppendText(strFilePathLastRestortLog))
                {
                    aFile.WriteLine(DateTime.Now.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " " + strFunction + " " + Thread.CurrentThread.GetHashCode() + " " + s1);
                    aFile.Close();
                }
            }
            catch
            {
                // remote clients may not have rights to write to directory
            }
        }

        /// <summary>
        /// Returns 0 when the writer is started or already running, and 501 when the thread cannot
        /// be created or started. A failure to create the log folder is only reported, and the
        /// thread is still started.
        /// </summary>
        public static int hrInit()
        {
            int hr = 0;
            string strFunction = "hrInit";


            if (t != null)  // service was restarted
            {
                return 0;
            }


            try
            {
                // Removing the placeholder leaves a path whose folder part is the log directory.
                // GetDirectoryName then strips the file name.
                string strDirectory = Path.GetDirectoryName(strLogFNameBase.Replace("%Instance%", ""));

                if (!Directory.Exists(strDirectory))
                {
                    Directory.CreateDirectory(strDirectory);
                }


            }
            catch (Exception e)
            {
                vLastResortLog(strFunction, "Failed to setup folder to contain log files. Exception. More information: " + e.Message);
            }

            try
            {
                ThreadStart tsLogToDisk = new ThreadStart(vLogToDisk_Background);
                t = new Thread(tsLogToDisk);
                // A background thread does not keep the process alive. Entries still queued in
                // memory when the process exits are not written.
                t.IsBackground = true;
                t.Start();

            }
            catch (Exception e)
            {
                vLastResortLog("Trace", strFunction + "() Failed to setup for logging. Exception. More informatin: " + e.Message);
                hr = 501;
            }

            return hr;
        }



        /// <summary>
        /// Flushes and then sleeps for four seconds. If the flush throws, the sleep is skipped and
        /// the loop retries at once after reporting the error.
        /// </summary>
        public static void vLogToDisk_Background()
        {
            while (!bShutDownLogging)
            {
                try
                {
                    vLogMasterFlushToDisk();


                    Thread.Sleep(4000);


                }
                catch (Exception ex) // lint !e534
                {
                    vLastResortLog("vLogToDisk_Background", "Exception. More information: " + ex.Message);
                }
            }
        }




        /// <summary>
        /// Checks for rollover, then builds the text and offset lists under objLock and clears the
        /// queue. The file and the streams are written after the lock is released, so logging
        /// threads are not blocked by disk I/O. If the append fails, the cleared entries are not
        /// retried.
        /// </summary>
        public static void vLogMasterFlushToDisk()
        {
        // One flush at a time: the log-to-disk thread and a direct caller both append to the file.
        lock (objLockLogUpload) {
            bool bLogRolled = false;

            string strLines = "";
            ArrayList alFailures = new ArrayList();
            ArrayList alExceptions = new ArrayList();

            // list by milestone, with streamPos values for those events
            Hashtable htMilestone = new Hashtable();

            // Computed once, so the whole flush drains and names files for a single module value.
            uint iModule = iGetModule();

            // if the file didn't exist, note that it's been rolled over, and the time it was rolled over.
            // allow for utility code who may want to record or process.
            try
            {
                if (!File.Exists(strLogFName))
                {
                    if (_vLogRollOver != null)
                    {
                        _vLogRollOver(strLogFName);
                    }
                    // Marked as rolled even when no callback is registered, so the environment
                    // summary is still logged.
                    bLogRolled = true;
                }
            }
            catch (Exception ex)
            {
                vLastResortLog("vLogMasterFlushToDisk", "Warning: log roll callback failed. Exception " + ex);
            }


            lock (objLock)
            {
                try
                {
                    // With _vLog unset, vLogEnvironment queues its lines through vLog into the
                    // same list on this thread. Monitor locks are re-entrant, so this does not
                    // block, and those lines are drained just below and appear at the top of the
                    // new file.
                    if (bLogRolled)
                    {
                        vLogEnvironment();
                    }

                    // No list for this module means nothing was queued, and strLines stays empty.
                    if (dInstances.ContainsKey(iModule))
                    {
                        ArrayList al = dInstances[iModule];
                        // Get file size, to ensure that the NTFS streams correlate with the chars written out to the file
                        long lStreamPos = 0;
                        if (File.Exists(CTrace.strLogFName))
                            lStreamPos = new FileInfo(CTrace.strLogFName).Length;

                        StringBuilder sb = new StringBuilder();

                        foreach (CLogEntry logEntry in al)
                        {
                            if (logEntry.bMilestone)
                            {
                                // Each milestone name maps to a list of offsets, so repeated
                                // milestones keep every occurrence.
                                if (htMilestone.ContainsKey(logEntry.strMilestoneName))
                                {
                                    ArrayList alAlreadyHaveOne = (ArrayList)htMilestone[logEntry.strMilestoneName];
                                    // Offset = file length before this write + characters already
                                    // built. If the file holds 1000 bytes and earlier entries in
                                    // this batch produced 60 characters, the offset is 1060. This
                                    // matches the byte position only while the text is ASCII.
                                    alAlreadyHaveOne.Add(lStreamPos + sb.Length);
                                    htMilestone[logEntry.strMilestoneName] = alAlreadyHaveOne;
                                }
                                else
                                {
                                    ArrayList alFirstTime = new ArrayList();
                                    alFirstTime.Add(lStreamPos + sb.Length);
                                    htMilestone.Add(logEntry.strMilestoneName, alFirstTime);
                                }
                            }

                            // Case-sensitive substring checks on the description only. A single
                            // entry can be indexed as a milestone, a failure and an exception at
                            // once.
                            if (logEntry.strDescription.Contains("Failed to"))
                            {
                                try
                                {
                                    alFailures.Add(lStreamPos + sb.Length);
                                }
                                catch (Exception ex)
                                {
                                    // got exception writing stream value
                                    vLastResortLog(logEntry.strFunction, logEntry.dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " " + logEntry.iThread + " " + logEntry.strModule + "  Failed to write 'Failed to' index stream. " + ex.Message);
                                }


                            }
                            if (logEntry.strDescription.Contains("Exception"))
                            {
                                try
                                {
                                    alExceptions.Add(lStreamPos + sb.Length);

                                }
                                catch (Exception ex)
                                {
                                    // got exception writing stream value
                                    vLastResortLog(logEntry.strFunction, logEntry.dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " " + logEntry.iThread + " " + logEntry.strModule + "  Failed to write 'Exception' index stream. " + ex.Message);
                                }

                            }

                            // Line layout: local time with five fractional digits, thread hash,
                            // module, "Function()" and description, for example "dd/MM/yyyy
                            // HH:mm:ss.fffff 12 App.exe DoWork() Started".
                            sb.Append(logEntry.dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss.fffff") + " " + logEntry.iThread + " " + logEntry.strModule + " " + logEntry.strFunction + "() " + logEntry.strDescription + Environment.NewLine);
                        }
                        strLines = sb.ToString();
                        sb = null;
                        // Cleared while still holding objLock, so entries added after this point
                        // wait for the next flush.
                        al.Clear();
                    }


                }
                catch (Exception ex)
                {
                    vLastResortLog("vLogMasterFlushToDisk", "Build string. Exception. more information:" + ex.Message);
                }
            }

            try
            {
                // AppendAllText creates the file when it is missing, even with empty text. After a
                // flush the file therefore exists, and later flushes on the same day do not see a
                // rollover.
                File.AppendAllText(strLogFName, strLines);
            }
            catch (Exception ex)
            {
                vLastResortLog("vLogMasterFlushToDisk", "Write to file. Exception. More information:" + ex.Message);
            }

            try
            {
                // Failure offsets are written before exception offsets. Both loops share one
                // handler, so an error stops the offsets that remain in both lists.
                foreach (object o in alFailures)
                {
                    long l = (long)o;
                    CNTFSSTream.hrAppendNTFSStream(strLogFName, "FailedTo", l);  // this is a file stream, whose file contains file position info for the "Failures" stream. Logic picks up and separates the entries.
                }

                foreach (object o in alExceptions)
                {
                    long l = (long)o;
                    CNTFSSTream.hrAppendNTFSStream(strLogFName, "Exception", l);    // this is a file stream, whose file contains file position info for the "Exceptions" stream. Logic picks up and separates the entries.
                }
            }
            catch (Exception ex)
            {
                vLastResortLog("vLogMasterFlushToDisk", "Write error index streams. Exception. more information:" + ex.Message);
            }

            try
            {
                // want a file stream for each milestone
                foreach (string strMilestoneName in htMilestone.Keys)
                {
                    ArrayList al = (ArrayList)htMilestone[strMilestoneName];

                    foreach (object o in al)
                    {
                        long l = (long)o;
                        // Each milestone offset is written twice: to a stream named after the
                        // milestone and to a combined "Milestones" stream.
                        CNTFSSTream.hrAppendNTFSStream(strLogFName, "Milestone-" + strMilestoneName, l);
                        CNTFSSTream.hrAppendNTFSStream(strLogFName, "Milestones", l);
                    }
                }
            }
            catch (Exception ex)
            {
                vLastResortLog("vLogMasterFlushToDisk", "Write milestone index streams. Exception. more information:" + ex.Message);
            }
        }
        }

        /// <summary>
        /// Counts the runs of vLogEnvironment in progress and serves as its entry guard.
        /// </summary>
        public static int iInstanceLogEnvironment = 0;
        /// <summary>
        /// Writes a summary of the process, session, service name, operating system, user,
        /// environment variables, screens, drives and logon type as separate vLog lines. The
        /// counter lets only one run proceed at a time. A concurrent or nested call increments it,
        /// returns, and the finally block brings it back down, for example 1 to 2 and back to 1.
        /// </summary>
        public static void vLogEnvironment()
        {
            int iProcessId = -1;

            try
            {
                // Coded defensively, to ensure no exceptions thrown here, and is also mindful of not
                // overloading the logs during periods of high activity

                int iRes = Interlocked.Increment(ref iInstanceLogEnvironment);
                if (iRes > 1)
                {
                    return;
                }
                string osVersion = Environment.OSVersion.ToString();
                // Rewrites two specific version prefixes into readable names and leaves any other
                // version string unchanged.
                osVersion = osVersion.Replace("Microsoft Windows NT 5.1.", "Microsoft Windows XP");
                osVersion = osVersion.Replace("Microsoft Windows NT 5.2.", "Microsoft Server 2003");

                // Without a managed entry assembly this is null. The next line then throws, and
                // the outer catch logs the exception and skips the rest of the summary.
                Assembly currentAssem = Assembly.GetEntryAssembly();
                vLog("()                  Location: " + currentAssem.Location.ToString());

                vLog("()                   Version: " + currentAssem.GetName().Version.ToString());
                vLog("()      .Net Runtime Version: " + currentAssem.ImageRuntimeVersion.ToString());

                try
                {
                    Process currentProcess = Process.GetCurrentProcess();
                    iProcessId = currentProcess.Id;
                    int iSessionId = currentProcess.SessionId;
                    vLog("()                Process ID: " + iProcessId);
                    vLog("()                Session ID: " + iSessionId);
                    // Check to determine if this process is a Windows Service.
                    string serviceDisplayName = null;
                    // Finds a service whose process id matches this process and keeps the first
                    // DisplayName. No row means the process is not running as a service, and the
                    // two service lines are skipped. Errors in this block are logged and the
                    // summary continues.
                    using (ManagementObjectSearcher query1 = new ManagementObjectSearcher("root\\CIMV2", "SELECT DisplayName FROM Win32_Service WHERE ProcessId = " + iProcessId))
                    using (ManagementObjectCollection moc = query1.Get())
                    {
                        foreach (ManagementObject a in moc)
                        {
                            serviceDisplayName = a["DisplayName"].ToString();
                            break;
                        }
                    }
                    if (serviceDisplayName != null)
                    {
                        vLog("()Running as aWindows Service: true");
                        vLog("()       Windows Service Name: " + serviceDisplayName);
                    }
                }
                catch (Exception ex)
                {
                    vLogException(ex);

                }


                vLog("() System ");
                vLog("()                OSVersion: " + osVersion);
                vLog("()           Processor Count: " + Environment.ProcessorCount);
                vLog("()              Machine Name: " + Environment.MachineName);
                string strHostName = Dns.GetHostName();
                string strDomainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                // With no domain the result ends in a dot, for example "PC01.".
                string strFQDN = strHostName + "." + strDomainName;
                vLog("()                 Host FQDN: " + strFQDN);
                vLog("()        User's Domain Name: " + Environment.UserDomainName);
                vLog("()               User's Name: " + Environment.UserName);
                vLog("()               LogonServer: " + Environment.GetEnvironmentVariable("LOGONSERVER"));
                vLog("()               System Path: " + Environment.GetEnvironmentVariable("windir"));
                vLog("()       User 'TMP' Variable: " + Environment.GetEnvironmentVariable("TMP", EnvironmentVariableTarget.User));

                vLog("()      'Program Files' Path: " + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                vLog("()   'Application Data' Path: " + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));


                vLog("()   Machine 'TEMP' Variable: " + Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine));
                vLog("()    Machine 'TMP' Variable: " + Environment.GetEnvironmentVariable("TMP", EnvironmentVariableTarget.Machine));
                vLog("()      User 'TEMP' Variable: " + Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.User));
                vLog("()       User 'TMP' Variable: " + Environment.GetEnvironmentVariable("TMP", EnvironmentVariableTarget.User));


                vLog("()   Num Workstation Screens: " + Screen.AllScreens.Length);






                vLog("() Volumes (Disk Drives)");
                foreach (string strLogicalDrive in Environment.GetLogicalDrives())
                {
                    vLog("()            Logical Disk: " + strLogicalDrive);
                    DriveInfo driveInfo = new DriveInfo(strLogicalDrive);

                    vLog("()               Disk Type: " + driveInfo.DriveType);
                    // Size, free space and label are read only for fixed drives that report ready.
                    // Other drives log just their letter and type.
                    if (driveInfo.DriveType == DriveType.Fixed)
                    {
                        if (driveInfo.IsReady)      // have had exception thrown when combining with .DiskSpace
                        {
                            vLog("()  Disk Size (bytes) . . : " + driveInfo.TotalSize);
                            vLog("()  Disk Freespace (bytes): " + driveInfo.AvailableFreeSpace);
                            vLog("()  Disk Label  . . . . . : " + driveInfo.VolumeLabel);
                        }
                    }
                }





                vLog("()                Is Offline: " + CGlobal.IsOffline);

                // Values 0 and 2 to 13 map to names. Any other value, including 1, writes no
                // logon-type line.
                switch (CGlobal.iLogonType)
                {
                    case 0:
                        vLog("()  Logon Type  . . . . . : System Account");

                        break;
                    case 2:
                        vLog("()  Logon Type  . . . . . : Interactive");

                        break;
                    case 3:
                        vLog("()  Logon Type  . . . . . : Network");

                        break;
                    case 4:
                        vLog("()  Logon Type  . . . . . : Batch");

                        break;
                    case 5:
                        vLog("()  Logon Type  . . . . . : Service");

                        break;
                    case 6:
                        vLog("()  Logon Type  . . . . . : Proxy");

                        break;
                    case 7:
                        vLog("()  Logon Type  . . . . . : Unlocked");

                        break;
                    case 8:
                        vLog("()  Logon Type  . . . . . : Network Cleartext");

                        break;
                    case 9:
                        vLog("()  Logon Type  . . . . . : New Credentials");

                        break;
                    case 10:
                        vLog("()  Logon Type  . . . . . : RemoteInteractive");

                        break;
                    case 11:
                        vLog("()  Logon Type  . . . . . : CachedInteractive");

                        break;
                    case 12:
                        vLog("()  Logon Type  . . . . . : CachedRemoteInteractive");

                        break;
                    case 13:
                        vLog("()  Logon Type  . . . . . : CachedUnlocked");

                        break;
                }





            }
            catch (Exception ex)
            {
                vLog("CTrace::vLogEnvironment() Exception: " + ex);

            }
            finally
            {
                Interlocked.Decrement(ref iInstanceLogEnvironment);

            }

        }


        /// <summary>
        /// Reads the level through CDynamic. A value of 0 turns all logging off, and any other
        /// value turns it on.
        /// </summary>
        public static void vGetLoggingLevelSetting()
        {
            try
            {
                // only used by applications
                // since a full config in services, so need to poll from database
                _iLoggingLevel = CDynamic.iGet("LoggingLevel", 5);
                if (_iLoggingLevel == 0)
                    bLogging = false;
                else
                    bLogging = true;
            }
            catch (Exception ex)
            {
                CTrace.vLog("CTrace::vGetLoggingLevelSetting() Exception: " + ex);
            }

        }

        /// <summary>
        /// The change message is logged before the new level is applied. Turning logging off from a
        /// non-zero level still records the change, while turning it on from 0 does not, because
        /// bLogging is false at that moment. The value is then stored through CDynamic.
        /// </summary>
        public static void vSetLoggingLevelSetting(int i)
        {

            try
            {

                if (_iLoggingLevel != i)
                    CTrace.vLog("CTrace::vSetLoggingLevelSetting() Log Level Changed: " + i);
                _iLoggingLevel = i;
                if (_iLoggingLevel == 0)
                    bLogging = false;
                else
                    bLogging = true;

                CDynamic.Set("LoggingLevel", i.ToString());
            }
            catch (Exception ex)
            {
                CTrace.vLog("CTrace::vSetLoggingLevelSetting() Exception: " + ex);
            }

        }

        /// <summary>
        /// Entry guard for the event subscriptions. It stays at 1 after the first call, so later
        /// calls leave the handlers attached only once.
        /// </summary>
        static int iEnvironmentChange = 0;

        public static void vSetupEnvironmentChangeLoggers()
        {
            try
            {
                // A second caller raises the count to 2, restores it to 1 and returns without
                // subscribing again.
                if (Interlocked.Increment(ref iEnvironmentChange) > 1)
                {
                    Interlocked.Decrement(ref iEnvironmentChange);
                    return;
                }
                SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
                SystemEvents.DisplaySettingsChanging += new EventHandler(SystemEvents_DisplaySettingsChanging);
                SystemEvents.UserPreferenceChanged += new UserPreferenceChangedEventHandler(SystemEvents_UserPreferenceChanged);
                SystemEvents.TimeChanged += new EventHandler(SystemEvents_TimeChanged);

                System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += new System.Net.NetworkInformation.NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);


                SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            }
            catch (Exception ex)
            {
                CTrace.vLog("CTrace::vSetupEnvironmentChangeLoggers() Exception " + ex);
            }
        }

        /// <summary>
        /// Only lock and unlock are logged. Other switch reasons are ignored.
        /// </summary>
        static void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                CTrace.vLog("Desktop locked");


                return;
            }

            if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                CTrace.vLog("Desktop unlocked");

                return;
            }
        }

        /// <summary>
        /// The previous snapshot of adapter lines. Only lines that are not in it get logged, so
        /// adapters that have not changed are not repeated.
        /// </summary>
        static List<string> aNicStatus = new List<string>();

        /// <summary>
        /// Builds one line per unicast address of each IPv4-capable adapter, skipping loopback,
        /// tunnel and adapters whose lower-cased name starts with a fixed prefix. The line includes
        /// status, address and the DHCP flag, and only new lines are logged. The snapshot is then
        /// replaced, so adapters that disappear produce no line.
        /// </summary>
        static void objNetworkAddressChange_AddrChangedEvent(object sender, EventArgs e)
        {
            try
            {


                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                List<string> aNewNicStatus = new List<string>();

                foreach (NetworkInterface adapter in adapters)
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        // don't need to log loopback adpter NIC
                        continue;
                    }

                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    {
                        continue;
                    }

                    if (adapter.Name.ToLower().StartsWith("vmware "))
                    {
                        continue;
                    }

                    if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        IPInterfaceProperties properties = adapter.GetIPProperties();
                        IPv4InterfaceProperties ipv4 = properties.GetIPv4Properties();

                        foreach (IPAddressInformation uniAddr in properties.UnicastAddresses)
                        {
                            string strAdapterStatus = "CTrace::objNetworkAddressChange_AddrChangedEvent() Adapter: " + adapter.Name + " Status: " + adapter.OperationalStatus + " Address: " + uniAddr.Address + " DHCP: " + ipv4.IsDhcpEnabled;
                            if (!aNicStatus.Contains(strAdapterStatus))
                            {
                                vLog(strAdapterStatus);
                            }
                            aNewNicStatus.Add(strAdapterStatus);
                        }
                    }
                }

                // Replaced only after the loop completes. If enumeration throws, the old snapshot
                // is kept for the next comparison.
                aNicStatus = aNewNicStatus;

            }
            catch (Exception ex)
            {
                vLog("CTrace::objNetworkAddressChange_AddrChangedEvent() Exception " + ex);

            }


        }

        /// <summary>
        /// Logs the availability flag carried by the event.
        /// </summary>
        static void NetworkChange_NetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            
            try
            {
                vLog("CTrace::NetworkChange_NetworkAvailabilityChanged() IsAvailable: " + e.IsAvailable);


                bool isAvailable = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

            }
            catch (Exception ex)
            {
                vLog("CTrace::SystemEvents_TimeChanged() Exception " + ex);

            }

        }




        /// <summary>
        /// Only records that the event fired. No data from the event arguments is used.
        /// </summary>
        static void SystemEvents_TimeChanged(object sender, EventArgs e)
        {
            try
            {

                vLog("SystemEvents_TimeChanged() ");

            }
            catch (Exception ex)
            {
                vLog("CTrace::SystemEvents_TimeChanged() Exception " + ex);

            }
        }


        static void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            try
            {

                vLog("CTrace::SystemEvents_UserPreferenceChanged() ");

            }
            catch (Exception ex)
            {
                vLog("CTrace::SystemEvents_UserPreferenceChanged() Exception " + ex);

            }
        }

        static void SystemEvents_DisplaySettingsChanging(object sender, EventArgs e)
        {
            try
            {

                vLog("CTrace::SystemEvents_DisplaySettingsChanging() ");

            }
            catch (Exception ex)
            {
                vLog("CTrace::SystemEvents_DisplaySettingsChanging() Exception " + ex);

            }
        }
        /// <summary>
        /// Logs the new power mode and the AC line status. Battery charge is logged only on battery
        /// power: BatteryLifePercent is a fraction, so 0.456 × 100 is truncated to 45. An unknown
        /// line status adds no line. The flush at the end writes these lines without waiting for
        /// the background cycle.
        /// </summary>
        static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            try
            {
                vLog("CTrace::SystemEvents_PowerModeChanged() Mode: " + e.Mode);

                switch (SystemInformation.PowerStatus.PowerLineStatus)
                {
                    case System.Windows.Forms.PowerLineStatus.Online:
                        vLog("CTrace::SystemEvents_PowerModeChanged()      PowerLineStatus: Online");
                        break;

                    case System.Windows.Forms.PowerLineStatus.Offline:
                        vLog("CTrace::SystemEvents_PowerModeChanged()      PowerLineStatus: Offline");

                        int iChargeState = (int)(SystemInformation.PowerStatus.BatteryLifePercent * 100);

                        vLog("CTrace::SystemEvents_PowerModeChanged() Battery Charge State: " + iChargeState);

                        break;
                }

                vLogMasterFlushToDisk();

            }
            catch (Exception ex)
            {
                vLog("CTrace::SystemEvents_PowerModeChanged() Exception " + ex);

            }
        }


        /// <summary>
        /// Each call adds another subscription to both events, so calling this twice logs each
        /// unhandled exception twice.
        /// </summary>
        public static void vSetupGlobalExceptionLoggers()
        {

            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

        }
        /// <summary>
        /// The exception text is concatenated into the format string and no arguments are passed,
        /// so vLog writes it as it stands and braces in the text are safe.
        /// </summary>
        static void vGlobalException(Exception exGlobal)
        {
            vLog("Main::vGlobalException() " + exGlobal);

        }

        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            try
            {
                vGlobalException(e.Exception);
            }
            catch (Exception ex)
            {
                vLog("Main::Application_ThreadException() Exception " + ex);

            }
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject is typed as object. If it is not an Exception the cast throws,
                // and the catch below logs that instead.
                vGlobalException((Exception)e.ExceptionObject);
            }
            catch (Exception ex)
            {
                vLog("Main::CurrentDomain_UnhandledException() Exception " + ex);

            }

        }
        public static CTraceExitEvent objTraceExitEvent = new CTraceExitEvent();



    }
}
