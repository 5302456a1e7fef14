/*
 * Decides whether a file, or the image of a running process, is an executable with a valid
 * embedded Authenticode signature from the required publisher. IsExpectedSignedProcess resolves a
 * process id to its image path with TryGetProcessPath. It requires that path to equal the expected
 * one, then applies the same file check. That file check first runs WinVerifyTrust through the
 * sequential-layout WINTRUST classes, then matches the signer certificate's subject. Every failure
 * is reported as false with a short reason code, and exceptions are turned into their type name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NTAgent.Shared
{
    internal static class SignedExecutableVerifier
    {
        private const string RequiredPublisher = "Zaldavan";

        /// <summary>
        /// Runs the steps in order: the file must exist, then the signature must verify, then the
        /// subject must name the publisher. The reason therefore names the first step that failed.
        /// </summary>
        public static bool IsTrustedZaldavanExecutable(string path, out string reason)
        {
            reason = "";
            try
            {
                // Normalizes the path so that the existence check, WinVerifyTrust and certificate
                // extraction all see the same absolute path. A null path becomes empty, and
                // GetFullPath then throws, which the catch reports as the exception type name.
                path = Path.GetFullPath(path ?? "");
                if (!File.Exists(path))
                {
                    reason = "file_missing";
                    return false;
                }
                if (!VerifyEmbeddedSignature(path))
                {
                    reason = "signature_invalid";
                    return false;
                }
                using (X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                {
                    // Each subject part is compared whole, so a CN or O value that only contains
                    // the publisher text inside a longer name does not pass.
                    string[] parts = cert.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (!Array.Exists(parts, part => part.Trim().Equals("CN=" + RequiredPublisher, StringComparison.OrdinalIgnoreCase)
                        || part.Trim().Equals("O=" + RequiredPublisher, StringComparison.OrdinalIgnoreCase)))
                    {
                        reason = "publisher_mismatch";
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as one from an unreadable certificate, gives false with the
                // exception type name as the reason, so callers never see a throw.
                reason = ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively and then verifies the file at the actual process
        /// path, so a process running a renamed or unsigned copy elsewhere is rejected.
        /// </summary>
        public static bool IsExpectedSignedProcess(int processId, string expectedPath, out string reason)
        {
            reason = "";
            try
            {
                string actual;
                if (!TryGetProcessPath(processId, out actual))
                {
                    reason = "process_path_unavailable";
                    return false;
                }
                string expected = Path.GetFullPath(expectedPath ?? "");
                if (!string.Equals(Path.GetFullPath(actual), expected, StringComparison.OrdinalIgnoreCase))
                {
                    reason = "path_mismatch";
                    return false;
                }
                return IsTrustedZaldavanExecutable(actual, out reason);
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Tries QueryFullProcessImageName with limited query access first. If the handle cannot be
        /// opened or the query fails, it falls back to Process.MainModule, and any exception there
        /// yields false.
        /// </summary>
        private static bool TryGetProcessPath(int processId, out string path)
        {
            path = "";
            const uint ProcessQueryLimitedInformation = 0x00001000;
            IntPtr processHandle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (processHandle != IntPtr.Zero)
            {
                try
                {
                    // On input, capacity is the buffer size in characters; on success, the call
                    // overwrites it with the length written.
                    int capacity = 32768;
                    StringBuilder builder = new StringBuilder(capacity);
                    if (QueryFullProcessImageName(processHandle, 0, builder, ref capacity) && capacity > 0)
                    {
                        path = builder.ToString();
                        return !string.IsNullOrWhiteSpace(path);
                    }
                }
                finally
                {
                    // The handle is closed even when the query fails, before the fallback path
                    // runs.
                    CloseHandle(processHandle);
                }
            }
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    path = process.MainModule.FileName;
                    return !string.IsNullOrWhiteSpace(path);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Action identifier passed to WinVerifyTrust that selects the generic Authenticode
        /// verification policy.
        /// </summary>
        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
        private static extern int WinVerifyTrust(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
            WinTrustData data);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint processAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// A return value of zero from WinVerifyTrust means the signature verified. Revocation is
        /// not checked, and no UI is shown because of the flags set in WinTrustData.
        /// </summary>
        private static bool VerifyEmbeddedSignature(string path)
        {
            WinTrustFileInfo fileInfo = new WinTrustFileInfo(path);
            WinTrustData data = new WinTrustData(fileInfo);
            try
            {
                return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, data) == 0;
            }
            finally
            {
                // WinTrustData holds a copy of the file info that includes the FilePath pointer.
                // It is freed first, and only then is the string that pointer refers to released.
                data.Dispose();
                fileInfo.Dispose();
            }
        }

        /// <summary>
        /// Field order and types must match the native WINTRUST_FILE_INFO layout, because instances
        /// are marshalled by sequential layout; reordering fields changes what WinVerifyTrust
        /// reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustFileInfo : IDisposable
        {
            private readonly uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            private IntPtr FilePath;
            private readonly IntPtr FileHandle = IntPtr.Zero;
            private readonly IntPtr KnownSubject = IntPtr.Zero;
            /// <summary>
            /// Allocates an unmanaged UTF-16 copy of the path, which Dispose frees once.
            /// </summary>
            public WinTrustFileInfo(string path) { FilePath = Marshal.StringToCoTaskMemUni(path); }
            public void Dispose()
            {
                if (FilePath != IntPtr.Zero) { Marshal.FreeCoTaskMem(FilePath); FilePath = IntPtr.Zero; }
            }
        }

        /// <summary>
        /// Mirrors the native WINTRUST_DATA field order. The values request a file-based check with
        /// no UI, no revocation checking and no state kept between calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustData : IDisposable
        {
            private readonly uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
            private readonly IntPtr PolicyCallbackData = IntPtr.Zero;
            private readonly IntPtr SipClientData = IntPtr.Zero;
            private readonly uint UiChoice = 2; // WTD_UI_NONE
            private readonly uint RevocationChecks = 0; // WTD_REVOKE_NONE
            private readonly uint UnionChoice = 1; // WTD_CHOICE_FILE
            private IntPtr FileInfoPtr;
            private readonly uint StateAction = 0; // WTD_STATEACTION_IGNORE
            private readonly IntPtr StateData = IntPtr.Zero;
            private readonly string UrlReference = null;
            private readonly uint ProviderFlags = 0x00000010; // WTD_REVOCATION_CHECK_NONE
            private readonly uint UiContext = 0;

            public WinTrustData(WinTrustFileInfo fileInfo)
            {
                // StructureToPtr copies the file info, including its raw FilePath pointer, into
                // unmanaged memory. The source object must therefore not be disposed until
                // verification is done.
                FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, FileInfoPtr, false);
            }
            public void Dispose()
            {
                if (FileInfoPtr != IntPtr.Zero) { Marshal.FreeCoTaskMem(FileInfoPtr); FileInfoPtr = IntPtr.Zero; }
            }
        }
    }
}
