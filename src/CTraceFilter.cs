using System;

namespace PanelAssignment
{
    public static class CTraceFilter
    {
        // No capture filter is ever set up, so every entry is included
        public static bool bCaptureFilterIncludes(string strModule, string strFunction, CTrace.eType iType)
        {
            return true;
        }
    }
}
