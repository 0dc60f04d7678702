/*
 * Opens a folder in Windows Explorer by starting explorer.exe with the given path as its argument,
 * without waiting for it to exit.
 */
using System.Diagnostics;

namespace Power_Quality_Analyser
{
    public class FolderOpener
    {
        public static void OpenFolder(string folderPath)
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = folderPath
            };
            Process.Start(psi);
        }
    }
}
