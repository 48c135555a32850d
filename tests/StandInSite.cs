using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using TalmeNex.Raya.Stubs;
using Xunit;

// The tests change the process's environment: none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalmeNex.Raya.Tests
{
    /// <summary>
    /// The stand-in site on a free loopback port, RAYA_BASE_URL pointed at it and a fresh LocalApplicationData.
    /// </summary>
    internal sealed class StandInSite : IDisposable
    {
        private readonly RayaServer _server;
        /// <summary>
        /// A new folder per instance keeps stored tokens, languages and skips from carrying over
        /// between tests.
        /// </summary>
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "raya-tests-" + Guid.NewGuid().ToString("N"));

        public StandInSite(string latestVersion = "1.0.7")
        {
            Directory.CreateDirectory(_dataHome);
            _server = new RayaServer(FreePort(), latestVersion);
            Environment.SetEnvironmentVariable("RAYA_BASE_URL", _server.BaseUrl);
            // On Linux .NET takes LocalApplicationData from XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        public string BaseUrl => _server.BaseUrl;

        /// <summary>A loopback port that nothing listens on.</summary>
        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused port; the probe is stopped so the caller can bind
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _server.Dispose();
            // Clearing both variables leaves later tests with the defaults.
            Environment.SetEnvironmentVariable("RAYA_BASE_URL", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Directory.Delete(_dataHome, true);
        }
    }
}
