using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using NTAgent.Shared;
using Xunit;

namespace NTAgent.Tests
{
    /// <summary>
    /// Starts the built host under Mono as a browser does: origin argument, runtime file beside
    /// the executable, framed messages on stdin.
    /// </summary>
    public class NativeHostTests
    {
        private const string Id = "abcdefghijklmnopabcdefghijklmnop";
        private const string Origin = "chrome-extension://" + Id + "/";
        private const string Hello = "{\"type\":\"hello\",\"protocol\":1}";
        private const string ChromeOnly = "{\"protocol\":1,\"browsers\":{\"chrome\":{\"allowed_ids\":[\"" + Id + "\"]},\"msedge\":{\"allowed_ids\":[]}}}";

        [Theory]
        // 10: the origin is not a chrome-extension origin, or the id is not 32 letters a-p.
        [InlineData("https://" + Id + "/", ChromeOnly, Hello, 10)]
        [InlineData("chrome-extension://abcdefghijklmnopabcdefghijklmnoz/", ChromeOnly, Hello, 10)]
        // 11: id not listed, listed for two browsers, another protocol, no runtime file.
        [InlineData(Origin, "{\"protocol\":1,\"browsers\":{\"chrome\":{\"allowed_ids\":[\"bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb\"]}}}", Hello, 11)]
        [InlineData(Origin, "{\"protocol\":1,\"browsers\":{\"chrome\":{\"allowed_ids\":[\"" + Id + "\"]},\"msedge\":{\"allowed_ids\":[\"" + Id + "\"]}}}", Hello, 11)]
        [InlineData(Origin, "{\"protocol\":2,\"browsers\":{\"chrome\":{\"allowed_ids\":[\"" + Id + "\"]}}}", Hello, 11)]
        [InlineData(Origin, null, Hello, 11)]
        // 12: "edge" and "msedge" are one browser, so the id resolves and an empty stdin fails the hello.
        [InlineData(Origin, "{\"protocol\":1,\"browsers\":{\"edge\":{\"allowed_ids\":[\" " + Id + "\"]},\"msedge\":{\"allowed_ids\":[\"" + Id + "\"]}}}", null, 12)]
        [InlineData(Origin, ChromeOnly, "{\"type\":\"hello\",\"protocol\":2}", 12)]
        [InlineData(Origin, ChromeOnly, "{\"type\":\"ping\",\"protocol\":1}", 12)]
        // 1: a zero-length frame, a malformed runtime file.
        [InlineData(Origin, ChromeOnly, "", 1)]
        [InlineData(Origin, "not json", Hello, 1)]
        public void ExitCodeTellsWhichCheckFailed(string origin, string runtime, string message, int expected)
        {
            Assert.Equal(expected, RunHost(origin, runtime, message));
        }

        /// <summary>
        /// runtime null leaves the runtime file out; message null sends nothing and "" a zero length.
        /// </summary>
        private static int RunHost(string origin, string runtime, string message)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string host = Path.Combine(folder, "NTAgentNativeHost.exe");
                File.Copy(typeof(BackgroundTabProtocol).Assembly.Location, host);
                if (runtime != null)
                {
                    File.WriteAllText(Path.Combine(folder, "native-host-runtime.json"), runtime);
                }
                ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + host + "\" " + origin)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                using (Process process = Process.Start(info))
                {
                    if (message != null)
                    {
                        byte[] body = Encoding.UTF8.GetBytes(message);
                        Stream input = process.StandardInput.BaseStream;
                        input.Write(BitConverter.GetBytes((uint)body.Length), 0, 4);
                        input.Write(body, 0, body.Length);
                    }
                    process.StandardInput.Close();
                    Assert.True(process.WaitForExit(30000));
                    return process.ExitCode;
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
