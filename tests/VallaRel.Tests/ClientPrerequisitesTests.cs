using System;
using System.IO;
using PririRel;
using Xunit;

namespace VallaRel.Tests
{
    public class ClientPrerequisitesTests
    {
        [Fact]
        public void EnsureRunsNothingWhenInstalledOrWhenNoPinnedPackageStands()
        {
            string root = TestFiles.NewFolder();
            int runs = 0;
            Assert.Equal(0, ClientPrerequisites.Ensure(root, () => true, file => ++runs));
            Assert.Equal(20, ClientPrerequisites.Ensure(root, () => false, file => ++runs));
            Assert.Equal(0, runs);
        }

        [Fact]
        public void InstallPrerequisitesCommandAnswersFromTheSideBySideStore()
        {
            string root = TestFiles.NewFolder();
            string store = TestFiles.NewFolder();
            string saved = Environment.GetEnvironmentVariable("WINSXS_DIR");
            try
            {
                Environment.SetEnvironmentVariable("WINSXS_DIR", TestFiles.NewFolder());
                Assert.Equal(20, ClientInstallation.RunConfigurationCommand(root, new[] { "--install-prerequisites" }));
                Directory.CreateDirectory(Path.Combine(store, "Microsoft.VC90.CRT_9.0.21022.8"));
                Environment.SetEnvironmentVariable("WINSXS_DIR", store);
                Assert.Equal(0, ClientInstallation.RunConfigurationCommand(root, new[] { "--install-prerequisites" }));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WINSXS_DIR", saved);
            }
        }

        [Fact]
        public void BoundedInstallerReturnsTheExitCodeOrTheTimeoutCode()
        {
            string folder = TestFiles.NewFolder();
            Assert.Equal(7, ClientPrerequisites.RunBoundedInstaller(TestFiles.Script(Path.Combine(folder, "quick.sh"), "exit 7"), 10000));
            Assert.Equal(1460, ClientPrerequisites.RunBoundedInstaller(TestFiles.Script(Path.Combine(folder, "slow.sh"), "exec sleep 30"), 300));
        }

        [Theory]
        [InlineData("9.0")]
        [InlineData("9.0.021022.8")]
        public void ProbeRefusesANonCanonicalVersion(string version)
        {
            Assert.False(ClientPrerequisites.ProbeVersion(version));
        }
    }
}
