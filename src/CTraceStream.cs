/*
 * Builds trace stream names by looking up a format template for each enum kind and filling it with
 * caller arguments. The template table is built once, on first lookup, and reused after that. Any
 * failure is logged and yields null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PanelAssignment
{
    public static class CTraceStream
    {
        public enum TraceStream
        {
            ExceptionInstance			
            ,ExceptionInstanceMiniDump
        }

        private static void vInit()
        {
            try
            {
                // Once the table exists, later calls return here without rebuilding it.
                if (aStreamNames != null) return;

                aStreamNames = new Dictionary<TraceStream, string>();
                aStreamNames.Add(TraceStream.ExceptionInstance, "ExceptionInstance.{0}");
                aStreamNames.Add(TraceStream.ExceptionInstanceMiniDump, "ExceptionInstance.{0}.MiniDump");                                
            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);
            }
        }

        private static Dictionary<TraceStream, string> aStreamNames = null;
                

                       
        public static string strStreamName(TraceStream s, object[] a)
        {
            try
            {
                vInit();
                if (aStreamNames.ContainsKey(s))
                {
                    // Example: ExceptionInstanceMiniDump with {7} gives
                    // "ExceptionInstance.7.MiniDump". Too few arguments make string.Format throw,
                    // which is logged and ends in null.
                    return string.Format(aStreamNames[s], a);
                }
            }
            catch (Exception ex)
            {
                CTrace.vLogException(ex);
            }

            return null;
        }
    }
}
