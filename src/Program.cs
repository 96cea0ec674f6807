/*
 * Starts the desktop app. It forces TLS 1.2, sets up WinForms rendering, and holds a named mutex
 * so a second launch in the same session shows a message and exits. It then resolves the per-user
 * data folder, moving an older folder there first if needed, and passes the folder to the hint
 * helper and the main window.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    internal const string AppName = "OutNet";
    internal const string InstanceMutexName = @"Local\OutNetGeneral";
    internal static readonly bool IsPrivateChatGPTPreview;

    [STAThread]
    private static void Main()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        bool createdNew;
        // The mutex stays held until Application.Run returns, because the using block encloses the
        // whole run.
        using (new Mutex(true, InstanceMutexName, out createdNew))
        {
            if (!createdNew)
            {
                MessageBox.Show("OutNet is already open.", AppName);
                return;
            }

            string dataDir;
            try
            {
                dataDir = PrepareDataDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            }
            catch (IOException)
            {
                MessageBox.Show("OutNet could not move its previous local data. Close other copies of OutNet and try again.", AppName);
                return;
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show("Windows did not allow OutNet to move its previous local data. Check access to your local app data folder.", AppName);
                return;
            }

            using (new ButtonHints(dataDir))
            {
                Application.Run(new AccountsWindow(dataDir));
            }
        }
    }

    internal static string PrepareDataDirectory(string localAppData)
    {
        string dataDir = Path.Combine(localAppData, "Jalnorix", AppName);
        string legacyDir = Path.Combine(localAppData, "OutNet General");
        // The old folder moves only when the new one is absent, so existing data is never
        // overwritten. Directory.Move needs the parent folder to exist, so it is created first.
        if (!Directory.Exists(dataDir) && Directory.Exists(legacyDir))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dataDir));
            Directory.Move(legacyDir, dataDir);
        }
        return dataDir;
    }
}
