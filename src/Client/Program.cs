/*
 * Starts the Windows Forms client: reads command-line flags, optionally waits for a process being
 * replaced, allows one instance per session through a named mutex, then loads settings and runs
 * the main form. The using declaration keeps the mutex owned for all of Main, so a later launch is
 * refused until the message loop ends. A --server value overrides the stored server URL after
 * normalization, and --pwd reaches the main form as given.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using LorviNex.Client.UI;
using LorviNex.Client.Config;
using LorviNex.Shared;

namespace LorviNex.Client
{
    internal static class Program
    {
        private const string SingleInstanceMutexName = @"Local\LorviNex_Client_SingleInstance_v1";

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string? pwd = null;
            string? serverOverride = null;
            int replaceHostPid = 0;

            if (args != null)
            {
                // The bound stops one short so every flag has a following value, which means a
                // flag given as the last argument is ignored. A repeated flag keeps its last
                // value, and an unparsable pid leaves replaceHostPid at 0.
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (args[i].Equals("--pwd", StringComparison.OrdinalIgnoreCase)) pwd = args[i + 1];
                    else if (args[i].Equals("--server", StringComparison.OrdinalIgnoreCase)) serverOverride = args[i + 1];
                    else if (args[i].Equals("--replace-pid", StringComparison.OrdinalIgnoreCase)) int.TryParse(args[i + 1], out replaceHostPid);
                }
            }

            if (replaceHostPid > 0)
            {
                // Waits at most 4 seconds for the process being replaced, so it can release the
                // mutex first; a missing or inaccessible pid throws and is ignored.
                try
                {
                    using var waitHost = Process.GetProcessById(replaceHostPid);
                    waitHost.WaitForExit(4000);
                }
                catch { /* zaten çıkmış veya erişilemeyen süreç */ }
            }

            using var singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
            if (!createdNew)
            {
                // When another process owns the mutex, it gets 1.5 more seconds to release it. An
                // abandoned mutex means that owner ended without releasing it, and ownership
                // passes to this process anyway.
                var acquiredReplacement = false;
                try
                {
                    acquiredReplacement = singleInstanceMutex.WaitOne(millisecondsTimeout: 1500, exitContext: false);
                }
                catch (AbandonedMutexException)
                {
                    acquiredReplacement = true;
                }

                if (!acquiredReplacement)
                {
                    MessageBox.Show(
                        "LorviNex Müşteri Destek uygulaması zaten çalışıyor.\n\n" +
                        "Lütfen görev çubuğundaki açık pencereyi kullanın.",
                        "LorviNex",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
            }

            var settings = ClientSettings.Load();

            if (!string.IsNullOrWhiteSpace(serverOverride))
            {
                settings.ServerUrl = ProtocolConstants.NormalizeServerUrl(serverOverride);
            }

            Application.Run(new MainForm(settings, pwd));
        }
    }
}
