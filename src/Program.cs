/*
 * Starts the program: sets up Windows Forms and runs the main window until it closes.
 */
namespace EasySyncFiles;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Form1());
    }
}
