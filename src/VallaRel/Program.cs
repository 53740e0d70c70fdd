/*
 * Starts the launcher: an auto-update worker run or any command-line arguments return their own
 * exit code, and otherwise a named mutex lets only one window run per user and install folder. The
 * mutex name is a hash of the user identity plus the uppercased base folder, so different users or
 * folders do not block each other. Before the form opens, InitializeInstalledEnvironment copies
 * PATH, game and Python variables from the installation's prepared start info into this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VallaRel
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string baseDirFull = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            int updateResult;
            // The update worker is checked before the argument count, so worker arguments never
            // reach the configuration command handler.
            if (AutoUpdate.TryHandleWorker(args, out updateResult))
                return updateResult;

            if (args.Length > 0)
                return PririRel.ClientInstallation.RunConfigurationCommand(baseDirFull, args);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string identity;
            using (WindowsIdentity current = WindowsIdentity.GetCurrent())
            {
                // Mono has no SID for the user; its name keeps the scope per user there.
                try { identity = current.User.Value; }
                catch (NotImplementedException) { identity = current.Name; }
                // Uppercasing the folder makes paths that differ only in case share one scope.
                identity += "|" + baseDirFull.ToUpperInvariant();
            }
            string scopeHash;
            using (SHA256 sha256 = SHA256.Create())
                scopeHash = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", String.Empty).Substring(0, 24);
            string mutexName = "Local\\LandatoRE.Loader." + scopeHash;
            bool createdNew;
            using (Mutex firstLaunch = new Mutex(true, mutexName, out createdNew))
            {
                // Another launcher for this scope already owns the mutex, so this one shows a
                // notice and exits with 0 without entering the try.
                if (!createdNew)
                {
                    MessageBox.Show("VallaRel zaten açık. Görev çubuğundaki pencereyi kullan.", "VallaRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }
                // Stays false if environment setup throws, which selects the reinstall message
                // instead of the general error.
                bool installationChecked = false;
                try
                {
                    InitializeInstalledEnvironment(baseDirFull);
                    installationChecked = true;
                    Application.Run(new LauncherForm(baseDirFull, false));
                    return 0;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(installationChecked ? "VallaRel beklenmeyen bir hatayla kapandı: " + ex.Message : "Kurulum doğrulanamadı. Setup.exe dosyasını yeniden çalıştırın.", "Landato Test", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                finally
                {
                    // Runs only on the owned path, after either return above, so the next launch
                    // can acquire the mutex.
                    firstLaunch.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Copies the client's prepared environment into this process. Returns without change when
        /// none of the three installation markers exist; throws when the prepared start info is
        /// missing, uses shell execute, targets another executable, or lacks PATH or LANDATO_GAME_DIR.
        /// </summary>
        internal static void InitializeInstalledEnvironment(string workspace)
        {
            string fullPath = Path.GetFullPath(workspace);
            bool hasInstallation = File.Exists(Path.Combine(fullPath, "client-payload-manifest.json"))
                || File.Exists(Path.Combine(fullPath, "client-installation.json"))
                || Directory.Exists(Path.Combine(fullPath, "runtime"));
            if (!hasInstallation)
                return;

            // If the configuration file is missing but a Game folder exists, the configuration is
            // first written from that folder and an empty string.
            if (!File.Exists(Path.Combine(fullPath, "client-installation.json"))
                && Directory.Exists(Path.Combine(fullPath, "Game")))
            {
                PririRel.ClientInstallation.Configure(fullPath, Path.Combine(fullPath, "Game"), String.Empty);
            }

            ProcessStartInfo startInfo = PririRel.ClientInstallation.Prepare(fullPath);
            // Example: a FileName resolving to another folder's VallaRel.exe fails the path
            // comparison and throws.
            if (startInfo == null
                || startInfo.UseShellExecute
                || !String.Equals(
                    Path.GetFullPath(startInfo.FileName),
                    Path.Combine(fullPath, "VallaRel.exe"),
                    StringComparison.OrdinalIgnoreCase)
                || String.IsNullOrEmpty(startInfo.EnvironmentVariables["PATH"])
                || String.IsNullOrEmpty(startInfo.EnvironmentVariables["LANDATO_GAME_DIR"]))
            {
                throw new InvalidOperationException("Installed environment is incomplete.");
            }

            // PYTHONHOME and PYTHONPATH are optional: a missing key reads as null, and setting
            // null removes that variable from this process.
            string[] keys = new string[] { "PATH", "LANDATO_GAME_DIR", "PYTHONHOME", "PYTHONPATH" };
            foreach (string key in keys)
                Environment.SetEnvironmentVariable(key, startInfo.EnvironmentVariables[key], EnvironmentVariableTarget.Process);
        }
    }
}
