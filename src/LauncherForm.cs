/*
 * Drives the engine from a small window that shows the installed and offered versions, the release
 * notes and download progress. Every button action goes through Run. Run creates the cancellation
 * source, shows a busy message and replaces the final message with a cancellation or error text.
 * It then calls Display, which derives every button state from running, offered and Installed.
 * While running is set, only Cancel is enabled, so jobs never overlap.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxlaLix.Launcher {
    sealed class LauncherForm : Form {
        readonly LauncherEngine engine;
        readonly Label status = new Label { Dock = DockStyle.Top, Height = 60 };
        readonly TextBox notes = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Bottom };
        readonly Button update = new Button { Text = "Atualizar" }, cancel = new Button { Text = "Cancelar" }, play = new Button { Text = "Jogar" };
        CancellationTokenSource running;
        Release offered;

        /// <summary>
        /// Progress is shown as bytes * 100 / offered.Bytes, so 512 of 2048 bytes shows 25.
        /// </summary>
        internal LauncherForm(LauncherEngine engine) {
            this.engine = engine;
            Text = "IxlaLix: Tactics"; ClientSize = new Size(480, 320);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
            buttons.Controls.AddRange(new Control[] { update, cancel, play });
            Controls.AddRange(new Control[] { notes, progress, buttons, status });
            Load += async (sender, e) => await Run(async token => { offered = await engine.Check(token); notes.Text = offered.Notes; }, "Procurando a versão oficial...", "");
            // OfficialSource reports progress off the UI thread, so it is marshalled here.
            update.Click += async (sender, e) => await Run(token => engine.Install(offered, bytes => BeginInvoke((Action)(() => progress.Value = (int)(bytes * 100 / offered.Bytes))), token), "Baixando...", "Versão instalada.");
            cancel.Click += (sender, e) => running.Cancel();
            // Play runs on the thread pool rather than the UI thread.
            play.Click += async (sender, e) => await Run(token => Task.Run(() => engine.Play()), "Iniciando o jogo...", "");
        }

        async Task Run(Func<CancellationToken, Task> job, string busy, string done) {
            running = new CancellationTokenSource();
            Display(busy);
            // After Cancel, any exception is reported as a cancellation, whatever its type.
            try { await job(running.Token); } catch (Exception exception) { done = running.IsCancellationRequested ? "Cancelado. A versão instalada foi preservada." : exception.Message; }
            // running is cleared before Display so the buttons are computed as idle.
            running.Dispose(); running = null;
            Display(done);
        }

        void Display(string message) {
            status.Text = "Instalada: " + (engine.Installed == null ? "nenhuma" : engine.Installed.Version) + "\r\nOficial: " + (offered == null ? "desconhecida" : offered.Version) + "\r\n" + message;
            // Check accepts a release equal to the installed one, but Update is offered only for a
            // strictly higher sequence.
            update.Enabled = running == null && offered != null && (engine.Installed == null || offered.Sequence > engine.Installed.Sequence);
            cancel.Enabled = running != null;
            play.Enabled = running == null && engine.Installed != null;
        }
    }
}
