using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace NTAgent.Shared
{
    internal sealed class ManagedProcessManager
    {
        private const string EndpointUrl = "https://adms.example/managed_processes.php";
        private static readonly HashSet<string> ProtectedProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ntagent",
            "ntagentupdater",
            "system",
            "registry",
            "smss",
            "csrss",
            "wininit",
            "winlogon",
            "services",
            "lsass",
            "svchost",
            "explorer",
            "dwm",
            "taskhostw",
            "msmpeng"
        };

        private readonly Action<string> _log;
        private readonly object _cacheLock;
        private readonly SemaphoreSlim _refreshLock;
        private string[] _cachedProcessNames;

        public ManagedProcessManager(Action<string> log)
        {
            _log = log ?? delegate { };
            _cacheLock = new object();
            _refreshLock = new SemaphoreSlim(1, 1);
        }

        public async Task<int> RefreshAndKillAsync(string source)
        {
            string[] processNames = await RefreshAsync();
            return await KillSnapshotAsync(processNames, source);
        }

        public async Task<int> KillCachedAsync(string source)
        {
            string[] processNames;
            lock (_cacheLock)
            {
                processNames = _cachedProcessNames;
            }

            // Null means no refresh has ever succeeded, so this fetches first. An empty cached
            // array is treated as a valid list and kills nothing.
            if (processNames == null)
            {
                return await RefreshAndKillAsync(source);
            }

            return await KillSnapshotAsync(processNames, source);
        }

        private async Task<string[]> RefreshAsync()
        {
            // Only one refresh runs at a time; a caller arriving during a refresh waits, then
            // downloads again rather than reusing the result just fetched.
            await _refreshLock.WaitAsync();
            try
            {
                string responseText;
                try
                {
                    responseText = await Task.Run(delegate
                    {
                        // The download runs on a worker thread because HttpWebRequest.GetResponse
                        // blocks; the 8-second timeouts bound how long the refresh lock is held.
                        return DownloadString(Environment.GetEnvironmentVariable("NTAGENT_MANAGED_PROCESSES_URL") ?? EndpointUrl);
                    });
                }
                catch (Exception ex)
                {
                    _log("Managed process list download failed: " + ex.Message);
                    // Any download, status or parse failure returns the last good list, or an
                    // empty array before any success, so callers never see null from here.
                    return GetCachedSnapshot();
                }

                try
                {
                    ManagedProcessResponse response = new JavaScriptSerializer().Deserialize<ManagedProcessResponse>(responseText);
                    if (response == null || !response.Success || response.Processes == null)
                    {
                        _log("Managed process list response was not successful.");
                        return GetCachedSnapshot();
                    }

                    string[] processNames = NormalizeProcessNames(response.Processes);
                    lock (_cacheLock)
                    {
                        // The cache is replaced only after a successful, normalized response; a
                        // failed refresh leaves the previous list in place.
                        _cachedProcessNames = processNames;
                    }

                    _log("Managed process list loaded. count=" + processNames.Length);
                    return processNames;
                }
                catch (Exception ex)
                {
                    _log("Managed process list parse failed: " + ex.Message);
                    return GetCachedSnapshot();
                }
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// An empty or null list returns without starting a worker thread.
        /// </summary>
        private Task<int> KillSnapshotAsync(string[] processNames, string source)
        {
            if (processNames == null || processNames.Length == 0)
            {
                return Task.FromResult(0);
            }

            return Task.Run(delegate
            {
                return KillProcesses(processNames, source);
            });
        }

        private int KillProcesses(string[] processNames, string source)
        {
            int killed = 0;
            // Read once so that every match is compared against this agent's own process.
            int currentPid = Process.GetCurrentProcess().Id;

            foreach (string processName in processNames)
            {
                Process[] matches;
                try
                {
                    matches = Process.GetProcessesByName(processName);
                }
                catch (Exception ex)
                {
                    _log("Managed process lookup failed. name=" + processName + " error=" + ex.Message);
                    continue;
                }

                foreach (Process process in matches)
                {
                    // Each Process from GetProcessesByName holds a handle; disposing it here
                    // releases the handle even when Kill throws.
                    using (process)
                    {
                        try
                        {
                            // Skipping our own pid keeps a server entry matching this agent's name
                            // from ending it, even though such names are also filtered out during
                            // normalization.
                            if (process.Id == currentPid || process.HasExited)
                            {
                                continue;
                            }

                            process.Kill();
                            killed++;
                            // Kill only requests termination and does not wait, so the count
                            // covers requests made, not confirmed exits.
                            _log("Managed process kill requested. source=" + source + " name=" + processName + " pid=" + process.Id);
                        }
                        catch (Exception ex)
                        {
                            // Reading Id can itself throw once the handle is unusable, so the log
                            // uses a helper that falls back to 0.
                            _log("Managed process kill failed. source=" + source + " name=" + processName + " pid=" + SafeProcessId(process) + " error=" + ex.Message);
                        }
                    }
                }
            }

            return killed;
        }

        private string[] GetCachedSnapshot()
        {
            lock (_cacheLock)
            {
                return _cachedProcessNames ?? new string[0];
            }
        }

        private static string[] NormalizeProcessNames(IEnumerable<string> processNames)
        {
            HashSet<string> normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string value in processNames)
            {
                string name = NormalizeProcessName(value);
                // Protected names are checked after ".exe" is stripped, so "LSASS.EXE" is dropped
                // just like "lsass".
                if (string.IsNullOrWhiteSpace(name) || ProtectedProcessNames.Contains(name))
                {
                    continue;
                }

                normalized.Add(name);
            }

            // Duplicates collapse case-insensitively and the result is sorted, so the same server
            // list always gives the same order; e.g. ["Foo.exe", "foo", "bar"] gives ["bar",
            // "Foo"], keeping the first spelling seen.
            string[] result = new string[normalized.Count];
            normalized.CopyTo(result);
            Array.Sort(result, StringComparer.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// Returns "" for anything unusable. Only letters, digits, '.', '_' and '-' are allowed,
        /// and the length must be 1 to 120 after trimming and removing a trailing ".exe", so paths
        /// and wildcards are rejected.
        /// </summary>
        private static string NormalizeProcessName(string value)
        {
            string text = (value ?? "").Trim();
            if (text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // GetProcessesByName expects the name without its extension, so "notepad.exe"
                // becomes "notepad".
                text = text.Substring(0, text.Length - 4);
            }

            if (text.Length == 0 || text.Length > 120)
            {
                return "";
            }

            foreach (char ch in text)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '.' && ch != '_' && ch != '-')
                {
                    return "";
                }
            }

            return text;
        }

        private static string DownloadString(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            request.UserAgent = "NTAgent-ManagedProcesses";

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static int SafeProcessId(Process process)
        {
            try
            {
                return process.Id;
            }
            catch
            {
                return 0;
            }
        }

        private sealed class ManagedProcessResponse
        {
            public bool Success { get; set; }
            public string[] Processes { get; set; }
        }
    }
}
