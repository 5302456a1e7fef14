using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using NTAgent.Shared;
using Xunit;

namespace NTAgent.Tests
{
    /// <summary>
    /// Runs the manager against the ADMS stand-in on loopback. It only ever ends copies of
    /// /bin/sleep that the test started under a name of its own.
    /// </summary>
    public class ManagedProcessManagerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _name = "mpm" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly List<Process> _started = new List<Process>();
        private readonly List<string> _log = new List<string>();
        private readonly int _port;

        public ManagedProcessManagerTests()
        {
            Directory.CreateDirectory(_folder);
            File.Copy("/bin/sleep", Path.Combine(_folder, _name));
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("NTAGENT_MANAGED_PROCESSES_URL", "http://127.0.0.1:" + _port + "/managed_processes.php");
        }

        [Fact]
        public async Task RefreshEndsListedProcess()
        {
            Process target = StartTarget();
            ManagedProcessManager manager = new ManagedProcessManager(_log.Add);
            using (AdmsStub.Program.Start(_port, new[] { _name + ".exe", "lsass", "bad/name" }))
            {
                Assert.Equal(1, await manager.RefreshAndKillAsync("test"));
            }
            Assert.True(target.WaitForExit(10000));
            Assert.Contains(_log, line => line.Contains("count=1"));
        }

        [Fact]
        public async Task LastGoodListOutlivesTheServer()
        {
            ManagedProcessManager manager = new ManagedProcessManager(_log.Add);
            using (AdmsStub.Program.Start(_port, new[] { _name }))
            {
                Assert.Equal(0, await manager.RefreshAndKillAsync("test"));
            }

            Process refreshed = StartTarget();
            Assert.Equal(1, await manager.RefreshAndKillAsync("test"));
            Assert.True(refreshed.WaitForExit(10000));
            Assert.Contains(_log, line => line.StartsWith("Managed process list download failed"));

            Process cached = StartTarget();
            Assert.Equal(1, await manager.KillCachedAsync("test"));
            Assert.True(cached.WaitForExit(10000));

            StartTarget();
            Assert.Equal(0, await new ManagedProcessManager(null).KillCachedAsync("test"));
        }

        private Process StartTarget()
        {
            Process process = Process.Start(new ProcessStartInfo(Path.Combine(_folder, _name), "60") { UseShellExecute = false });
            _started.Add(process);
            return process;
        }

        public void Dispose()
        {
            foreach (Process process in _started)
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
                process.Dispose();
            }
            Directory.Delete(_folder, true);
        }
    }
}
