using System;
using System.Threading;
using System.Runtime.InteropServices;


namespace ValvoRa
{
    /// <summary>
    /// The HostConnection class is a programmatic interface to Transformation Server's screen integration
    /// engine for use within a .Net application. It is functionally equivalent to the original C++ SDK interface.
    /// It allows for integrating legacy host applications by encapsulating such applications with screenshape
    /// definitions based on logical screen recognition and field definitions for data access
    ///
    /// </summary>
    public partial class HostConnection
    {
        /// <summary>
        /// Evaluated once, when the class is first used, before any instance is constructed.
        /// </summary>
        public static bool versionOK = CheckVersion();
        /// <summary>
        /// metadata returned after a successful connection - this is set following the establishing of a GW connection
        /// </summary>
        public int appID = 0; 

        /// <summary>
        /// Holds a trace setting captured elsewhere in the class, so that it can be put back
        /// afterwards.
        /// </summary>
        bool originalTraceSetting;

        /// <summary>
        /// Native caller block owned by the engine. It is held as a raw pointer, so the garbage
        /// collector neither moves nor frees it.
        /// </summary>
        unsafe internal _CALLER* pCaller;

        /********************************************************************

        	public method: logText

        ********************************************************************/
        public unsafe void logText(string category, string text)
        {
            // The native log call takes ANSI C strings, so both arguments are copied to unmanaged
            // memory. Each copy must be freed after the call, or every log line leaks two buffers.
            IntPtr categoryString = Marshal.StringToHGlobalAnsi(category);
            sbyte* categoryAnsi = (sbyte*)categoryString.ToPointer();
            IntPtr textString = Marshal.StringToHGlobalAnsi(text);
            sbyte* textAnsi = (sbyte*)textString.ToPointer();
            // Both buffers stay valid until this call returns, because they are freed only on the
            // lines below.
            Module.ErrorLog(categoryAnsi, textAnsi);
            // The buffers are released in reverse order of allocation. If ErrorLog throws, neither
            // is freed, because there is no try/finally.
            Marshal.FreeHGlobal(textString);
            Marshal.FreeHGlobal(categoryString);
        }

        /* session options */
        bool fSessionMonitor;
        /// <summary>
        /// These session flags default to false. The only public accessor shown is sessionMonitor.
        /// </summary>
        bool fPrintMonitor;
        bool fSessionSendOnly;
        bool fSessionEntry;

        /* session execution context */
        internal unsafe _WHCONTEXT* pWHContext;


        /// <summary>
        /// The number of attempts to connect made (including the first) if a connection was refused. This is 
        /// useful when a host has limited access and conneciotns may not have connected by the first time.
        /// the default setting is 0 which allows for use of more than one session as is the initial setting 
        /// set in configuration files.
        /// </summary>
        public int connectRetries
        {
            // This is a plain field pass-through with no range check, so negative values reach the
            // connect logic unchanged.
            get { return MyConnectRetries; }
            set { MyConnectRetries = value; }
        }
        int MyConnectRetries;

        /// <summary>
        /// The seconds to wait before trying an attempted connection again. 
        /// </summary>
        public int connectRetryDelay
        {
            // No unit conversion or range check is applied here. The constructor's default is 200.
            get { return MyConnectRetryDelay; }
            set { MyConnectRetryDelay = value; }
        }
        int MyConnectRetryDelay = 200;

        /// <summary>
        /// The sessionKey is an optional value typically provided when reconnecting to a PRIVATE session with more than one possible session. 
        /// Typically, it is not required as only one session is active for the designated host session parameters.
        /// If the host session where a session KEY is used contains only one session, the supplied sessionKey is effectively ignored
        /// for the connection, but when  multiple instances are supported, only the matched session key session can be attached.
        /// In the case of TCP based batch sessions, the value supplied is the LU or DEVICE NAME value in the configured LU group.
        /// The value of sessionKey can also be set to <null> to disassociate connections with this HostConnection object.
        /// </summary>
        public string sessionKey
        {
            // Null is accepted and stored as is. The key can also be overwritten by GenSessionKey
            // when a session is attached.
            get { return MySessionKey; }
            set { MySessionKey = value; }
        }
        string MySessionKey;

        /// <summary>
        /// The TCP/IP port number where a host session can be established. The default setting is 23
        /// and is typically used for a terminal-type session. For batch type sessions (3270 or 5250 based),
        /// a different port, such as 2023 or 2050, it typically used.
        /// </summary>
        public int sessionPort
        {
            // Any int is stored, including 0 or values outside the TCP port range 1 to 65535.
            get { return MySessionPort; }
            set { MySessionPort = value; }
        }
        int MySessionPort = 23;

        /// <summary>
        /// The Hostname or IP Address string of where the host connection is to be established. This value is typically
        /// is set to an IP address for specifying TCP connections, or an IP name in a network where IP names are definied.
        /// The HW Emulator IDF environment convention of a unique host session number (1, 2 or 3) can also be used if 
        /// emulator configurations include this convention for specific sessions.
        /// This setting is effective for connections to ports on Mainframes as well as for connections via a remote 
        /// diretory server as would be set up for an Advanced Server Cluseted environment. In this environemtn , an
        /// idenitcal host connection setting is honored by a geographically different server system.
        /// </summary>
        public string hostName
        {
            get { return MyHostName; }
            set { MyHostName = value; }
        }
        string MyHostName = null;

        /// <summary>
        /// The Hostname string or IP Address string of the host session provider. This value is typically the same value as
        /// for the hostName property. For TO environments with multiple host sessions configurations, the sessionHost
        /// value must specify the hostName of the maipulation application (APPLET) that manages host connections and 
        /// allows for transfer of data between host sessions.
        /// </summary>
        public string sessionHost
        {
            get { return MySessionHost; }
            set { MySessionHost = value; }
        }
        string MySessionHost = null;

        /// <summary>
        /// The name of a terminal type the must match a definition in the configuration database. All TI environments
        /// have terminal types.
        /// </summary>
        public string sessionType
        {
            get { return MySessionType; }
            set { MySessionType = value; }
        }
        string MySessionType = null;

        /// <summary>
        /// This property specifies options to be used together on a host connection. Options can be specified as a 
        /// string value of several options rolled up in a single property. The option can be specified with + or - 
        /// prefix. The + prefix means that the specific attribute is to be in effect, while a - prefix inactivates 
        /// a feature for a host connection. SessionOptions can also include additional options for translator 
        /// behaviors such as options to manage receiving data in a partial data record or padding values or linefeeds
        /// in the datastream received.
        ///
        /// The following options values are useable in the sessionOptions property:
        ///
        /// <LIST TYPE="BULLET">
        /// <LI><B>+ODI</B> - optimized data retrieval. This optimization is only effective when viewer is not used and
        /// screen manager scanning and change notification is not required.</LI>
        /// <LI><B>+trace] | [-trace</B> - enabling the tracing of processing when +trace is specified on a connection.</LI>
        /// <LI><B>+txlt</B> - enabling truncating output strings to populated field contents.</LI>
        /// <LI><B>+eab</B> - enabling of extended attributes in output data to include field attributes.This
        /// functions must be prefaced with a plus sign to enable full screen processing and allow for display of
        /// terminal status changes for incoming data.</LI>
        /// </LIST>
        /// 
        /// The scope of the sessionOptions property is limited to changing the processing of data activity for
        ///  a session. The scope of other features is more global and apply across all instanced sessions 
        ///  available on a confoigured host.</summary>
        public string sessionOptions
        {
            get { return MySessionOptions; }
            set { MySessionOptions = value; }
        }
        string MySessionOptions = null;

        /// <summary>
        /// This property specifies the pool name to be active at the time a host connection is established.
        /// A pool is a group of sessions of the same type were a connection can be made without the need
        /// to specify any connection parameters in the HostConnection object.
        /// </summary>
        public string sessionPool
        {
            get
            {
                // Set by the caller before a pooled connect; connect sets it to the pool of the
                // session it linked.
                return (MyPool);
            }
            set { MyPool = value; }
        }
        string MyPool;

        /**************************************
        
        	HLL Library Calls for screen Management

        **************************************/
        /// <summary>
        /// This property specifies the currently active navigation id.It provides the facility to
        /// retain multiple batch host connections at the same time from the same program.
        /// The default value for navID is 1
        /// </summary>
        public int navid { get { return navID; } }

        /// <summary>
        /// This property returns a count of active pool sessions. This value is the current
        /// session count. </summary>
        public int poolGetActiveCount()
        {
            // With no pool assigned, MyPool is null. In that case any pool lookup that goes
            // through findPool throws an SCException naming the missing pool.
            return poolGetActiveCount(MyPool);
        }

        /// <summary>
        /// This property returns a count of allocated sessions. This value is the total number
        /// of sessions available to the specified pool, including active sessions.</summary>
        public int poolGetAllocCount()
        {
            // Delegates to the overload that takes a pool name, and so has the same null-pool
            // behaviour as poolGetActiveCount.
            return poolGetAllocCount(MyPool);
        }

        /// <summary>
        /// This property returns a count of the maximum sessions available for maxCount
        /// in the pool. This APPLET does not check specified session settings to adjusting
        /// higher maximum session values to what may or may not be configurationally possible.</summary>
        public int poolGetMaxCount()
        {
            // Delegates using the object's current pool, so it throws if no pool name has been
            // set.
            return poolGetMaxCount(MyPool);
        }

        /// <summary>
        /// This property sets a maximum value for sessions allowed for the pool to the
        /// specified value of the int parameter. </summary>
        public void poolSetMaxCount(int newVal)
        {
            // The new maximum is passed through unchecked. Any limit is left to the named
            // overload.
            poolSetMaxCount(MyPool, newVal);
        }

        /*******************************************************
        
                        globals and other .. CONSTRUCTOR and related methods

        *******************************************************/

        unsafe void NotConnected(string when)
        { throw new SCException("HostConnection." + when + ": NOT connected (connection required)"); }

        /*
        	Constructor - initialize main session variables
        */

        public unsafe HostConnection()
        {
            // set defaults

            MySessionPort = 23;
            // These defaults repeat the field initialisers, so both places must be kept in step if
            // a default changes.
            MyHostName = null;
            MySessionHost = null;
            MySessionKey = null;
            MySessionType = null;
            MySessionOptions = null;
            MyPool = null;
            MyConnectRetries = 0;
            MyConnectRetryDelay = 200;

            // A null context marks the object as not yet attached. SetContextEAB and the
            // traceActive setter check for it before writing through the pointer.
            pWHContext = null;

            // The module-wide trace flag is refreshed from the shared block on every construction.
            // All instances therefore see the value set by the most recent one.
            if (Module.pSIA != null)
                Module.fTracing = Module.pSIA->fTracing;
            else
                Module.fTracing = 1;  // say it is on

            // The per-object trace flag starts from the module value. It is on by default when the
            // shared block is absent.
            fHLTracing = (Module.fTracing == 1);
            EABActive = false;
            navID = 1;
            appID = 0;

            // In viewer-only mode, connections are blocked from the start for every instance.
            if (Module.fViewerOnly != 0)  // can't get attachment, initialized with attach option
                fBlockConnect = true;
            else
                fBlockConnect = false;
            // The default substitute for unknown characters is 0x21, the ASCII code of '!'.
            _unknownChar = 0x21;

            // Each instance owns its own two events, so waits on one connection do not wake
            // another.
            semScreenReady = new RawEvent();
            semHostEvent = new RawEvent();
            semDeltaMutex = new System.Threading.Mutex();
            recordingSet = false;
        }

        // liberate all the peripheral objects created with constructor

        public void __dtor()
        {
            // Finalization is suppressed before Finalize runs directly, so the cleanup happens
            // once, here, and not again on the finalizer thread.
            System.GC.SuppressFinalize(this);
            this.Finalize();
        }

        RawEvent semScreenReady, semHostEvent;
        System.Threading.Mutex semDeltaMutex;


        /******************************************************************

           Pool LOCAL convenience METHODS

        ******************************************************************/

        /* find specific pool structure in APPLETINITBLOCK using the name of the pool  */

        internal unsafe _POOL* findPool(string from, string poolName)
        {
            // index receives the pool count from the shared block. i walks the fixed-size pool
            // entries.
            int i, index = 0;
            _POOL* pPool = null;     // Main Array pointer


            // Rejected before any unmanaged allocation, so this early exit leaks nothing.
            if (poolName == null)
            {
                var myerr = "HostConnection:" + from + ": pool name is undefined - cannot get or set any pool properties without active pool name or pool name provided as parameter";
                throw new SCException(myerr);
            }

            if (Module.pSIA == null)
                throw new SCException("HostConnection." + from + ": Service was not available at startup");

            // ok now do the work

            IntPtr poolString = Marshal.StringToHGlobalAnsi(poolName);
            // The ANSI copy of the name is used for byte-wise strcmp against the native names.
            sbyte* poolAnsi = (sbyte*)poolString.ToPointer();

            // find pool in APPLETINIT block
            index = Module.pSIA->nPools;
            // The first pool name sits at a fixed byte offset into the shared block, and later
            // names follow at the same 48-byte stride as the entries.
            sbyte* _poolname = (sbyte*)((byte*)Module.pSIA + 754);
            for (i = 0; i < index; i++)
            {
                if (Module.strcmp(_poolname, poolAnsi) == 0)
                {
                    // The entry address comes from the matching index at the 48-byte stride. For
                    // example, i = 2 gives base + 732 + 96 = base + 828.
                    pPool = (_POOL*)((byte*)Module.pSIA + 732 + (i * 48));
                    break;
                }
                // Advances to the name in the next 48-byte entry so that it stays aligned with i.
                _poolname += 48;  // no of struct size
            }

            // The name buffer is freed on both the found and not-found paths, before the throw.
            Marshal.FreeHGlobal(poolString);
            // An unknown name, or a pool count of zero, leaves pPool null, so the caller never
            // receives a null pointer.
            if (pPool == null)
            {
                var myerr = "HostConnection:" + from + ": pool name \"" + poolName + "\" not defined - property unavailable for access";
                throw new SCException(myerr);
            }

            return (pPool);
        }

        /*****************************************************
        
        	All HLL calls are wrapped with appropriate local wrappers

        *****************************************************/

        unsafe string HLLError(string when, ushort rc)
        {
            IntPtr rctext;
            // GetHLRCText returns a native ANSI string for the return code. It is only read here
            // and never freed.
            rctext = new IntPtr(Module.GetHLRCText(rc));
            return ("Screen Integration Error during HostConnection." + when + " (" + Marshal.PtrToStringAnsi(rctext) + ")");
        }

        void HLLExcept(string when, ushort rc)
        {
            // Always throws, so callers can treat a call to it as the end of their path.
            throw new SCException(HLLError(when, rc));
        }

        internal unsafe void GenSessionKey(_SESSION* ps)
        {
            int iport;
            IntPtr IP;

            iport = ps->nSessionPort;
            // Port-only keys go through the public setter. The IP-and-port form writes the field
            // directly, and both end up in the same field.
            if (Module.pSIA->nKeyType == (int)eKeyTypes.KEY_PORT)
            { sessionKey = iport.ToString(); }
            else if (Module.pSIA->nKeyType == (int)eKeyTypes.KEY_IP_PORT)
            {
                // The IP text is read as an ANSI string at a fixed offset inside the session
                // structure.
                IP = new IntPtr((byte*)ps + 10068);
                MySessionKey = iport.ToString() + "_" + Marshal.PtrToStringAnsi(IP);
            }
        }

        /*
    	switch the information in the HLLCONTEXT sruct for extended attributes processing from ON to OFF

    	this is done for efficient processing of Viewing information by only switching on when viewer used with FULL processing of 
    	extended attributes with every datastream message received.
        */
        internal unsafe void SetContextEAB()
        {
            // This does nothing until a context is attached. The flag is copied from EABActive
            // only at the moment of the call.
            if (pWHContext != null)
            {
                if (EABActive == false)
                {
                    pWHContext->EFprocess = 0;      // no FULL screen processing for efficiency
                }
                else
                {
                    pWHContext->EFprocess = 1;
                }
            }
        }

        /// <summary>
        /// Defaults to 1, and the constructor sets it to 1 again.
        /// </summary>
        internal int navID = 1;               // nav id for this host object define session and cursor pos for search ...
        sbyte _unknownChar;
        internal bool recordingSet = false;

        /// <summary>
        /// The unknownChar property hold a single-character substitute for unknown characters - in the range 00 - FF.
        /// </summary>
        public unsafe string unknownChar { set { IntPtr aChar = Marshal.StringToHGlobalAnsi(value); sbyte* charAnsi = (sbyte*)aChar.ToPointer(); Module.unknownChar = _unknownChar = *charAnsi; Marshal.FreeHGlobal(aChar); } }

        /// <summary>
        /// The traceActive property to set or get the detail tracing for a session. This
        /// value displays in  the host.log file with each processing cycle. 
        /// Tracing is turned off for sessions in a pool that has 
        /// been detached, but the server process is be left running with tracing still on.
        /// such as when a viewer for troubleshooting is attached to a terminal type session.
        /// </summary>
        public unsafe bool traceActive
        {
            // U1 marshalling makes the bool cross the interop boundary as a single byte.
            [return: MarshalAs(UnmanagedType.U1)]
            get { return fHLTracing; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { fHLTracing = value; if (fHLTracing) Module.InitTrace(); if (pWHContext != null) pWHContext->bTrace = fHLTracing ? 1 : 0; }
        }
        internal bool fHLTracing;

        /// <summary>
        ///  if True, allow for setting and reporting editable fields in logActiveFields.
        /// </summary>
        public unsafe bool fieldAttributes
        {
            // Setting this property only stores the flag. The native context takes it up the next
            // time SetContextEAB runs.
            [return: MarshalAs(UnmanagedType.U1)]
            get { return EABActive; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { EABActive = value; }
        }

        /// <summary>
        /// When this property is set to true, the host session starts being monitored for changes. The default is false, since monitoring
        /// has a performance impact.
        /// </summary>
        public unsafe bool sessionMonitor
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return fSessionMonitor; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { fSessionMonitor = value; }
        }

        /// <summary>
        /// Read by SetContextEAB to choose full or reduced extended-attribute processing.
        /// </summary>
        internal bool EABActive;

        /// <summary>
        /// The number of available host sessions in a given Pool. This property can use used for information.
        /// For example, setting a poolSize for a pool to 10 and actively using 3 sessions, would result in
        /// a availableSessions value of 7.
        /// </summary>
        public unsafe int availableSessions { get { if (Module.pSIA == null) { throw new SCException("HostConnection.get_availableSessions: Service was not available at startup"); } return Module.pSIA->nSessions - Module.pSIA->nActiveSessions; } }

        /// <summary>
        /// The number of sessions that are licensed to the server license. This property can use used for information.
        /// </summary>
        public unsafe int sessionLicences { get { if (Module.pSIA == null) { throw new SCException("HostConnection.get_sessionLicences: Service was not available at startup"); } return Module.pSIA->nSessions; } }

        /// <summary>
        /// The maximum number of concurrent midrange (AS/400), CICS (Mainframe) and UNIX (Advantage Series) sessions. This value is
        /// a value refrecting available sessions in the current license.
        /// </summary>
        public unsafe int sessionNormalLicenses { get { if (Module.pSIA == null) { throw new SCException("HostConnection.get_sessionNormalLicenses: Service was not available at startup"); } return Module.pSIA->dwNormalSessions; } }

        /// <summary>
        /// The maximum number of concurrent Z/OS and IDS examples sessions. This value is
        /// a value refrecting available sessions in the current license.
        /// </summary>
        public unsafe int sessionPooledLicenses { get { if (Module.pSIA == null) { throw new SCException("HostConnection.get_sessionPooledLicenses: Service was not available at startup"); } return Module.pSIA->dwPooledLicenses; } }

        /// <summary>
        /// The maximum number of seconds that a HLLAPI host call is allowed to run. This value
        /// is relavant of hllapiaccess is set to timeout. A value of 0 
        /// returned from the host (hllapiaccess = reject/normal) indicates success, any value more than this in the returned
        /// variables indicate an exception has noccured and will indicate the presence of multiple active host operations for a single APPLET instance.
        /// </summary>
        public unsafe int hllapiCallTimeout { get { if (Module.pSIA == null) { throw new SCException("HostConnection.get_hllapiCallTimeout: Service was not available at startup"); } return Module.pSIA->hllapiCallTimeout; } set { if (Module.pSIA == null) { throw new SCException("HostConnection.set_hllapiCallTimeout: Service was not available at startup"); } Module.pSIA->hllapiCallTimeout = value; } }

        /// <summary>
        /// Set in the constructor from viewer-only mode.
        /// </summary>
        bool fBlockConnect;

    }
}
