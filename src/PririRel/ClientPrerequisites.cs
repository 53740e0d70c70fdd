/*
 * Checks whether the x86 VC90 CRT side-by-side assembly can be loaded and, if it cannot, installs
 * it from a bundled redistributable. ProbeVersion writes a throwaway manifest that depends on the
 * assembly and asks Windows to build an activation context from it. Ensure probes first, then
 * checks the package's size and SHA-256, runs it through the injected executor and probes again.
 * It folds the results into a few status codes. The probe and executor are delegates, so the flow
 * can run without touching the system.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PririRel
{
    public static class ClientPrerequisites
    {
        /// <summary>
        /// PinnedPackage accepts the file only when its length equals PackageSize and its lowercase
        /// hex SHA-256 digest equals PackageHash.
        /// </summary>
        public const string PackageName = "vcredist-2008-sp1-KB2538243-x86.exe";
        public const string PackageHash =
            "8742bcbf24ef328a72d2a27b693cc7071e38d3bb4b9b44dec42aa3d2c8d61d92";
        public const int PackageSize = 4483040;

        public static bool HasVc90Runtime()
        {
            return ProbeVersion("9.0.21022.8");
        }
        public static bool ProbeVersion(string version)
        {
            System.Version parsed;
            // A version of fewer than four parts and the round-trip check reject forms like "9.0" or
            // leading zeros, so only a canonical four-part version reaches the manifest text.
            if (!System.Version.TryParse(version, out parsed) || parsed.Revision < 0 ||
                parsed.ToString() != version) return false;
            // A fresh GUID in "N" form (32 hex digits, no dashes) gives each probe its own
            // directory, so concurrent probes never share a manifest path.
            string directory = Path.Combine(
                Path.GetTempPath(), "landato-vc90-probe-" +
                Guid.NewGuid().ToString("N"));
            string manifest = Path.Combine(directory, "probe.manifest");
            // CreateActCtxW returns -1 on failure, so -1 doubles as "no context" for the cleanup
            // in the finally block.
            IntPtr context = new IntPtr(-1); bool activated = false;
            try {
                ClientInstallation.PrivateDirectory(directory);
                string text = "<?xml version=\"1.0\" encoding=\"UTF-8\" " +
                              "standalone=\"yes\"?>" +
                              "<assembly xmlns=\"urn:schemas-microsoft-com:asm.v1\" " +
                              "manifestVersion=\"1.0\"><assemblyIdentity type=\"win32\" " +
                              "name=\"Landato.Test.RuntimeProbe\" version=\"1.0.0.0\" " +
                              "processorArchitecture=\"x86\"/><dependency>" +
                              "<dependentAssembly><assemblyIdentity type=\"win32\" " +
                              "name=\"Microsoft.VC90.CRT\" version=\"" + version + "\" " +
                              "processorArchitecture=\"x86\" publicKeyToken=\"1fc8b3b9a1e18e3b\"/>" +
                              "</dependentAssembly></dependency></assembly>";
                File.WriteAllText(manifest, text, new UTF8Encoding(false));
                // The API requires size to match the marshaled structure, and flags 0 means only
                // source is read from it.
                var value = new ActCtx { size = (uint)Marshal.SizeOf(typeof(ActCtx)),
                    flags = 0, source = manifest };
                context = CreateActCtxW(ref value);
                // Error 14001 from a failed context means the probe reports false (runtime
                // absent). Any other failure throws instead, so Ensure does not run the installer
                // on an inconclusive probe.
                if (context != new IntPtr(-1) && context != IntPtr.Zero)
                    activated = true;
                else if (Marshal.GetLastWin32Error() != 14001)
                    throw new InvalidOperationException(
                        "Visual C++ probe unavailable");
            } finally {
                if (context != new IntPtr(-1) && context != IntPtr.Zero)
                    ReleaseActCtx(context);
                // Cleanup errors are swallowed, and Directory.Delete is non-recursive, so the
                // directory is removed only if nothing else was left in it.
                try { if (File.Exists(manifest)) File.Delete(manifest);
                    if (Directory.Exists(directory))
                        Directory.Delete(directory, false); } catch {}
            }
            return activated;
        }
        /// <summary>
        /// Field order and types must match the native ACTCTXW layout, because the struct is passed
        /// by reference to CreateActCtxW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ActCtx {
            public uint size; public uint flags;
            [MarshalAs(UnmanagedType.LPWStr)] public string source;
            public ushort architecture; public ushort language;
            [MarshalAs(UnmanagedType.LPWStr)] public string assemblyDirectory;
            public IntPtr resourceName;
            [MarshalAs(UnmanagedType.LPWStr)] public string applicationName;
            public IntPtr module;
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateActCtxW(ref ActCtx value);
        [DllImport("kernel32.dll")]
        private static extern void ReleaseActCtx(IntPtr value);
        /// <summary>
        /// Reparse points are rejected. The length is checked again on the opened stream because
        /// the file can change between the FileInfo check and the open, and FileShare.Read keeps
        /// writers out while hashing.
        /// </summary>
        private static bool PinnedPackage(string file)
        {
            var info = new FileInfo(file);
            if (!info.Exists || info.Length != PackageSize ||
                (info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                       FileShare.Read))
            using (var sha = SHA256.Create()) {
                return stream.Length == PackageSize &&
                    BitConverter.ToString(sha.ComputeHash(stream))
                        .Replace("-", "").ToLowerInvariant() == PackageHash;
            }
        }
        /// <summary>
        /// Accepts timeouts from 1 to 180000 ms. If the installer has not exited in time, it is
        /// killed (errors ignored) and 1460 is returned in place of an exit code.
        /// </summary>
        public static int RunBoundedInstaller(string file, int timeoutMs)
        {
            if (timeoutMs < 1 || timeoutMs > 180000)
                throw new ArgumentOutOfRangeException("timeoutMs");
            var start = new ProcessStartInfo(file, "/q /r:n") { UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(file) };
            using (Process process = Process.Start(start)) {
                if (process.WaitForExit(timeoutMs)) return process.ExitCode;
                try { process.Kill(); process.WaitForExit(2000); } catch {}
                return 1460;
            }
        }
        /// <summary>
        /// Returns 0 at once if the probe succeeds. It returns 20 for a missing or mismatched
        /// package, an exit code other than 0, 3010 or 1638, or a runtime still absent afterwards,
        /// while 1460 passes through. For example, exit 3010 with a passing re-probe returns 3010,
        /// and exit 1638 with a passing re-probe returns 0.
        /// </summary>
        public static int Ensure(string root, Func<bool> probe,
                                 Func<string, int> execute)
        {
            if (probe()) return 0;
            string file = Path.Combine(root, "runtime\\redist", PackageName);
            if (!PinnedPackage(file)) return 20;
            int status = execute(file);
            if (status != 0 && status != 3010 && status != 1638)
                return status == 1460 ? 1460 : 20;
            if (!probe()) return 20;
            return status == 3010 ? 3010 : 0;
        }
        /// <summary>
        /// Uses the real activation-context probe and the maximum installer timeout of 180000 ms.
        /// </summary>
        public static int Ensure(string root)
        {
            return Ensure(root, HasVc90Runtime, file =>
                RunBoundedInstaller(file, 180000));
        }
    }
}
