using System.IO;
using UnityEngine;

namespace Raldania.Common.Hardware
{
    public static class HardwareManager
    {
        public static class DeviceInfo
        {
            public static string GetPhoneImei()
            {
                return SystemInfo.deviceUniqueIdentifier;
            }

            // Hands the package to the system's installer.
            public static void InstallApp(string path)
            {
                Application.OpenURL("file://" + path);
            }
        }

        public static class DiskInfo
        {
            // Free space, in MB, of the disk that holds the persistent path.
            public static long GetFreeDiskspace()
            {
                string path = Path.GetFullPath(global::Common.PersistentPath.persistentDataPath);
                return new DriveInfo(Path.GetPathRoot(path)).AvailableFreeSpace / (1024 * 1024);
            }
        }
    }
}
