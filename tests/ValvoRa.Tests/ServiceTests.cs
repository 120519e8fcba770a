/*
 * Checks connections against the engine's service: licence and pool figures, connecting with and
 * without a pool, the disconnect modes stop, release and reserve, retries, session keys, the
 * viewer-only flag, __dtor, and the log. The tests share pool counts and Module's fields, so each
 * stops the sessions it made and puts back the values it changes, such as the call timeout, the
 * pool maximum and the key type. A released session stays allocated to its pool until a later
 * pooled connect takes it, and stopping it then leaves the count as it was.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ValvoRa;
using Xunit;

namespace ValvoRa.Tests
{
    // Service and pool figures, connect and disconnect, the log and the trace
    public class ServiceTests
    {
        /// <summary>
        /// Runs Service's static constructor before a test reads HostConnection's static figures.
        /// </summary>
        public ServiceTests() { Service.Host(); }

        [Fact]
        public void FiguresComeFromTheServicesSharedBlock()
        {
            var host = Service.Host();
            Assert.True(HostConnection.versionOK);
            // The 10 licences split into 4 normal and 6 pooled; one connected session takes
            // availableSessions from 10 to 9.
            Assert.Equal(10, host.sessionLicences);
            Assert.Equal(4, host.sessionNormalLicenses);
            Assert.Equal(6, host.sessionPooledLicenses);
            Assert.Equal(10, host.availableSessions);
            host.connect();
            Assert.Equal(9, host.availableSessions);
            host.disconnect("stop");
            Assert.Equal(3, host.hllapiCallTimeout);
            // The timeout is shared: a new connection sees the 4 set here, so it goes back to 3.
            host.hllapiCallTimeout = 4;
            Assert.Equal(4, new HostConnection().hllapiCallTimeout);
            host.hllapiCallTimeout = 3;
        }

        [Fact]
        public void WithoutTheServiceFiguresAndConnectAreRefused()
        {
            // The callbacks run in a separate domain, whose engine starts with the settings path
            // that the first callback sets.
            var domain = AppDomain.CreateDomain("no service", null, new AppDomainSetup { ApplicationBase = Service.Folder });
            try
            {
                domain.DoCallBack(MissingSettings);
                domain.DoCallBack(NoService);
                Assert.Equal("False|HostConnection.get_availableSessions: Service was not available at startup|HostConnection.connect: Service was not available at startup",
                    domain.GetData("result"));
            }
            finally { AppDomain.Unload(domain); }
        }

        static void MissingSettings()
        {
            // Saves the real settings path in domain data, then points the process-wide variable
            // at a missing file.
            AppDomain.CurrentDomain.SetData("settings", Environment.GetEnvironmentVariable("SCREENENGINE_SETTINGS"));
            Environment.SetEnvironmentVariable("SCREENENGINE_SETTINGS", "/nonexistent/engine.settings");
        }

        static void NoService()
        {
            // HostConnection is first used in this domain while the settings file is missing; the
            // path is put back right after for the whole process, yet the failure found at startup
            // remains: versionOK is False, and both the figure and connect throw.
            var host = new HostConnection { hostName = "DEMO" };
            Environment.SetEnvironmentVariable("SCREENENGINE_SETTINGS", (string)AppDomain.CurrentDomain.GetData("settings"));
            string result = HostConnection.versionOK.ToString();
            // Each result or message is joined with | so the main domain can check them in order.
            try { result += "|" + host.availableSessions; } catch (SCException e) { result += "|" + e.Message; }
            try { host.connect(); } catch (SCException e) { result += "|" + e.Message; }
            AppDomain.CurrentDomain.SetData("result", result);
        }

        [Fact]
        public void PoolFiguresByNameAndForTheOwnPool()
        {
            var host = new HostConnection();
            // POOLB allows 3 sessions; this is asked by name from a connection that has no pool.
            Assert.Equal(3, host.poolGetMaxCount("POOLB"));
            var first = Service.Pooled("POOLB");
            var second = Service.Pooled("POOLB");
            // A released session stays allocated: one active and two allocated.
            second.disconnect("release");
            Assert.Equal(1, first.poolGetActiveCount());
            Assert.Equal(2, first.poolGetAllocCount());
            Assert.Equal(3, first.poolGetMaxCount());
            // A maximum set through the pool's own connection is seen by name; it goes back to 3
            // for the other tests.
            first.poolSetMaxCount(5);
            Assert.Equal(5, host.poolGetMaxCount("POOLB"));
            host.poolSetMaxCount("POOLB", 3);
            first.disconnect("stop");
            // Once first is stopped, this pooled connect takes the released session, so stopping
            // it leaves nothing allocated.
            Service.Pooled("POOLB").disconnect("stop");
            Assert.Equal(0, host.poolGetAllocCount("POOLB"));
        }

        [Fact]
        public void UnknownOrMissingPoolNamesAreRefused()
        {
            var host = new HostConnection();
            Assert.Contains("pool name \"NOPOOL\" not defined", Assert.Throws<SCException>(() => host.poolGetActiveCount("NOPOOL")).Message);
            // A connection without a pool has nothing to ask about unless a pool name is given.
            Assert.Contains("pool name is undefined", Assert.Throws<SCException>(() => host.poolGetMaxCount()).Message);
        }

        [Fact]
        public void ConnectsToAHostAndStops()
        {
            var host = Service.Host();
            host.connect();
            Assert.True(host.connected);
            Assert.True(host.newSession);
            Assert.Null(host.sessionPool);
            // Without a pool, the key is five digits starting with 2.
            Assert.Matches("^2[0-9]{4}$", host.sessionKey);
            host.disconnect("stop");
            Assert.False(host.connected);
            // A second stop on a disconnected host throws.
            Assert.Contains("NOT connected", Assert.Throws<SCException>(() => host.disconnect("stop")).Message);
            host.sessionPort = 24;
            // With the key cleared, DEMO on port 24 is refused as an unknown host.
            host.sessionKey = null;
            Assert.Contains("unknown host", Assert.Throws<SCException>(() => host.connect()).Message);
        }

        [Fact]
        public void PooledConnectTakesAnIdleSessionElseANewOne()
        {
            var first = Service.Pooled("POOLA");
            Assert.True(first.newSession);
            Assert.Equal("POOLA", first.sessionPool);
            string key = first.sessionKey;
            first.disconnect("release");
            // The released session is taken again, with the same key and newSession false;
            // "newsession:yes" makes the pool start another.
            var again = Service.Pooled("POOLA");
            Assert.False(again.newSession);
            Assert.Equal(key, again.sessionKey);
            var fresh = Service.Pooled("POOLA", "newsession:yes");
            Assert.True(fresh.newSession);
            Assert.NotEqual(key, fresh.sessionKey);
            again.disconnect("stop");
            fresh.disconnect("stop");
        }

        [Fact]
        public void RefusedConnectIsRetriedThenThrowsTheEnginesText()
        {
            var a = Service.Pooled("POOLA");
            var b = Service.Pooled("POOLA");
            // With two POOLA sessions held, the pool refuses one more; two retries 100 ms apart
            // make the exception come after at least 200 ms.
            var host = new HostConnection { sessionPool = "POOLA", connectRetries = 2, connectRetryDelay = 100 };
            var clock = Stopwatch.StartNew();
            Assert.Contains("pool is at its maximum", Assert.Throws<SCException>(() => host.connect()).Message);
            Assert.True(clock.ElapsedMilliseconds >= 200);
            // The release after 150 ms falls within ten retries, so connect gets the released
            // session rather than a new one.
            new Thread(() => { Thread.Sleep(150); a.disconnect("release"); }).Start();
            host.connectRetries = 10;
            host.connect();
            Assert.False(host.newSession);
            host.disconnect("stop");
            b.disconnect("stop");
        }

        [Fact]
        public void ReservedSessionIsReattachedByItsKeyOnly()
        {
            var host = Service.Pooled("POOLB");
            string key = host.sessionKey;
            // A reserved session is allocated but not active, and a pooled connect doesn't take
            // it: other gets a new session.
            host.disconnect("reserve");
            Assert.Equal(0, host.poolGetActiveCount("POOLB"));
            Assert.Equal(1, host.poolGetAllocCount("POOLB"));
            var other = Service.Pooled("POOLB");
            Assert.True(other.newSession);
            other.disconnect("stop");
            // Only the key is given, and the connection comes back in POOLB; after that stop, the
            // key no longer finds a reserved session.
            var back = new HostConnection { sessionKey = key };
            back.connect();
            Assert.Equal("POOLB", back.sessionPool);
            Assert.False(back.newSession);
            back.disconnect("stop");
            var stale = new HostConnection { sessionKey = key };
            Assert.Contains("no session is reserved", Assert.Throws<SCException>(() => stale.connect()).Message);
        }

        [Fact]
        public unsafe void IpAndPortKeysReattachToo()
        {
            // Switches the service's shared block to keys made of port and IP address; finally
            // restores port keys, which other tests match against.
            Module.pSIA->nKeyType = (int)eKeyTypes.KEY_IP_PORT;
            try
            {
                var host = Service.Pooled("POOLB");
                // The key joins the five-digit number and the client address with an underscore.
                Assert.Matches("^2[0-9]{4}_127.0.0.1$", host.sessionKey);
                host.disconnect("reserve");
                var back = new HostConnection { sessionKey = host.sessionKey };
                back.connect();
                back.disconnect("stop");
            }
            finally { Module.pSIA->nKeyType = (int)eKeyTypes.KEY_PORT; }
        }

        [Fact]
        public void ViewerOnlyServiceBlocksConnect()
        {
            // The flag is back to 0 before connect, yet the connection made while it was set is
            // still refused.
            Module.fViewerOnly = 1;
            var host = Service.Host();
            Module.fViewerOnly = 0;
            Assert.Contains("viewer-only", Assert.Throws<SCException>(() => host.connect()).Message);
        }

        [Fact]
        public void DtorHandsTheSessionBack()
        {
            var host = Service.Pooled("POOLB");
            // __dtor hands the session back as a release does: disconnected, not active, still
            // allocated; the next pooled connect takes it and stops it.
            host.__dtor();
            Assert.False(host.connected);
            Assert.Equal(0, host.poolGetActiveCount("POOLB"));
            Assert.Equal(1, host.poolGetAllocCount("POOLB"));
            Service.Pooled("POOLB").disconnect("stop");
        }

        [Fact]
        public void LogTextAndTraceGoToTheServiceLog()
        {
            // The log file is read from the test folder after the session stops.
            string log = Path.Combine(Service.Folder, "test-engine.log");
            var host = Service.Host();
            host.logText("TESTS", "a line of the tests");
            // +trace writes engine calls with their return codes to the log, as the HLSendKey line
            // shows, until traceActive is turned off; "cd" is sent after that and must not appear.
            host.sessionOptions = "+trace";
            host.connect();
            host.getScreen().putCommand("ab");
            host.traceActive = false;
            host.getScreen().putCommand("cd");
            host.disconnect("stop");
            string text = File.ReadAllText(log);
            Assert.Contains("[TESTS] a line of the tests", text);
            Assert.Contains("HLSendKey \"ab\" rc=0", text);
            Assert.DoesNotContain("HLSendKey \"cd\"", text);
        }
    }
}
