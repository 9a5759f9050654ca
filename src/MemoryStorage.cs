/*
 * Builds unique temporary file paths on the root of the first ready fixed FAT32 drive found at
 * construction; no file is created.
 */
using System;
using System.IO;
using System.Linq;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class MemoryStorage : IMemoryStorage
    {
        private readonly string ramDriveLetter;

        public MemoryStorage()
        {
            var driveInfo = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed && d.DriveFormat == "FAT32").FirstOrDefault();
            // When no drive matches, FirstOrDefault returns null and reading Name throws, so
            // construction fails.
            ramDriveLetter = driveInfo.Name;
        }

        public string GetInMemoryTemporaryFilePath(string fileExtension)
        {
            string fileName = string.Format("{0}.{1}", Guid.NewGuid(), fileExtension);
            string filePath = Path.Combine(ramDriveLetter, fileName);
            return filePath;
        }
    }
}
