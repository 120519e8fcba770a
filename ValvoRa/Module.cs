/*
 * Declares the native entry points that Module calls: Win32 kernel and COM functions, C runtime
 * string and memory routines, and the engine library's session, screen-map, field, tracing and
 * error-logging calls. Every member is static extern, most with raw pointer parameters, so callers
 * need an unsafe context and must keep each address fixed until the call returns. PreserveSig
 * returns each native result unchanged instead of turning failure codes into exceptions, so
 * callers test the return values themselves. Several C# overloads are routed to separate native
 * exports through EntryPoint, because a C export cannot be overloaded.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal unsafe partial class Module
{
    /// <summary>
    /// The structure is passed as a raw address, so its managed layout must match the native one
    /// field for field, or the callee writes past or short of it.
    /// </summary>
    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int GetVersionExA(_OSVERSIONINFOA* lpVersionInformation);

    /// <summary>
    /// Returns 0 when the object becomes signaled, 0x102 when dwMilliseconds passes first, and
    /// 0xFFFFFFFF on failure; passing 0xFFFFFFFF as dwMilliseconds waits without a time limit.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern uint WaitForSingleObject(void* hHandle, uint dwMilliseconds);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void CoUninitialize();

    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int ConnectTermService();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void SeedSessionKey();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void InitCustVTKeys();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void InitScreenDefs();

    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void InitTrace();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void GetRegistrySettings();

    /// <summary>
    /// Each successful call on a thread, including a result of 1 when COM is already initialized
    /// there, needs a matching CoUninitialize on that same thread.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int CoInitialize(void* pvReserved);

    /// <summary>
    /// Takes the same ushort width that the HL* functions below return, so their result codes can
    /// be passed in without conversion.
    /// </summary>
    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern sbyte* GetHLRCText(ushort ErrorNum);

    /// <summary>
    /// Returns a negative, zero or positive value, and only zero means equal, so compare the result
    /// with 0 rather than with 1 or -1.
    /// </summary>
    [DllImport(CRT), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int strcmp(sbyte* @string1, sbyte* @string2);

    /// <summary>
    /// ErrorLog, ErrorLogI, ErrorLogT and ErrorLogSysError all take the message text and the
    /// reporting function's name first, and differ only in the extra value they log: none, an int,
    /// a string or a system error number.
    /// </summary>
    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int ErrorLog(sbyte* pszText, sbyte* pszFunction);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern sbyte* printWorker(_WHCONTEXT* hwh, int append, int hllib);

    /// <summary>
    /// The count excludes the terminator, so a copy needs strlen + 1 bytes. It is unsigned, so
    /// strlen("abc") - 5 wraps to 4294967294 instead of -2.
    /// </summary>
    [DllImport(CRT), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern uint strlen(sbyte* str);

    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int GetAppID(sbyte* AppID);

    /// <summary>
    /// Returns null on failure; call GetLastError straight away for the cause, before any other
    /// call can overwrite it. A non-null handle stays open until it is passed to CloseHandle.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void* OpenMutexA(uint dwDesiredAccess, int bInheritHandle, sbyte* lpName);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern uint GetLastError();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void ErrorLogSysError(sbyte* pszText, sbyte* pszFunction, int nsyserr);

    /// <summary>
    /// dwDesiredAccess must include the rights the caller later uses, such as modify-state for
    /// SetEvent, ResetEvent and PulseEvent and synchronize for WaitForSingleObject. A null result
    /// means the event could not be opened.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void* OpenEventA(uint dwDesiredAccess, int bInheritHandle, sbyte* lpName);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void* GetPrintBuffer(int append, void** pBuffPtr);

    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int LinkCaller(_CALLCTL* pcallctl, _CALLER* pcaller);

    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int UnlinkCaller(_CALLER* pcaller);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern _WHCONTEXT* InitThreadHLContext(int reservedForFutureUse);

    /// <summary>
    /// The id is unsigned here, while TraceHLCall takes its thread argument as int, so a call site
    /// passing the id on needs a cast.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern uint GetCurrentThreadId();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void SetCounter(_SESSION* pses, int c, int* pdata, int bOff);

    /// <summary>
    /// SetEvent and ResetEvent below return nonzero on success and zero on failure, as Win32 BOOL
    /// values.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int SetEvent(void* hEvent);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int ResetEvent(void* hEvent);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int CloseHandle(void* hg);

    /// <summary>
    /// A value of 0 gives up the rest of the current time slice without a fixed delay.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint dwMilliseconds);

    /// <summary>
    /// The result is both returned and, when timer is not null, stored through timer, so passing
    /// null is enough when only the return value is wanted.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int time(int* timer);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void ErrorLogI(sbyte* pszText, sbyte* pszFunction, int nval);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void TraceHLCall(int thread, sbyte* fname, ushort rc, _WHCONTEXT* hwh, sbyte* sz1, ushort* pw2, ushort rcIn);

    /// <summary>
    /// The context goes in by address and a status comes back through pwstatus, separate from the
    /// ushort return code. THLSendKey below has the same shape but is declared without a DllImport
    /// attribute.
    /// </summary>
    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern ushort HLSendKey(_WHCONTEXT** hwh, sbyte* sz, ushort* pwstatus, ushort wInternalOnly);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern ushort THLSendKey(_WHCONTEXT** pm, sbyte* sz, ushort* pw, ushort x);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int GetSessionFromKey(sbyte* sz, int index);

    /// <summary>
    /// The millisecond count wraps to 0 after 2^32 ms. Unsigned subtraction still gives the right
    /// elapsed time across the wrap: start 0xFFFFFF00 and now 0x100 give 0x200, which is 512 ms.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern uint GetTickCount();

    /// <summary>
    /// If the source is at least count characters long, no terminator is written: copying "ABCDE"
    /// with count 3 leaves "ABC" unterminated. A shorter source is padded with zeros up to count.
    /// </summary>
    [DllImport(CRT), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern sbyte* strncpy(sbyte* strDest, sbyte* strSource, uint count);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void GetNewID(sbyte* pid);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void FreeSharedMem(void* hh, void* pv);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int HostISession(sbyte* host);

    /// <summary>
    /// The search includes the terminator, so searching for 0 returns a pointer to the end of the
    /// string. A missing character gives null.
    /// </summary>
    [DllImport(CRT), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern sbyte* strchr(sbyte* @string, int c);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void ErrorLogT(sbyte* pszText, sbyte* pszFunction, sbyte* sz);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern sbyte* GetErrorText(uint dwerr, sbyte* psz, uint dwsize);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int PulseEvent(void* hEvent);

    /// <summary>
    /// A cchWideChar of -1 converts through the terminator and counts it in the result. A
    /// cchMultiByte of 0 writes nothing and returns the byte size required. A return of 0 means
    /// failure.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int WideCharToMultiByte(
        uint CodePage /* code page */,
        uint dwFlags /* performance and mapping flags */,
        ushort* lpWideCharStr /* wide-character string */,
        int cchWideChar /* number of chars in string. */,
        sbyte* lpMultiByteStr /* buffer for new string */,
        int cchMultiByte /* size of buffer */,
        sbyte* lpDefaultChar /* default for unmappable chars */,
        int* lpUsedDefaultChar /* set when default char used */);

    /// <summary>
    /// Size is in bytes, so 10 UTF-16 units need 20. A null result means the allocation failed.
    /// Memory from this malloc must be released with the free declared below, from the same
    /// runtime.
    /// </summary>
    [DllImport(CRT), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void* malloc(uint size);

    [DllImport(CRT), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void free(void* pv);

    /// <summary>
    /// cchWideChar counts ushort units, not bytes, so a 20-byte buffer is passed as 10.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int MultiByteToWideChar(
        uint CodePage /* code page */,
        uint dwFlags /* character-type options */,
        sbyte* lpMultiByteStr /* string to map */,
        int cchMultiByte /* number of bytes in string */,
        ushort* lpWideCharStr /* wide-character buffer */,
        int cchWideChar /* size of buffer */);

    /// <summary>
    /// getCurrentScn takes the context pointer itself, unlike the HL* functions, which take its
    /// address.
    /// </summary>
    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern _SCN* getCurrentScn(_WHCONTEXT* hwh);

    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern _SCN* FindScreen(_LINKCTL* plink, sbyte* name, int mainconnect);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int get_fieldsWrk(_SESSION* pses);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int PullMacro(_SESSION* pses, sbyte* macroname);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern ushort StripPad(sbyte** sz, int n, sbyte padchar);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern ushort HLCopyPSToStr(_WHCONTEXT** m, sbyte* sz, ushort* l, ushort x);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern ushort HLCopyFieldToString(_WHCONTEXT** m, sbyte* sz, ushort* l, ushort x);

    /// <summary>
    /// The argument must be in the unsigned char range or EOF. A byte above 127 held in an sbyte
    /// widens to a negative int, for example 0xE9 becomes -23, so cast through byte first.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int toupper(int c);

    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int SetTextPadded(_SESSION* pses, sbyte* sz, sbyte pad, int r, int c, int l);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern ushort HLCopyStringToField(_WHCONTEXT** m, sbyte* sz, ushort* l, ushort x);

    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int SetFieldMapped(_WHCONTEXT* hwh, _SMFIELD* f, sbyte* sz, int press);

    /// <summary>
    /// The C# name is overloaded but binds to the export MapFindErrorCode. Overload resolution
    /// picks this one for an int literal such as 0, because an int literal does not convert to a
    /// pointer; passing null selects the sbyte* field-name overload at 208.
    /// </summary>
    [DllImport(Engine, EntryPoint = "MapFindErrorCode"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void MapFindError(_WHCONTEXT* hwh, sbyte* pszMap, int rc, sbyte* pszIn);

    /// <summary>
    /// An int type argument binds to the export FindFieldIndex, and a name argument binds to
    /// FindField at 211.
    /// </summary>
    [DllImport(Engine, EntryPoint = "FindFieldIndex"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern _SMFIELD* FindField(_SMAP* pmap, int type);

    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void MapFindError(_WHCONTEXT* hwh, sbyte* pszMap, sbyte* pszField, sbyte* pszIn);

    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern _SMFIELD* FindField(_SMAP* pmap, sbyte* name);

    /// <summary>
    /// The output buffer is byte* here, while SetFieldMapped takes sbyte*, so sharing one buffer
    /// between the two needs a pointer cast.
    /// </summary>
    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int GetFieldMapped(_WHCONTEXT* hwh, _SMFIELD* f, byte* psz, int l, int press);

    /// <summary>
    /// GenMapToXML and GenMapToJSON have identical parameter lists, so a call site can switch
    /// formats by changing only the function name. The output buffer pszOut is sized by nszOut.
    /// </summary>
    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int GenMapToXML(_WHCONTEXT* hwh, _SMAP* pm, int frcOldPos, byte* sz, sbyte* pszOut, int nszOut);

    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int GenMapToJSON(_WHCONTEXT* hwh, _SMAP* pm, int frcOldPos, byte* sz, sbyte* pszOut, int nszOut);

    /// <summary>
    /// The buffer pointer is passed by address, so the callee can replace or advance the caller's
    /// pointer. Pass &amp;p for a local pointer p and read p again after the call. SquirtArea below
    /// takes its buffer the same way.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int ScreenToXMLText(_SESSION* pses, byte** sz, int r, int c);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int SquirtArea(_SESSION* pses, byte** psz, int frow, int fcol, int r, int c);

    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern ushort HLStartHostNotification(_WHCONTEXT** m, sbyte* szCall, ushort* wpstatus, ushort wInternalOnly);

    /// <summary>
    /// Parsing stops at the first non-digit, so "12AB" gives 12. Text with no leading digits gives
    /// 0, the same result as "0", so 0 alone does not show whether parsing succeeded.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int atoi(sbyte* str);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern _SMAP* GetPSMapFromName(sbyte* name, _SDEF* pSDef);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern sbyte* ResolveMapName(_WHCONTEXT* hwh, sbyte* szName, _SCN** pScn);

    /// <summary>
    /// Exactly count bytes are compared, and terminators get no special treatment, unlike strcmp.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int memcmp(void* buf1, void* buf2, uint count);

    /// <summary>
    /// The result is null when there is no match, or a pointer into string itself. It shares
    /// string's storage and becomes invalid if string is freed.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern sbyte* strstr(sbyte* @string, sbyte* strCharSet);

    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void FormatFindMapError(sbyte* pszMap, _SCN* pScn, sbyte* pszField, sbyte* pszIn);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern _SMAP* findScreenMap(_SDEF* pSDef, sbyte* szName);

    /// <summary>
    /// Like MapFindError, the int rc overload binds to the export FormatFindMapErrorCode, and the
    /// sbyte* field overload at 247 binds to FormatFindMapError.
    /// </summary>
    [DllImport(Engine, EntryPoint = "FormatFindMapErrorCode"), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern void FormatFindMapError(sbyte* pszMap, _SCN* pScn, int rc, sbyte* pszIn);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern _SMAP* findScreenMap(_SDEF* pSDef, int type);

    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern _SCN* getCurrentMapScn(_WHCONTEXT* hwh);

    /// <summary>
    /// append is a C-style int flag, like the append parameters of printWorker and GetPrintBuffer:
    /// 0 means false and any other value means true.
    /// </summary>
    [DllImport(Engine), MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public static extern int LoadGroup(sbyte* pszFile, _TOPDEF* pdef, int maxdef, sbyte* pszGroup, int append);
}
