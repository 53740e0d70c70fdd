using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace VallaRel
{
    internal sealed class LauncherForm : Form
    {
        private readonly string workspace;
        private readonly bool skipUpdateCheck;
        private readonly Label status;
        private readonly Button action;
        private Process game;

        internal LauncherState State { get; private set; }

        internal LauncherForm(string workspace, bool skipUpdateCheck)
        {
            this.workspace = workspace;
            this.skipUpdateCheck = skipUpdateCheck;
            Text = "VallaRel"; Width = 390; Height = 160; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; BackColor = Color.FromArgb(24, 26, 29); Font = new Font("Segoe UI", 10F);
            status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White };
            action = new Button { Dock = DockStyle.Bottom, Height = 36, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            action.Click += delegate { if (State == LauncherState.Running) StopGame(); else StartGame(); };
            Controls.Add(status);
            Controls.Add(action);
            SetState(LauncherState.Idle, "Oyun kapalı.");
        }

        private void SetState(LauncherState state, string text)
        {
            State = state;
            status.Text = text;
            action.Enabled = state != LauncherState.Starting && state != LauncherState.Stopping;
            action.Text = state == LauncherState.Running ? "Oyunu durdur" : "Oyunu başlat";
        }

        private void StartGame()
        {
            SetState(LauncherState.Starting, "Oyun başlatılıyor…");
            // A handoff means an update worker or the installed launcher takes over; the worker
            // waits for this process to end. A standalone copy's failed check ends the start.
            bool handoff;
            try
            {
                handoff = !skipUpdateCheck && AutoUpdate.CheckBeforeLaunch(workspace);
            }
            catch (Exception ex)
            {
                SetState(LauncherState.Error, "Güncelleme kontrol edilemedi: " + ex.Message);
                return;
            }
            if (handoff)
            {
                Close();
                return;
            }
            string directory = Environment.GetEnvironmentVariable("LANDATO_GAME_DIR");
            if (String.IsNullOrEmpty(directory))
            {
                SetState(LauncherState.Error, "Oyun klasörü ayarlı değil (LANDATO_GAME_DIR).");
                return;
            }
            string executable = Path.Combine(directory, "landato.exe");
            if (!File.Exists(executable))
            {
                SetState(LauncherState.Error, "Oyun bulunamadı: " + executable);
                return;
            }
            Process process = new Process { StartInfo = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = directory }, EnableRaisingEvents = true };
            process.Exited += delegate
            {
                if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)delegate { GameExited(process); });
            };
            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                process.Dispose();
                SetState(LauncherState.Error, "Oyun başlatılamadı: " + ex.Message);
                return;
            }
            game = process;
            SetState(LauncherState.Running, "Oyun çalışıyor.");
        }

        private void StopGame()
        {
            SetState(LauncherState.Stopping, "Oyun kapatılıyor…");
            try
            {
                game.Kill();
            }
            catch (InvalidOperationException)
            {
                // The game ended on its own meanwhile; its exit brings Idle.
            }
        }

        private void GameExited(Process process)
        {
            if (process != game) return;
            game = null;
            process.Dispose();
            SetState(LauncherState.Idle, "Oyun kapalı.");
        }
    }
}
