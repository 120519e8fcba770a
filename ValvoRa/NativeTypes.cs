using System.Runtime.InteropServices;

// The engine's native types, as Module's entry points take them. Module stands in the global
// namespace, so they stand beside it. The layouts are the engine's: the offsets ValvoRa reads are
// fixed, and the engine stand-in (stubs/screenengine.c) lays out its structs the same way.

/// <summary>
/// The service's shared block (APPLETINITBLOCK): figures, settings and the pool entries.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 1500)]
internal struct _APPLETINITBLOCK
{
    [FieldOffset(0)] public int fTracing;
    [FieldOffset(4)] public int nPools;
    [FieldOffset(8)] public int nKeyType;
    [FieldOffset(12)] public int nSessions;
    [FieldOffset(16)] public int nActiveSessions;
    [FieldOffset(20)] public int dwNormalSessions;
    [FieldOffset(24)] public int dwPooledLicenses;
    [FieldOffset(28)] public int fViewerOnly;
    [FieldOffset(72)] public int hllapiCallTimeout;
}

/// <summary>
/// A pool entry of the shared block: 48 bytes from byte 732, the pool's name at byte 22.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 48)]
internal unsafe struct _POOL
{
    [FieldOffset(0)] public int nMaxSessions;
    [FieldOffset(4)] public int nAllocSessions;
    [FieldOffset(8)] public int nActiveSessions;
    [FieldOffset(22)] public fixed sbyte szName[26];
}

internal enum eKeyTypes { KEY_PORT = 0, KEY_IP_PORT = 1 }

/// <summary>
/// A host session: its port (the session key), cursor and host screen updates; the IP text at
/// byte 10068.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 10100)]
internal struct _SESSION
{
    [FieldOffset(0)] public int nSessionPort;
    [FieldOffset(4)] public int nCursor;
    [FieldOffset(8)] public int nUpdates;
    [FieldOffset(12)] public int fLocked;
    [FieldOffset(16)] public int nRows;
    [FieldOffset(20)] public int nCols;
}

/// <summary>
/// A screen cell: character, attribute flags, entry flags and colours, as ScreenAttr holds them.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct _SCNCHAR
{
    public byte ch, attrFlags, entryFlags, extColors;
}

/// <summary>
/// A caller's execution context on a session. The screen cells start at byte 10324 of the return
/// buffer, HostScreenField.value's scratch at 26928 and the character-set name at 31612.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _WHCONTEXT
{
    public int EFprocess, bTrace, fPaddingMode, chPadding;
    public sbyte* pNetReturnBuffer;
    public _SESSION* pSession;
}

/// <summary>
/// What LinkCaller links: a host and port, a pool, or the key of a reserved session.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _CALLCTL
{
    public fixed sbyte szHost[64];
    public fixed sbyte szPool[32];
    public fixed sbyte szKey[64];
    public int nPort, fNewSession;
}

/// <summary>
/// A linked caller: its session and context; nUnlink tells UnlinkCaller to stop (0), release (1)
/// or reserve (2) the session.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _CALLER
{
    public _SESSION* pSession;
    public _WHCONTEXT* hwh;
    public int fNewSession, appID, nUnlink;
    public fixed sbyte szPool[32];
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _OSVERSIONINFOA
{
    public uint dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
    public fixed sbyte szCSDVersion[128];
}

/// <summary>
/// A loaded screen definition; flags bit 2 marks the default screen.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _SCN
{
    public fixed sbyte name[32];
    public fixed sbyte description[64];
    public int screenID, mapCount;
    public _SMAP* pSMap;
    public int flags, appID;
    public _TOPDEF* pTopDef;
}

[StructLayout(LayoutKind.Sequential)]
internal struct _TOPDEF
{
    public int mapCount, nScn;
}

/// <summary>
/// A screen map: fieldCount at 16, multiRow 24, numRows 28, rowHeight 32, name 36.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 72)]
internal unsafe struct _SMAP
{
    [FieldOffset(0)] public _SMFIELD* pFields;
    [FieldOffset(16)] public int fieldCount;
    [FieldOffset(24)] public int multiRow;
    [FieldOffset(28)] public int numRows;
    [FieldOffset(32)] public int rowHeight;
    [FieldOffset(36)] public fixed sbyte name[32];
}

/// <summary>
/// A map field: index at 4, row 8, column 12 (both from 0), length 16, flags 20 (bit 0 read,
/// 1 write, 2 right adjust), name 28.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 60)]
internal unsafe struct _SMFIELD
{
    [FieldOffset(4)] public int index;
    [FieldOffset(8)] public int row;
    [FieldOffset(12)] public int column;
    [FieldOffset(16)] public int length;
    [FieldOffset(20)] public int flags;
    [FieldOffset(28)] public fixed sbyte name[32];
}

/// <summary>
/// Handed to FindScreen and the map lookups by the engine's own callers; ValvoRa passes null.
/// </summary>
internal struct _LINKCTL { }

internal struct _SDEF { }
