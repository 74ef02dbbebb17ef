/*
 * Runs the launcher window once per user session: it checks for 64-bit Windows, builds the
 * channel's install path under local application data, and wires the official source into the
 * engine and form. Any exception from setup or the message loop is shown in a message box.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace IxlaLix.Launcher {
    static class LauncherProgram {
        [STAThread]
        public static void Main() {
            bool created;
            // The mutex is created already owned, so a second instance in the same session gets
            // created as false and exits.
            using (Mutex mutex = new Mutex(true, @"Local\IxlaLix.Tactics.Launcher.stable", out created)) {
                if (!created) { MessageBox.Show("O launcher já está aberto.", "IxlaLix: Tactics"); return; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try {
                    if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("Esta Alpha exige Windows de 64 bits.");
                    string installation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxlaLixTacticsLauncher", LauncherConfiguration.Channel);
                    using (OfficialSource source = new OfficialSource(LauncherConfiguration.Channel))
                    using (LauncherForm form = new LauncherForm(new LauncherEngine(installation, LauncherConfiguration.Channel, LauncherConfiguration.PublicKey, source, null)))
                        Application.Run(form);
                } catch (Exception exception) { MessageBox.Show(exception.Message, "IxlaLix: Tactics", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); }
                // Reached after the window closes or after an error is shown, so ownership is
                // released before disposal.
                mutex.ReleaseMutex();
            }
        }
    }
}
