using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace ValvoRa
{
    /// <summary>
    /// The service check, the pool figures by name, and connecting and disconnecting through the
    /// engine.
    /// </summary>
    public partial class HostConnection
    {
        bool fNewSession;

        /// <summary>
        /// Checks the platform and attaches to the service: true when both held. Module.pSIA stays
        /// null when the service can't be reached.
        /// </summary>
        static unsafe bool CheckVersion()
        {
            _OSVERSIONINFOA vi = new _OSVERSIONINFOA();
            vi.dwOSVersionInfoSize = (uint)sizeof(_OSVERSIONINFOA);
            // the platform must be an NT-class system (VER_PLATFORM_WIN32_NT)
            if (Module.GetVersionExA(&vi) == 0 || vi.dwPlatformId != 2)
                return false;
            if (Module.ConnectTermService() != 0)
                return false;
            Module.pSIA = Module.MapSharedBlock();
            if (Module.pSIA == null)
                return false;
            Module.fViewerOnly = Module.pSIA->fViewerOnly;
            return true;
        }

        /// <summary>
        /// This property returns a count of active sessions of the named pool.</summary>
        public unsafe int poolGetActiveCount(string poolName)
        {
            return findPool("poolGetActiveCount", poolName)->nActiveSessions;
        }

        /// <summary>
        /// This property returns a count of allocated sessions of the named pool, active, idle and
        /// reserved.</summary>
        public unsafe int poolGetAllocCount(string poolName)
        {
            return findPool("poolGetAllocCount", poolName)->nAllocSessions;
        }

        /// <summary>
        /// This property returns the maximum count of sessions of the named pool.</summary>
        public unsafe int poolGetMaxCount(string poolName)
        {
            return findPool("poolGetMaxCount", poolName)->nMaxSessions;
        }

        /// <summary>
        /// This property sets the maximum count of sessions of the named pool.</summary>
        public unsafe void poolSetMaxCount(string poolName, int newVal)
        {
            findPool("poolSetMaxCount", poolName)->nMaxSessions = newVal;
        }

        /// <summary>
        /// True while a host session is linked to this connection.
        /// </summary>
        public unsafe bool connected
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return pWHContext != null; }
        }

        /// <summary>
        /// True when the last connect made a new host session rather than taking an idle one.
        /// </summary>
        public bool newSession
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return fNewSession; }
        }

        /// <summary>
        /// Links a host session: the session reserved under sessionKey, else one of sessionPool,
        /// else a new one to hostName at sessionPort. A refused link is tried again connectRetries
        /// times, connectRetryDelay milliseconds apart.
        /// </summary>
        public unsafe void connect()
        {
            bool newSessionOption = false, padding = false;
            char padChar = ' ';
            int rc, tries = 0;

            if (fBlockConnect)
                throw new SCException("HostConnection.connect: the service runs viewer-only - connections are blocked");
            if (Module.pSIA == null)
                throw new SCException("HostConnection.connect: Service was not available at startup");

            if (MySessionOptions != null)
                foreach (string option in MySessionOptions.Split(';'))
                {
                    string o = option.Trim().ToLower();
                    if (o == "newsession:yes") newSessionOption = true;
                    else if (o == "+trace") fHLTracing = true;
                    else if (o == "-trace") fHLTracing = false;
                    else if (o == "+eab") EABActive = true;
                    else if (o == "-eab") EABActive = false;
                    else if (o.StartsWith("padding:") && o.Length > 8) { padding = true; padChar = option.Trim()[8]; }
                }

            _CALLCTL ctl = new _CALLCTL();
            CopyText(ctl.szHost, MyHostName, 64);
            CopyText(ctl.szPool, MyPool, 32);
            CopyText(ctl.szKey, MySessionKey, 64);
            ctl.nPort = MySessionPort;
            ctl.fNewSession = newSessionOption ? 1 : 0;

            if (pCaller == null)
                pCaller = (_CALLER*)Module.malloc((uint)sizeof(_CALLER));
            while ((rc = Module.LinkCaller(&ctl, pCaller)) != 0 && tries++ < MyConnectRetries)
                Thread.Sleep(MyConnectRetryDelay);
            if (rc != 0)
                HLLExcept("connect", (ushort)rc);

            pWHContext = pCaller->hwh;
            fNewSession = pCaller->fNewSession != 0;
            appID = pCaller->appID;
            MyPool = pCaller->szPool[0] != 0 ? new string(pCaller->szPool) : null;
            SetContextEAB();
            traceActive = fHLTracing;
            pWHContext->fPaddingMode = padding ? 1 : 0;
            pWHContext->chPadding = (sbyte)padChar;
            GenSessionKey(pCaller->pSession);
        }

        /// <summary>
        /// Ends the link to the host session: "stop" ends the session, "release" hands it back to
        /// its pool idle, "reserve" parks it under its sessionKey.
        /// </summary>
        public unsafe void disconnect(string how)
        {
            if (!connected)
                NotConnected("disconnect");
            string mode = how == null ? "" : how.ToLower();
            int unlink = mode == "stop" ? 0 : mode == "release" ? 1 : mode == "reserve" ? 2 : -1;
            if (unlink < 0)
                throw new SCException("HostConnection.disconnect: unknown disconnect mode " + how);
            pCaller->nUnlink = unlink;
            int rc = Module.UnlinkCaller(pCaller);
            pWHContext = null;
            if (rc != 0)
                HLLExcept("disconnect", (ushort)rc);
        }

        /// <summary>
        /// A HostScreen over this connection's live host screen.
        /// </summary>
        public unsafe HostScreen getScreen()
        {
            if (!connected)
                NotConnected("getScreen");
            HostScreen screen = new HostScreen();
            screen.SetContext(this, semScreenReady, semHostEvent, semDeltaMutex, fSessionMonitor);
            return screen;
        }

        /// <summary>
        /// Cleanup for __dtor: a connected session is handed back, and the engine link let go.
        /// </summary>
        unsafe void Finalize()
        {
            if (connected)
                disconnect("release");
            if (pCaller != null)
                Module.free(pCaller);
            pCaller = null;
        }

        // strncpy leaves a long text unterminated: the struct starts zeroed and one byte is kept
        static unsafe void CopyText(sbyte* to, string text, int size)
        {
            IntPtr ansi = Marshal.StringToHGlobalAnsi(text == null ? "" : text);
            Module.strncpy(to, (sbyte*)ansi.ToPointer(), (uint)(size - 1));
            Marshal.FreeHGlobal(ansi);
        }
    }
}
