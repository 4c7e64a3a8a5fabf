using System.Windows.Forms;

namespace CapsuleCollection
{
    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            // Must run before any form or control is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
#if NETCOREAPP
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        }
    }
}
