using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VallaRel.Tests
{
    public class LauncherFormTests
    {
        private static void Click(LauncherForm form, LauncherState expected)
        {
            form.Controls.OfType<Button>().Single().PerformClick();
            Stopwatch waited = Stopwatch.StartNew();
            while (form.State != expected && waited.Elapsed.TotalSeconds < 20)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Equal(expected, form.State);
        }

        private static void StartWithGameDirectory(string directory, params LauncherState[] states)
        {
            string saved = Environment.GetEnvironmentVariable("LANDATO_GAME_DIR");
            Environment.SetEnvironmentVariable("LANDATO_GAME_DIR", directory);
            try
            {
                using (LauncherForm form = new LauncherForm(TestFiles.NewFolder(), false))
                {
                    form.Show();
                    foreach (LauncherState state in states)
                        Click(form, state);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("LANDATO_GAME_DIR", saved);
            }
        }

        [Fact]
        public void StartRunsTheGameAndStopBringsIdle()
        {
            string game = TestFiles.NewFolder();
            TestFiles.Script(Path.Combine(game, "landato.exe"), "exec sleep 30");
            StartWithGameDirectory(game, LauncherState.Running, LauncherState.Idle);
        }

        [Fact]
        public void StartWithoutGameFolderEndsInError()
        {
            StartWithGameDirectory(null, LauncherState.Error);
        }
    }
}
