/*
 * Writes an exception report into a named alternate stream of the trace log file: type, message,
 * stack, and the argument, local and global values of two trace collections. It can optionally
 * write a mini dump into a second stream. Both stream names derive from the exception's hash code,
 * so repeated text reports for one instance append to the same stream, while the dump file is
 * recreated each time. Failures inside this logging go to CTrace.vLog instead of being thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PanelAssignment
{
    public static class CTraceException
    {
        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint iProcessId, SafeHandle hFile, uint iDumpType, IntPtr pExceptionParam, IntPtr pUserStreamParam, IntPtr pCallbackParam);

        // Records the exception instance in the log file's ExceptionInstance.<hash> stream, and optionally a mini dump
        public static void vLogException(Exception objException, CTraceCollection tcInit, CTraceCollection tcException, bool bMemoryDump)
        {
            try
            {
                // The hash is wrapped as strStreamName's argument list, and the same array names
                // both streams so a report and its dump pair up.
                object[] aHash = new object[] { objException.GetHashCode() };

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Type: " + objException.GetType());
                sb.AppendLine("Message: " + objException.Message);
                sb.AppendLine("Stack: " + objException.StackTrace);
                vAppendCollection(sb, "Init", tcInit);
                vAppendCollection(sb, "Exception", tcException);
                CNTFSSTream.hrAppendNTFSStreamText(CTrace.strLogFName, CTraceStream.strStreamName(CTraceStream.TraceStream.ExceptionInstance, aHash), sb.ToString());

                if (bMemoryDump)
                {
                    // The dump path is the log file name, a colon, and the stream name.
                    vWriteMiniDump(CTrace.strLogFName + ":" + CTraceStream.strStreamName(CTraceStream.TraceStream.ExceptionInstanceMiniDump, aHash));
                }
            }
            catch (Exception ex)
            {
                CTrace.vLog("CTraceException::vLogException() Exception " + ex);
            }
        }

        private static void vAppendCollection(StringBuilder sb, string strName, CTraceCollection tc)
        {
            // A null collection adds no lines, and a null array inside one adds its label with an
            // empty value.
            if (tc == null)
                return;

            sb.AppendLine(strName + " Arguments: " + (tc._aArguments == null ? "" : string.Join(", ", tc._aArguments)));
            sb.AppendLine(strName + " Locals: " + (tc._aLocals == null ? "" : string.Join(", ", tc._aLocals)));
            sb.AppendLine(strName + " Globals: " + (tc._aGlobals == null ? "" : string.Join(", ", tc._aGlobals)));
        }

        // dbghelp is Windows only: elsewhere (Mono/Linux) the call throws, which is logged and logging goes on
        private static void vWriteMiniDump(string strDumpFName)
        {
            try
            {
                // The process object and file stream are disposed even when the native call fails;
                // dump type 0 is written with no exception, user stream or callback pointers.
                using (Process p = Process.GetCurrentProcess())
                using (FileStream fs = new FileStream(strDumpFName, FileMode.Create))
                {
                    // SetLastError on the import lets GetLastWin32Error return the failure code,
                    // which is passed to CTrace.strWin32Error for the log line.
                    if (!MiniDumpWriteDump(p.Handle, (uint)p.Id, fs.SafeFileHandle, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                        CTrace.vLog("CTraceException::vWriteMiniDump() Failed to write mini dump: " + CTrace.strWin32Error(Marshal.GetLastWin32Error()));
                }
            }
            catch (Exception ex)
            {
                CTrace.vLog("CTraceException::vWriteMiniDump() Exception " + ex);
            }
        }
    }
}
