/*
 * Tests for CTrace, which batches log lines and writes them to a log file on a background thread.
 * Exceptions are logged both as tagged lines in that file and as an NTFS alternate data stream
 * named from the exception's hash code. The logging level is stored as the LoggingLevel setting in
 * CDynamic and read back from there. The tests read the file by polling, because the writer works
 * on its own schedule.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace PanelAssignment.Tests
{
    public class CTraceTests
    {
        // The background log-to-disk thread may be writing the batch when we look, so wait a little for it;
        // read with FileShare.ReadWrite so as not to make that writer fail
        private static bool bFileContains(string strFName, string strText)
        {
            // Up to 50 tries 100 ms apart, so a line may take about five seconds to appear before
            // the check gives up.
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    using (StreamReader sr = new StreamReader(new FileStream(strFName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        if (sr.ReadToEnd().Contains(strText))
                            return true;
                    }
                }
                catch (IOException)
                {
                }
                Thread.Sleep(100);
            }
            return false;
        }

        [Fact]
        public void vLog_LineReachesLogFileAfterFlush()
        {
            string strLine = "CTraceTests line " + Guid.NewGuid();

            CTrace.vLog("{0} {1}", strLine); // a template its arguments do not fill goes to the last-resort log, throwing nothing
            CTrace.vLog(strLine);
            // The flush pushes the batched lines to disk so the poll below is not waiting on the
            // batch timer.
            CTrace.vLogMasterFlushToDisk();

            Assert.True(bFileContains(CTrace.strLogFName, strLine));
        }

        [Fact]
        public void vLogException_WritesLogLinesAndInstanceStream()
        {
            Exception objException = null;
            try
            {
                throw new InvalidOperationException("CTraceTests exception " + Guid.NewGuid());
            }
            catch (Exception ex)
            {
                objException = ex;
            }

            CTrace.vLogException(objException);

            // Every line of one exception is prefixed with this tag, so lines from different
            // exceptions logged at once can be told apart.
            string strTag = "Exception: [" + objException.GetHashCode() + "]";
            Assert.True(bFileContains(CTrace.strLogFName, strTag + "  Function: CTraceTests." + nameof(vLogException_WritesLogLinesAndInstanceStream)));
            Assert.True(bFileContains(CTrace.strLogFName, "Message: " + objException.Message));
            Assert.True(bFileContains(CTrace.strLogFName, strTag + " at "));   // a stack frame line

            // The path after the colon names an alternate data stream of the log file, chosen by
            // stream kind and the exception's hash code.
            string strInstance = File.ReadAllText(CTrace.strLogFName + ":" + CTraceStream.strStreamName(CTraceStream.TraceStream.ExceptionInstance, new object[] { objException.GetHashCode() }));
            Assert.Contains(typeof(InvalidOperationException).FullName, strInstance);
            Assert.Contains(objException.Message, strInstance);
        }

        [Fact]
        public void LoggingLevelSetting_RoundTripsThroughCDynamic()
        {
            // These are static and shared by all tests, so they are saved here and restored in
            // finally.
            int iFormerLevel = CTrace._iLoggingLevel;
            bool bFormerLogging = CTrace.bLogging;
            int iFormerSetting = CDynamic.iGet("LoggingLevel", 5);
            try
            {
                CTrace.vSetLoggingLevelSetting(7);
                // Setting the level to something else first shows that the value 7 below comes
                // from the stored setting.
                CTrace._iLoggingLevel = 1;

                CTrace.vGetLoggingLevelSetting();

                Assert.Equal(7, CTrace._iLoggingLevel);
            }
            finally
            {
                CDynamic.Set("LoggingLevel", iFormerSetting.ToString());
                CTrace._iLoggingLevel = iFormerLevel;
                CTrace.bLogging = bFormerLogging;
            }
        }

        [Fact]
        public void CDynamic_iGet_FallsBackToDefault()
        {
            Assert.Equal(42, CDynamic.iGet("CTraceTests.NeverSet", 42));

            // A stored value that is not a number falls back to the default, just as a missing key
            // does.
            CDynamic.Set("CTraceTests.NotANumber", "abc");
            Assert.Equal(42, CDynamic.iGet("CTraceTests.NotANumber", 42));
        }
    }
}
