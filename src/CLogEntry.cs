/*
 * Holds the fields of one trace log record, and defines an object whose finalizer logs an exit
 * line and then flushes the master log to disk.
 */
using System;

namespace PanelAssignment
{
    class CLogEntry
    {
        public int iThread = 0;
        public DateTime dt = DateTime.MinValue; // HH:MM:SS.ss
        public bool bMilestone = false;
        public string strMilestoneName;
        public string strModule;
        public string strFunction;
        public string strDescription;
    }
    public class CTraceExitEvent
    {
        public CTraceExitEvent()
        {
        }
        ~CTraceExitEvent()
        {
            // The line is logged before the flush so that it goes to disk in the same flush.
            CTrace.vLog("CTraceExitEvent() Exit.");
            CTrace.vLogMasterFlushToDisk();
        }
    }

}
