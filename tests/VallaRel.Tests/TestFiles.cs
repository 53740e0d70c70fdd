using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Tests change the process environment (PATH, LANDATO_GAME_DIR), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VallaRel.Tests
{
    internal static class TestFiles
    {
        internal static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "vallarel-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        internal static string Script(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            using (Process chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + path + "\"") { UseShellExecute = false }))
                chmod.WaitForExit();
            return path;
        }
    }
}
