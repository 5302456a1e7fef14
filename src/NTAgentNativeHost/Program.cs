/*
 * Runs as a browser native messaging host that bridges an extension to a named pipe served by
 * NTAgent.exe in the same session. Main checks the caller's extension origin against
 * native-host-runtime.json and requires a hello message on standard input. It then connects to the
 * pipe and confirms that the pipe server is the signed NTAgent.exe next to this host. Next it
 * sends its own hello line and relays traffic both ways. Standard input and output carry
 * length-prefixed UTF-8 JSON, and the pipe carries one JSON message per line. Each setup failure
 * returns its own exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NTAgent.Shared;

namespace NTAgentNativeHost
{
    internal static class Program
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint serverProcessId);

        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        private static readonly object OutputLock = new object();
        private const int MaximumMessageBytes = 1024 * 1024;

        /// <summary>
        /// Exit codes 10 to 14 each mark one failed setup step. Any exception, including a pipe
        /// connect timeout after 5000 ms, returns 1, and a relay that ends returns 0.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                string extensionId = ParseExtensionId(args != null && args.Length > 0 ? args[0] : "");
                if (extensionId == "")
                {
                    return 10;
                }
                string browserKey;
                if (!TryResolveBrowser(extensionId, out browserKey))
                {
                    return 11;
                }
                Stream input = Console.OpenStandardInput();
                Stream output = Console.OpenStandardOutput();
                if (!IsValidHello(ReadNativeMessage(input)))
                {
                    return 12;
                }
                // The session id in the pipe name keeps the host on the pipe of its own logon
                // session.
                string pipeName = "NTAgentBackgroundTabs-" + Process.GetCurrentProcess().SessionId.ToString();
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    pipe.Connect(5000);
                    uint serverPid;
                    // The server's process id comes from the connected pipe handle, so the check
                    // applies to whichever process actually owns the pipe and not to one found by
                    // name.
                    if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out serverPid))
                    {
                        return 13;
                    }
                    string expectedService = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NTAgent.exe");
                    string reason;
                    if (!SignedExecutableVerifier.IsExpectedSignedProcess((int)serverPid, expectedService, out reason))
                    {
                        return 14;
                    }
                    // Both reader and writer leave the pipe open so that disposing one does not
                    // close the stream under the other; the outer using disposes the pipe.
                    using (StreamReader reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true))
                    using (StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true))
                    {
                        writer.AutoFlush = true;
                        writer.WriteLine(Serializer.Serialize(new Dictionary<string, object>
                        {
                            {"type", "hello"},
                            {"protocol", BackgroundTabProtocol.Version},
                            {"browser", browserKey},
                            {"extension_id", extensionId}
                        }));
                        // The hello line must be written before relaying starts, so it reaches the
                        // service ahead of any extension message.
                        Task pipeToBrowser = RelayPipeToExtensionAsync(reader, output);
                        Task browserToPipe = RelayExtensionToPipeAsync(input, writer);
                        // Returns as soon as either direction ends. WaitAny does not rethrow, so a
                        // faulted relay also leads to exit code 0.
                        Task.WaitAny(pipeToBrowser, browserToPipe);
                    }
                }
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Each pipe line becomes one native message. A null line means the service closed the pipe
        /// and ends this direction.
        /// </summary>
        private static async Task RelayPipeToExtensionAsync(StreamReader reader, Stream output)
        {
            while (true)
            {
                string line = await reader.ReadLineAsync().ConfigureAwait(false);
                if (line == null)
                {
                    return;
                }
                WriteNativeMessage(output, line);
            }
        }

        private static async Task RelayExtensionToPipeAsync(Stream input, StreamWriter writer)
        {
            while (true)
            {
                // ReadNativeMessage blocks on standard input, so it runs on the thread pool. It
                // returns null only on a clean end of input, which ends this direction.
                string json = await Task.Run(() => ReadNativeMessage(input)).ConfigureAwait(false);
                if (json == null)
                {
                    return;
                }
                writer.WriteLine(json);
                await writer.FlushAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A message is a 4-byte length in machine byte order followed by that many UTF-8 bytes. On
        /// little-endian, prefix bytes 05 00 00 00 mean a 5-byte body.
        /// </summary>
        private static string ReadNativeMessage(Stream input)
        {
            byte[] lengthBytes = ReadExactly(input, 4);
            if (lengthBytes == null)
            {
                return null;
            }
            uint length = BitConverter.ToUInt32(lengthBytes, 0);
            // A zero length, or one above 1 MiB, is treated as a corrupt stream and throws, which
            // also protects the allocation in ReadExactly.
            if (length == 0 || length > MaximumMessageBytes)
            {
                throw new InvalidDataException("Native message size is invalid.");
            }
            byte[] body = ReadExactly(input, checked((int)length));
            if (body == null)
            {
                throw new EndOfStreamException();
            }
            // The throwing decoder rejects invalid UTF-8 with an exception rather than
            // substituting characters.
            return new UTF8Encoding(false, true).GetString(body);
        }

        /// <summary>
        /// Messages that are empty or over 1 MiB are dropped silently instead of being sent.
        /// </summary>
        private static void WriteNativeMessage(Stream output, string json)
        {
            byte[] body = new UTF8Encoding(false).GetBytes(json ?? "");
            if (body.Length == 0 || body.Length > MaximumMessageBytes)
            {
                return;
            }
            byte[] length = BitConverter.GetBytes((uint)body.Length);
            // The lock keeps the length prefix and body of one message adjacent if this is called
            // from more than one thread.
            lock (OutputLock)
            {
                output.Write(length, 0, length.Length);
                output.Write(body, 0, body.Length);
                output.Flush();
            }
        }

        /// <summary>
        /// Returns null only when the stream ends before any byte is read. An end partway through
        /// throws, so callers can tell a clean close from a truncated message.
        /// </summary>
        private static byte[] ReadExactly(Stream input, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = input.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    if (offset == 0)
                    {
                        return null;
                    }
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return buffer;
        }

        /// <summary>
        /// Requires type "hello" and a protocol that converts to Version. Unparsable input, a
        /// missing key or a non-numeric protocol all end as false.
        /// </summary>
        private static bool IsValidHello(string json)
        {
            try
            {
                Dictionary<string, object> value = Serializer.DeserializeObject(json) as Dictionary<string, object>;
                object type;
                object protocol;
                return value != null
                    && value.TryGetValue("type", out type)
                    && Convert.ToString(type) == "hello"
                    && value.TryGetValue("protocol", out protocol)
                    && Convert.ToInt32(protocol) == BackgroundTabProtocol.Version;
            }
            catch
            {
                return false;
            }
        }

        private static string ParseExtensionId(string origin)
        {
            origin = (origin ?? "").Trim().ToLowerInvariant();
            if (!origin.StartsWith("chrome-extension://", StringComparison.Ordinal) || !origin.EndsWith("/", StringComparison.Ordinal))
            {
                return "";
            }
            string id = origin.Substring("chrome-extension://".Length, origin.Length - "chrome-extension://".Length - 1);
            return id.Length == 32 && Array.TrueForAll(id.ToCharArray(), ch => ch >= 'a' && ch <= 'p') ? id : "";
        }

        /// <summary>
        /// Reads the configuration next to the executable, which must carry the current protocol
        /// and a browsers object. A missing file gives false, while unparsable JSON throws into
        /// Main's catch.
        /// </summary>
        private static bool TryResolveBrowser(string extensionId, out string browserKey)
        {
            browserKey = "";
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native-host-runtime.json");
            if (!File.Exists(file))
            {
                return false;
            }
            Dictionary<string, object> root = Serializer.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
            object protocol;
            object browsersValue;
            Dictionary<string, object> browsers = root != null && root.TryGetValue("browsers", out browsersValue) ? browsersValue as Dictionary<string, object> : null;
            if (root == null || !root.TryGetValue("protocol", out protocol) || Convert.ToInt32(protocol) != BackgroundTabProtocol.Version || browsers == null)
            {
                return false;
            }
            List<string> matches = new List<string>();
            foreach (KeyValuePair<string, object> item in browsers)
            {
                Dictionary<string, object> record = item.Value as Dictionary<string, object>;
                object allowedValue;
                if (record != null && record.TryGetValue("allowed_ids", out allowedValue) && ToStrings(allowedValue).Contains(extensionId))
                {
                    matches.Add(BackgroundTabProtocol.NormalizeBrowserKey(item.Key));
                }
            }
            // Unknown browser keys normalize to empty and are removed, and "edge" and "msedge"
            // collapse into one entry. An id listed under both chrome and msedge gives two matches
            // and is rejected.
            matches = matches.Where(value => value != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (matches.Count != 1)
            {
                return false;
            }
            browserKey = matches[0];
            return true;
        }
        /// <summary>
        /// JavaScriptSerializer yields arrays as object[], and ArrayList is accepted too. Entries
        /// are trimmed and lowercased to match the lowercased extension id, and any other value
        /// counts as an empty list.
        /// </summary>
        private static IEnumerable<string> ToStrings(object value)
        {
            object[] array = value as object[];
            if (array != null) { return array.Select<object, string>(Convert.ToString).Select(item => (item ?? "").Trim().ToLowerInvariant()); }
            System.Collections.ArrayList list = value as System.Collections.ArrayList;
            if (list != null) { return list.Cast<object>().Select<object, string>(Convert.ToString).Select(item => (item ?? "").Trim().ToLowerInvariant()); }
            return Enumerable.Empty<string>();
        }
    }
}
