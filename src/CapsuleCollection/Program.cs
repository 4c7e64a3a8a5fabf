/*
 * Sets up styles and a UI synchronization context shared with background threads, allows one
 * instance per machine through a global mutex, shows a three-second splash, then runs the tray
 * context until Exit.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CapsuleCollection
{
    internal static class Program
    {
        private static Mutex? _appMutex;
        private const string MutexName = "Global\\CapsuleCollection_Mutex";

        // Public static field so background threads can reference the UI thread
        public static SynchronizationContext? UIContext;

        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();

            // Capture the UI thread context for background threads to use later
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            UIContext = SynchronizationContext.Current;

            // A second instance finds the name taken and returns without any UI.
            _appMutex = new Mutex(true, MutexName, out bool createdNew);
            if (!createdNew)
            {
                return;
            }

            string splashPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "splash.png");
            
            using (SplashForm splash = new SplashForm(splashPath, 3000))
            {
                // Blocks until the splash timer closes it.
                splash.ShowDialog();
            }

            Application.Run(new CapsuleContext());

            // Keeps the mutex reachable until Application.Run returns, so collection cannot
            // release the name early.
            GC.KeepAlive(_appMutex);
        }
    }
}
