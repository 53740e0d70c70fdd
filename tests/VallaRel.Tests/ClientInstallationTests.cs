using System;
using System.IO;
using PririRel;
using Xunit;

namespace VallaRel.Tests
{
    public class ClientInstallationTests
    {
        [Fact]
        public void InstallWithoutRecordIsConfiguredAndItsEnvironmentReachesTheProcess()
        {
            string root = TestFiles.NewFolder(), game = Path.Combine(root, "Game"), python = Path.Combine(root, "runtime", "python");
            Directory.CreateDirectory(game);
            Directory.CreateDirectory(python);
            File.WriteAllText(Path.Combine(game, "landato.exe"), "");
            File.WriteAllText(Path.Combine(root, "client-payload-manifest.json"), "{}");
            string[] keys = { "PATH", "LANDATO_GAME_DIR", "PYTHONHOME", "PYTHONPATH" };
            string[] saved = Array.ConvertAll(keys, Environment.GetEnvironmentVariable);
            try
            {
                Program.InitializeInstalledEnvironment(root);
                Assert.True(File.Exists(Path.Combine(root, "client-installation.json")));
                Assert.Equal(game, Environment.GetEnvironmentVariable("LANDATO_GAME_DIR"));
                Assert.StartsWith(python + Path.PathSeparator, Environment.GetEnvironmentVariable("PATH"));
                Assert.Equal(python, Environment.GetEnvironmentVariable("PYTHONHOME"));
            }
            finally
            {
                for (int index = 0; index < keys.Length; index++)
                    Environment.SetEnvironmentVariable(keys[index], saved[index]);
            }
        }

        [Fact]
        public void ConfigureRefusesAGameFolderWithoutLandato()
        {
            string root = TestFiles.NewFolder();
            Assert.Equal(1, ClientInstallation.RunConfigurationCommand(root, new[] { "--configure", root }));
            Assert.False(File.Exists(Path.Combine(root, "client-installation.json")));
            Assert.Throws<InvalidDataException>(() => ClientInstallation.Prepare(root));
        }

        [Fact]
        public void UnknownCommandGivesUsage()
        {
            Assert.Equal(2, ClientInstallation.RunConfigurationCommand(TestFiles.NewFolder(), new[] { "--bogus" }));
        }
    }
}
