using System;
using System.Runtime.InteropServices;

namespace ValvoRa
{
    public partial class ScreenDefControl
    {
        /// <summary>
        /// The most definitions one load takes.
        /// </summary>
        const int maxDefinitions = 1024;

        unsafe _TOPDEF* pTopDef;

        /// <summary>
        /// Loads a file of screen definitions into the service; a name that is not a full path is
        /// taken from the service's SCREENS folder. With monitorChanges, a later change to the file
        /// is loaded again; with append, the definitions join those already loaded. A parse error
        /// throws an SCException naming the line.
        /// </summary>
        public unsafe void load(string fileName, [MarshalAs(UnmanagedType.U1)] bool monitorChanges, [MarshalAs(UnmanagedType.U1)] bool append)
        {
            if (pTopDef == null)
            {
                pTopDef = (_TOPDEF*)Module.malloc((uint)sizeof(_TOPDEF));
                pTopDef->mapCount = pTopDef->nScn = 0;
            }
            IntPtr name = Marshal.StringToHGlobalAnsi(fileName);
            // LoadGroup's append: bit 0 adds to the loaded definitions, bit 1 monitors the file
            int rc = Module.LoadGroup((sbyte*)name.ToPointer(), pTopDef, maxDefinitions, null, (append ? 1 : 0) | (monitorChanges ? 2 : 0));
            Marshal.FreeHGlobal(name);
            if (rc != 0)
            {
                lastParseError = rc < 0 ? "ScreenDefControl.load: can't read " + fileName
                                        : "ScreenDefControl.load: parse error in " + fileName + " at line " + rc;
                throw new SCException(lastParseError);
            }
            lastParseError = null;
        }
    }
}
