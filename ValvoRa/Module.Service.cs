using System.Runtime.InteropServices;

/// <summary>
/// The service state that Module's callers share, set when HostConnection first checks the
/// service (CheckVersion).
/// </summary>
internal unsafe partial class Module
{
    /// <summary>Libraries of the entry points: the engine (stubs/ stands in for it) and the C runtime.</summary>
    internal const string Engine = "screenengine", CRT = "libc";

    /// <summary>The service's shared block; null when the service was not available at startup.</summary>
    public static _APPLETINITBLOCK* pSIA;

    public static int fTracing;

    /// <summary>Nonzero when the service runs viewer-only: no connection may be made.</summary>
    public static int fViewerOnly;

    /// <summary>Shown for a field attribute cell in a field's value ('!' by default).</summary>
    public static sbyte unknownChar = 0x21;

    /// <summary>Attaches to the service's shared block (null when the service is not attached).</summary>
    [DllImport(Engine)]
    public static extern _APPLETINITBLOCK* MapSharedBlock();
}
