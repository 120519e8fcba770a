/*
 * Connects one pooled session of DEMOPOOL through a session manager subclass and prints the text
 * of the screen's first enumerated field. It then reserves that session, reattaches to it with the
 * returned key, and releases it. A second HostConnection is never connected; it serves only to
 * read the pool's counts through findPool, so the program can poll until the background work shows
 * in those figures. A PoolReducer subclass then shrinks the pool with the basic algorithm, and the
 * sessions left are printed.
 */
using System;
using System.Threading;
using Privitec.SessionManager;
using ValvoRa;

// An application's session manager over the stand-in's pool DEMOPOOL (see App.config).
class DemoSessions : SessionManager
{
    public DemoSessions(string pool) : base(pool, 2, false) { }
    /// <summary>
    /// reattach is not read, but a second parameter is needed because a constructor taking one
    /// string already takes the pool name.
    /// </summary>
    public DemoSessions(string sessionKey, bool reattach) : base(sessionKey) { }

    public override void NewSession(HostConnection oHost) { Console.WriteLine("new session " + oHost.sessionKey); }
    public override void SessionPreRelease(HostConnection oHost) { Console.WriteLine("releasing " + oHost.sessionKey); }
    public override void SessionPreStop(HostConnection oHost) { Console.WriteLine("stopping " + oHost.sessionKey); }
}

class Reducer : PoolReducer
{
    public override IFSCPoolReduction GetSession() { return new DemoSessions("DEMOPOOL"); }
}

class Program
{
    static void Main()
    {
        var counts = new HostConnection();
        var sessions = new DemoSessions("DEMOPOOL");
        // A connect failure is read from ConnectError here, before HostScreen is used.
        if (sessions.ConnectError != null)
        {
            Console.WriteLine("connect error: " + sessions.ConnectError);
            return;
        }
        Console.WriteLine("screen: " + sessions.HostScreen.nextEnumField().value.Trim());

        string key = sessions.Reserve();
        Console.WriteLine("reserved under key " + key);
        var again = new DemoSessions(key, true);
        Console.WriteLine("reattached: " + again.HostConnection.connected + ", pool " + again.HostConnection.sessionPool);
        again.Release();

        // the release and the pool's expansion run on their own threads
        for (int i = 0; i < 50 && counts.poolGetActiveCount("DEMOPOOL") > 0; i++)
            Thread.Sleep(100);
        // The idle count is the allocated sessions less the active ones, read after the loop above
        // has waited up to 50 times 100 ms for the active count to reach zero.
        Console.WriteLine("idle sessions: " + (counts.poolGetAllocCount("DEMOPOOL") - counts.poolGetActiveCount("DEMOPOOL")));
        Console.WriteLine("reduced by " + new Reducer().Reduce("DEMOPOOL", ReductionAlgorithms.Basic));
        // This waits again for up to five seconds, so sessions stopped by the reduction can leave
        // the counts before the allocated count is read.
        for (int i = 0; i < 50 && counts.poolGetActiveCount("DEMOPOOL") > 0; i++)
            Thread.Sleep(100);
        Console.WriteLine("sessions left in the pool: " + counts.poolGetAllocCount("DEMOPOOL"));
    }
}
