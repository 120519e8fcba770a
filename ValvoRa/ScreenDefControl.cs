using System;
using System.Runtime.InteropServices;

namespace ValvoRa
{
    /// <summary>
    /// Class to provide metadata for parsing of a screendefinition that comes as any one
    /// of the AS/400 image formats supported by Transformation Server.
    /// For example, this could be used for any (OFP, DFX, BDF, etc.) (except NDF) to file
    /// for use with .NET image functions.
    /// </summary>
    public partial class ScreenDefControl
    {
        /// <summary>
        /// This method loads a screen definition file located in the SCREENS folder relative to the
        /// Transformation Server 'install' directory. The load file method is a method that allows
        /// parse errors to be displayed with a message box error when default properties are set 
        /// appropriately.
        /// </summary>
        public void load(string fileName, [MarshalAs(UnmanagedType.U1)] bool monitorChanges) { load(fileName, monitorChanges, false); }
        /// <summary>
        /// The single-argument form loads with monitorChanges set to true.
        /// </summary>
        public void load(string fileName) { load(fileName, true); }

        /// <summary>
        /// This method searches the ScreenDef definitions in the configured database(s) for a ScreenDef
        /// of a given name and app managemet group. The name value either be a pure screen definition 
        /// name (for example, MENU1 - for ApplicationID of zero, that is a default app group), or are
        /// screen name and application id group together, separated by a ':' delimiter (For example,
        /// MENU1:3 where '3' is the Application Group ID).
        /// </summary>
        public unsafe ScreenDef getScreenDef(string name)
        {
            sbyte* ansiName;
            ScreenDef sd;
            _SCN* p;
            int appid;

            // The name is copied to unmanaged memory so that it can be split in place, without
            // touching the managed string.
            IntPtr temp = Marshal.StringToHGlobalAnsi(name);
            ansiName = (sbyte*)temp.ToPointer();

            sbyte* pc;

            // Only the first ':' splits the name. Anything after it, including further colons, is
            // treated as the application.
            pc = Module.strchr(ansiName, ':');
            if (pc != null)
            {
                *pc = 0;
                // The NUL written at the colon ends the screen name. The application starts just
                // after it, so "MENU1:3" gives screen "MENU1" and app "3".
                // The text after the colon is resolved by GetAppID, not parsed as a number here.
                appid = Module.GetAppID(pc + 1);
            }
            else
            {
                // Without a colon, the whole string is the screen name and the default application
                // group 0 is used.
                appid = 0;
            }
            p = Module.FindScreen(null, ansiName, appid);
            // The buffer is freed only after FindScreen, because ansiName points into it.
            Marshal.FreeHGlobal(temp);
            // A screen that is not found returns null and raises no exception.
            if (p != null)
            {
                sd = new ScreenDef();
                sd.SetContext(p);
                return (sd);
            }
            return (null);
        }

        string lastParseError = null;
    }
}
