/*
 * Turns on visual styles and GDI-based text rendering as application-wide Windows Forms defaults.
 */
namespace TELLETRA {
    internal static class ApplicationConfiguration {
        public static void Initialize() {
            System.Windows.Forms.Application.EnableVisualStyles();
            // Must run before the first window is created, or it throws InvalidOperationException.
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
