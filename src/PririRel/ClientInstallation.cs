using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

namespace PririRel
{
    /// <summary>
    /// The installation's recorded configuration (client-installation.json) and the environment
    /// the launcher runs in.
    /// </summary>
    public static class ClientInstallation
    {
        private const string ConfigurationName = "client-installation.json";

        public static void PrivateDirectory(string path)
        {
            // GetAttributes also finds a link whose target is gone, so nothing that stands at the
            // path is reused.
            try
            {
                File.GetAttributes(path);
                throw new IOException("Private directory already exists");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            Directory.CreateDirectory(path);
        }

        public static void Configure(string root, string gameDirectory, string pythonPath)
        {
            string game = Path.GetFullPath(gameDirectory);
            if (!File.Exists(Path.Combine(game, "landato.exe")))
                throw new InvalidDataException("Oyun klasöründe landato.exe bulunamadı: " + game);
            Dictionary<string, string> value = new Dictionary<string, string> { { "gameDirectory", game }, { "pythonPath", pythonPath ?? String.Empty } };
            File.WriteAllText(Path.Combine(root, ConfigurationName), new JavaScriptSerializer().Serialize(value));
        }

        public static ProcessStartInfo Prepare(string root)
        {
            Dictionary<string, string> value;
            try
            {
                value = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(root, ConfigurationName)));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException)
            {
                throw new InvalidDataException("Client installation record", ex);
            }
            string gameDirectory, pythonPath;
            if (value == null || !value.TryGetValue("gameDirectory", out gameDirectory) || String.IsNullOrEmpty(gameDirectory) || !value.TryGetValue("pythonPath", out pythonPath) || pythonPath == null)
                throw new InvalidDataException("Client installation record");
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(root, "VallaRel.exe")) { UseShellExecute = false, WorkingDirectory = root };
            string python = Path.Combine(root, "runtime", "python"), node = Path.Combine(root, "runtime", "node");
            bool hasPython = Directory.Exists(python);
            string path = startInfo.EnvironmentVariables["PATH"] ?? String.Empty;
            if (Directory.Exists(node)) path = node + Path.PathSeparator + path;
            if (hasPython) path = python + Path.PathSeparator + path;
            startInfo.EnvironmentVariables["PATH"] = path;
            startInfo.EnvironmentVariables["LANDATO_GAME_DIR"] = gameDirectory;
            if (hasPython) startInfo.EnvironmentVariables["PYTHONHOME"] = python;
            else startInfo.EnvironmentVariables.Remove("PYTHONHOME");
            if (pythonPath.Length != 0) startInfo.EnvironmentVariables["PYTHONPATH"] = pythonPath;
            else startInfo.EnvironmentVariables.Remove("PYTHONPATH");
            return startInfo;
        }

        public static int RunConfigurationCommand(string root, string[] args)
        {
            try
            {
                if (args[0] == "--configure" && (args.Length == 2 || args.Length == 3))
                {
                    Configure(root, args[1], args.Length == 3 ? args[2] : String.Empty);
                    return 0;
                }
                if (args[0] == "--install-prerequisites" && args.Length == 1)
                    return ClientPrerequisites.Ensure(root);
                Console.Error.WriteLine("Kullanım: VallaRel.exe --configure <oyun klasörü> [<python yolu>] | --install-prerequisites");
                return 2;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
