/*
 * Serializable holder for argument, local and global object arrays; the constructor keeps the
 * references passed in, so callers and this object share the same arrays.
 */
using System;

#region Using Directives...
    using System.Windows.Forms;
    using System.Net.NetworkInformation;
#endregion

namespace PanelAssignment
{
    [Serializable]
    public class CTraceCollection
    {
        public Object[] _aArguments = null;
        public Object[] _aLocals = null;
        public Object[] _aGlobals = null;

        public CTraceCollection(Object[] aArguments, Object[] aLocals, Object[] aGlobals)
        {
            _aArguments = aArguments;
            _aLocals = aLocals;
            _aGlobals = aGlobals;
        }

    }
}
