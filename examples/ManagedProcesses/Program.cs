using System;
using System.Threading.Tasks;
using NTAgent.Shared;

namespace ManagedProcesses
{
    /// <summary>
    /// Fetches the managed process list (NTAGENT_MANAGED_PROCESSES_URL, else the ADMS server),
    /// ends the matching processes, then does it again from the cached list.
    /// </summary>
    internal static class Program
    {
        private static async Task Main()
        {
            ManagedProcessManager manager = new ManagedProcessManager(Console.WriteLine);
            Console.WriteLine("RefreshAndKillAsync killed " + await manager.RefreshAndKillAsync("example"));
            Console.WriteLine("KillCachedAsync killed " + await manager.KillCachedAsync("example"));
        }
    }
}
