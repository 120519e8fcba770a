/*
 * Shared helpers for the tests, which run one at a time because they share pools and process-wide
 * settings. The static constructor points SCREENENGINE_SETTINGS at test.settings next to the test
 * assembly before any member is used. Host makes an unconnected DEMO connection, and Pooled makes
 * a connected one in a named pool.
 */
using System;
using System.IO;
using ValvoRa;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValvoRa.Tests
{
    // Points the engine stand-in at the tests' settings before the service is first checked.
    static class Service
    {
        public static readonly string Folder = Path.GetDirectoryName(typeof(Service).Assembly.Location);

        static Service()
        {
            Environment.SetEnvironmentVariable("SCREENENGINE_SETTINGS", Path.Combine(Folder, "test.settings"));
        }

        public static HostConnection Host()
        {
            return new HostConnection { hostName = "DEMO", sessionPort = 23 };
        }

        public static HostConnection Pooled(string pool, string options = null)
        {
            var host = new HostConnection { sessionPool = pool, sessionOptions = options };
            host.connect();
            return host;
        }
    }
}
