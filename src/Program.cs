/*
 * Opens the library window with only one copy allowed per user session, using a named mutex, or
 * runs the update self-test when asked. Any exception ends with exit code 1.
 */
namespace NorviDex;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            if (args.Contains("--self-test-updates"))
            {
                WindowsUpdates.SelfTest();
                return 0;
            }
            // The first process creates the mutex and owns it. Later processes get isFirstInstance
            // false and exit.
            using var mutex = new Mutex(true, "Local\\NorviDex.OwnerConsole", out var isFirstInstance);
            if (!isFirstInstance)
            {
                MessageBox.Show("NorviDex is already open. Look for its library window in the taskbar.", "NorviDex");
                return 0;
            }
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new LibraryWindow());
            }
            finally
            {
                // Runs even if the window throws, so this thread gives up the mutex before it is
                // disposed.
                mutex.ReleaseMutex();
            }
            return 0;
        }
        catch (Exception ex)
        {
            // In self-test mode a failure shows no dialog and reports only the exit code.
            if (!args.Contains("--self-test-updates"))
                MessageBox.Show("NorviDex could not open. " + ex.Message, "NorviDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
