/*
 * Keeps a single running tray instance. A named mutex marks the running copy, and a named
 * auto-reset event lets a newer launch ask it to quit. A new launch that cannot take the mutex
 * signals the event and waits up to three seconds. In the running copy, a watcher thread waiting
 * on that event closes the app, Application.Run returns, and the mutex is released for the
 * newcomer.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace MantraKey
{
    internal static class Program
    {
        private const string MutexName = @"Local\MantraKey_Instance";
        private const string QuitEventName = @"Local\MantraKey_Quit";

        [STAThread]
        static void Main()
        {
            // A second run asks the running one to quit, then waits to take over.
            var quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEventName);
            var single = new Mutex(false, MutexName);
            bool gotIt;
            try
            {
                gotIt = single.WaitOne(0);
                if (!gotIt)
                {
                    quit.Set();
                    gotIt = single.WaitOne(3000);
                }
            }
            catch (AbandonedMutexException)
            {
                // The previous owner ended without releasing the mutex; ownership still passes to
                // this thread.
                gotIt = true;
            }
            if (!gotIt) return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            DebugLog.Init();
            Settings.MigrateOld();

            using (var app = new App())
            {
                var watcher = new Thread(() =>
                {
                    quit.WaitOne();
                    app.ExitFromOtherThread();
                })
                { IsBackground = true };
                watcher.Start();
                Application.Run(app);
            }
            // Reached only after Application.Run ends; releasing here lets a launch that is
            // waiting take over.
            single.ReleaseMutex();
        }
    }
}
