/*
 * Holds one snapshot in mutable public fields with no logic; unset fields stay null, false or
 * zero.
 */
using System;

namespace RemoteInputBridge
{
    public sealed class FocusFieldInfo
    {
        public string SessionId;
        public bool IsEditable;
        public string AppName;
        public string FieldName;
        public string Text;
        public int ProcessId;
        public IntPtr WindowHandle;
    }
}
