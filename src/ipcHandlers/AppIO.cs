/*
 * COM-visible helper that the web view script calls for file access confined to two roots, the app
 * data folder and the user data folder, with each method taking a relative path. Every path method
 * first rejects any path that contains two dots or is rooted, then combines it with its root. A
 * rejection answers false, the text Invalid path, or nothing at all, depending on the method. Two
 * further methods open either folder in the shell, and the file-picker pair hand back the chosen
 * path or a URL for it.
 */
using AlveVik;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;


namespace ipcHandlers
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class AppIO
    {
        public bool directoryExists(string path) 
        {
            // The check is textual, so a harmless name such as a..b.txt is also refused; a rooted
            // path is refused because Path.Combine would otherwise drop the root folder and use
            // the given path as is.
            if (path.Contains("..") || Path.IsPathRooted(path))
            {
                return false;
            }
            return Directory.Exists(Path.Combine(AppGlobals.AppDataPath, path));
            
        }

        public bool directoryExistsUserData(string path) 
        {
            if (path.Contains("..") || Path.IsPathRooted(path))
            {
                return false;
            }
            return Directory.Exists(Path.Combine(AppGlobals.AppDataUserData, path));
        }

        public bool fileExists(string path) 
        {
            if (path.Contains("..") || Path.IsPathRooted(path))
            {
                return false;
            }
            return File.Exists(Path.Combine(AppGlobals.AppDataPath, path));
        }

        public bool fileExistsUserData(string path) 
        {
            if (path.Contains("..") || Path.IsPathRooted(path))
            {
                return false;
            }
            return File.Exists(Path.Combine(AppGlobals.AppDataUserData, path));
        }

        public string readFile(string path) 
        {
            if (path.Contains("..") || Path.IsPathRooted(path))
            {
                return "Invalid path";
            }

            string fullpath = Path.Combine(AppGlobals.AppDataPath, path);

            // A missing file returns the four-letter string null rather than a null reference, so
            // a file whose content is exactly that text reads the same as a missing one.
            if (!File.Exists(fullpath))
            {
                return "null";
            }
            else
            {
                return File.ReadAllText(fullpath);
            }
        }

        public string readFileUserData(string path) 
        {
            if (path.Contains("..") || Path.IsPathRooted(path))
            {
                return "Invalid path";
            }

            string fullpath = Path.Combine(AppGlobals.AppDataUserData, path);

            if (!File.Exists(fullpath))
            {
                return "null";
            }
            else
            {
                return File.ReadAllText(fullpath);
            }
        }

        public void writeFile(string path, string data) 
        {
            if( path.Contains("..") || Path.IsPathRooted(path))
            {
                return;
            }
            
            // WriteAllText creates or overwrites the file but does not create missing folders
            // along the path.
            File.WriteAllText(Path.Combine(AppGlobals.AppDataPath, path), data);
        }

        public void writeFileUserData(string path, string data) 
        {
            if (path.Contains("..") || Path.IsPathRooted(path))
            {
                return;
            }
            
            File.WriteAllText(Path.Combine(AppGlobals.AppDataUserData, path), data);
        }

        // open AppData folder
        public void OpenAppDataFolder() 
        {
            Process.Start(new ProcessStartInfo() { FileName = AppGlobals.AppDataPath, UseShellExecute = true });
        }

        // open UserData folder
        public void OpenUserDataFolder() 
        {
            Process.Start(new ProcessStartInfo() { FileName = AppGlobals.AppDataUserData, UseShellExecute = true });
        }

        public string GetFilePathDialog() 
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "All Files|*.*";
            if (openFileDialog.ShowDialog() == true)
            {
                return openFileDialog.FileName;
            }
            else
            {
                // Cancelling the picker also yields the string null, which GetFilePathDialogURL
                // checks for.
                return "null";
            }
        }

        public string GetFilePathDialogURL() 
        {
            string path = GetFilePathDialog();
            if (path == "null")
            {
                return "null";
            }
            return "file://" + path;
        }

    }
}
