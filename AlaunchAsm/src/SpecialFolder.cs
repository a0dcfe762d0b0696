/*
 * Wraps the shell's SHGetSpecialFolderPath to turn a folder id into a filesystem path, throwing
 * when the call reports failure.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace AlaunchAsm
{
    public class SpecialFolder
    {
        [DllImport("Shell32.dll", EntryPoint = "SHGetSpecialFolderPath")]
        private static extern bool SHGetSpecialFolderPath(IntPtr owner,
            System.Text.StringBuilder path, int folder, bool create);

        public static string GetSpecialFolder(SpecialFolders specialFolderId)
        {
            // 260 is the Windows MAX_PATH, the buffer size this API expects.
            StringBuilder path = new StringBuilder(260);
            // create is false, so a folder that does not exist is not made, and the call fails
            // instead.
            bool getResult = SHGetSpecialFolderPath(IntPtr.Zero, path, (int)specialFolderId, false);
            if (!getResult)
            {
                throw new Exception("SHGetSpecialFolderPath() failed");
            }
            return path.ToString();
        }
    }

    /// <summary>
    /// Shell special folder ids (CSIDL values).
    /// </summary>
    public enum SpecialFolders
    {
        Personal = 0x0005
    }
}
