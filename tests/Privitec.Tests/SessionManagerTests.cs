/*
 * xUnit tests that drive the session manager against the engine's pools and check the results by
 * pool counts, by hook calls and by lines of the engine's log. A Manager subclass records every
 * hook call in one static list, and a single static HostConnection reads and sets pool figures.
 * Release, expansion and shrink show up only after some delay, so the tests poll with Eventually
 * and compare before and after values. Parallel runs are turned off for the assembly because the
 * call list, the held-key table and the pools are shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Privitec.SessionManager;
using ValvoRa;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Privitec.Tests
{
    // A SessionManager subclass as an application writes one; its hooks note their calls.
    class Manager : SessionManager.SessionManager
    {
        /// <summary>
        /// The hooks can run on the manager's background threads, so Note and Count lock this list.
        /// The list is never cleared, so tests compare counts taken before and after a step.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();
        /// <summary>
        /// Holds the last KeepAlive that PoolInfoFactory made; the keep-alive test reads its
        /// counters through this field.
        /// </summary>
        public static KeepAlive KeepAlive;

        // points the engine stand-in at the tests' settings before the service is first checked
        public static HostConnection Counter()
        {
            Environment.SetEnvironmentVariable("SCREENENGINE_SETTINGS", Path.Combine(Path.GetDirectoryName(typeof(Manager).Assembly.Location), "test.settings"));
            return new HostConnection();
        }

        public Manager(string pool, int retrySeconds, bool expand = false) : base(pool, retrySeconds, expand) { }
        public Manager(string sessionKey) : base(sessionKey) { }

        static void Note(string call) { lock (Calls) Calls.Add(call); }
        public override void NewSession(HostConnection oHost) { Note("new " + oHost.sessionPool); }
        public override void SessionPreRelease(HostConnection oHost) { Note("release " + oHost.sessionPool); }
        public override void SessionPreStop(HostConnection oHost) { Note("stop " + oHost.sessionPool); }

        public override PoolInfo PoolInfoFactory(string name, int maxAllocSessions, int minAvailableSessions, int timeoutMinutes, string hostName)
        {
            Note("pool " + name);
            // The 200 ms sleep for PC keeps the first caller inside the factory while a second
            // thread asks for the same pool, so the test can check that only one PoolInfo is made.
            if (name == "PC")
                Thread.Sleep(200);
            // A timeout of zero keeps the base PoolInfo; any other timeout gets a KeepAlive.
            if (timeoutMinutes == 0)
                return base.PoolInfoFactory(name, maxAllocSessions, minAvailableSessions, timeoutMinutes, hostName);
            return KeepAlive = new KeepAlive(name, maxAllocSessions, minAvailableSessions, timeoutMinutes, hostName);
        }

        /// <summary>
        /// Only exact matches count, so "new PE" is never counted for a longer pool name.
        /// </summary>
        public static int Count(string call) { lock (Calls) return Calls.FindAll(c => c == call).Count; }
    }

    class KeepAlive : PoolInfo
    {
        public int Poked;
        public readonly List<string> Freed = new List<string>();

        public KeepAlive(string name, int max, int min, int timeout, string host) : base(name, max, min, timeout, host) { }
        public override void PokeSession(HostConnection oHost) { Poked++; }
        // lets every held key go at the first call
        public override void FreeHeldSession(string sessionKey, TimeSpan age)
        {
            // The " aged" suffix marks a key handed on with an age above zero, and the test uses
            // it to tell the first key from the second.
            Freed.Add(sessionKey + (age > TimeSpan.Zero ? " aged" : ""));
            // The keys are copied with ToList first, so the table can change while each key is
            // freed.
            foreach (string key in heldSessionKeys.Keys.Cast<string>().ToList())
                FreeHeldSessionKey(key);
        }
    }

    class Reducer : PoolReducer
    {
        /// <summary>
        /// Each reduction gets a fresh Manager on pool PR with a retry of 0.
        /// </summary>
        public override IFSCPoolReduction GetSession() { return new Manager("PR", 0); }
    }

    public class SessionManagerTests
    {
        /// <summary>
        /// A HostConnection that never connects and is used only for pool figures. It is made
        /// through Counter so the settings variable is set when the HostConnection is made.
        /// </summary>
        static readonly HostConnection counts = Manager.Counter();

        static void Eventually(Func<bool> condition)
        {
            // Polls up to 200 times, 20 ms apart, which is about four seconds. It then asserts
            // once more, so a timeout fails the test.
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(20);
            Assert.True(condition());
        }

        static int Logged(string what)
        {
            string log = Path.Combine(Path.GetDirectoryName(typeof(Manager).Assembly.Location), "test-engine.log");
            // A missing log counts as zero matches, so before and after comparisons still hold on
            // a first run.
            return File.Exists(log) ? File.ReadAllLines(log).Count(line => line.Contains(what)) : 0;
        }

        static void Idle(string pool, int idle, int alloc)
        {
            // Idle is the allocated count less the active count: Idle("PA", 2, 4) waits for four
            // allocated sessions, two of them not active.
            Eventually(() => counts.poolGetAllocCount(pool) == alloc && counts.poolGetAllocCount(pool) - counts.poolGetActiveCount(pool) == idle);
        }

        [Fact]
        public void ConnectsAPooledSessionAndExpandsThePool()
        {
            int before = Manager.Count("new PE");
            var manager = new Manager("PE", 1, true);
            Assert.Null(manager.ConnectError);
            Assert.True(manager.HostConnection.connected);
            Assert.StartsWith("DEMO HOST SIGN ON", manager.HostScreen.nextEnumField().value);
            // With expansion on, the test expects three sessions, the connected one and two idle,
            // with three new-session hooks.
            Idle("PE", 2, 3);
            Assert.Equal(before + 3, Manager.Count("new PE"));
            var reused = new Manager("PE", 1);
            // A second manager on PE takes an idle session, so newSession is false and no new hook
            // is noted.
            Assert.False(reused.HostConnection.newSession);
            Assert.Equal(before + 3, Manager.Count("new PE"));
            Assert.Contains("unknown pool", new Manager("NOSUCH", 0).ConnectError);
            // The test expects PF to take one session: the first manager connects and the second
            // gets the maximum error.
            var full = new Manager("PF", 0);
            Assert.Null(full.ConnectError);
            Assert.Contains("pool is at its maximum", new Manager("PF", 0).ConnectError);
            full.Stop();
            manager.Stop();
            reused.Stop();

            // two first requests for a pool at once share one PoolInfo
            Manager first = null;
            // Two threads ask for pool PC at once while the factory sleeps, and the factory must
            // be noted only once.
            var other = new Thread(() => first = new Manager("PC", 0));
            other.Start();
            var second = new Manager("PC", 0);
            other.Join();
            Assert.Equal(1, Manager.Count("pool PC"));
            first.Stop();
            second.Stop();

            // an expansion whose connect fails ends (PX's engine maximum of 1 is below the config's 2)
            int failed = Logged("EXPAND thread");
            var shortOfIdle = new Manager("PX", 0, true);
            Assert.Null(shortOfIdle.ConnectError);
            Eventually(() => Logged("EXPAND thread") > failed);
            Thread.Sleep(200);
            Assert.Equal(failed + 1, Logged("EXPAND thread"));
            shortOfIdle.Stop();
        }

        [Fact]
        public void ReleaseHandsTheSessionBackIdleOrStopsWhenOverTheMaximum()
        {
            var first = new Manager("PA", 1);
            first.Release();
            Eventually(() => !first.HostConnection.connected);
            Assert.Equal(1, Manager.Count("release PA"));
            var m1 = new Manager("PA", 1);
            var m2 = new Manager("PA", 1);
            // These plain connections force two new sessions into PA outside any manager.
            var extra1 = new HostConnection { sessionPool = "PA", sessionOptions = "newsession:yes" };
            var extra2 = new HostConnection { sessionPool = "PA", sessionOptions = "newsession:yes" };
            extra1.connect();
            extra2.connect();
            extra1.disconnect("release");
            extra2.disconnect("release");
            // Each check gives the expected idle and allocated counts: first two idle of four,
            // then one idle of two after m1 releases, then one of one after m2 stops.
            Idle("PA", 2, 4);
            m1.Release();
            Idle("PA", 1, 2);
            m2.Stop();
            Idle("PA", 1, 1);
        }

        [Fact]
        public void ReservedSessionIsReattachedByItsKey()
        {
            var manager = new Manager("PV", 1);
            string key = manager.Reserve();
            // Reserve puts the key in the static held-key table and unlinks the connection;
            // reattaching by the key removes it again.
            Assert.True(PoolInfo.heldSessionKeys.ContainsKey(key));
            Assert.False(manager.HostConnection.connected);
            var back = new Manager(key);
            Assert.Null(back.ConnectError);
            Assert.Equal(key, back.HostConnection.sessionKey);
            Assert.Equal("PV", back.HostConnection.sessionPool);
            Assert.False(PoolInfo.heldSessionKeys.ContainsKey(key));
            // A key with no reserved session gives a connect error.
            Assert.NotNull(new Manager("99999").ConnectError);
            back.Stop();
            Eventually(() => !back.HostConnection.connected);
        }

        [Fact]
        public void StopEndsTheSessionAfterItsHook()
        {
            int stops = Manager.Count("stop PR");
            var manager = new Manager("PR", 1);
            manager.Stop();
            Eventually(() => !manager.HostConnection.connected);
            Assert.Equal(stops + 1, Manager.Count("stop PR"));
            // Stopping PR's only session leaves none allocated.
            Assert.Equal(0, counts.poolGetAllocCount("PR"));

            // a shrink whose connect fails ends: PO's other sessions are reserved and its maximum is reached
            var over = new[] { new Manager("PO", 0), new Manager("PO", 0), new Manager("PO", 0) };
            // Two PO sessions are reserved and the maximum is lowered to 2, so the shrink that
            // follows the third session's stop can't connect. The test expects exactly one SHRINK
            // line for it.
            string[] keys = { over[1].Reserve(), over[2].Reserve() };
            counts.poolSetMaxCount("PO", 2);
            int failed = Logged("SHRINK thread");
            over[0].Stop();
            Eventually(() => Logged("SHRINK thread") > failed);
            Thread.Sleep(200);
            Assert.Equal(failed + 1, Logged("SHRINK thread"));
            foreach (string key in keys)
                PoolInfo.FreeHeldSessionKey(key);
        }

        [Fact]
        public void ShutdownStopsTheIdleSessionsAndRefusesLaterManagers()
        {
            var a = new Manager("PS", 1);
            var b = new Manager("PS", 1);
            a.Release();
            b.Release();
            Idle("PS", 2, 2);
            // A retry of -1 shuts the pool down. This manager connects nothing and leaves
            // HostConnection null, and the test expects both idle sessions to be stopped through
            // their stop hooks.
            var shutdown = new Manager("PS", -1);
            Assert.Null(shutdown.ConnectError);
            Assert.Null(shutdown.HostConnection);
            Assert.Equal(0, counts.poolGetAllocCount("PS"));
            Assert.Equal(2, Manager.Count("stop PS"));
            // After shutdown, a later manager on PS gets exactly this error.
            Assert.Equal("Cannot connect to pooled session PS: system is shutting-down", new Manager("PS", 1).ConnectError);
        }

        [Fact]
        public void ReducerStopsIdleSessionsByItsAlgorithm()
        {
            var managers = new[] { new Manager("PR", 1), new Manager("PR", 1), new Manager("PR", 1), new Manager("PR", 1) };
            foreach (var manager in managers)
                manager.Release();
            Idle("PR", 4, 4);
            // The test expects HalveAvailable to return 3 from four idle sessions, leaving one.
            // Basic then stops that last session, and a call on the empty pool returns 0.
            Assert.Equal(3, new Reducer().Reduce("PR", ReductionAlgorithms.HalveAvailable));
            Idle("PR", 1, 1);
            Assert.Equal(1, new Reducer().Reduce("PR", ReductionAlgorithms.Basic));
            Idle("PR", 0, 0);
            Assert.Equal(0, new Reducer().Reduce("PR", ReductionAlgorithms.Basic));
        }

        [Fact]
        public void KeepAlivePokesIdleSessionsAndHandsOnHeldKeysEachRound()
        {
            var held = new Manager("PK", 1);
            var held2 = new Manager("PK", 1);
            var idle = new Manager("PK", 1);
            string key = held.Reserve(), key2 = held2.Reserve();
            idle.Release();
            Idle("PK", 3, 3);
            try
            {
                // The keep-alive works in rounds, so the loop waits up to 75 seconds for two keys
                // to be handed on.
                for (int i = 0; i < 75 && Manager.KeepAlive.Freed.Count < 2; i++)
                    Thread.Sleep(1000);
                Assert.Equal(1, Manager.KeepAlive.Poked);
                // the first key handed on lets both go, so the second comes with no age
                Assert.Equal(2, Manager.KeepAlive.Freed.Count);
                Assert.Single(Manager.KeepAlive.Freed, f => f.EndsWith(" aged"));
                Idle("PK", 3, 3);
            }
            finally
            {
                // The poke thread is aborted and both keys are freed in finally, so a failed
                // assertion doesn't leave them held for later tests.
                Manager.KeepAlive.pokeThread.Abort();
                PoolInfo.FreeHeldSessionKey(key);
                PoolInfo.FreeHeldSessionKey(key2);
            }
        }
    }
}
