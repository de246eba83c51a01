using System.IO;
using System.Threading;

namespace Model
{
    /// <summary>
    /// The job number, counting up across jobs and restarts.
    /// </summary>
    public static class SerialNumber
    {
        private static string FilePath => Path.Combine(Paths.DataDirectory, "serialnumber.txt");

        public static long GetSerialNumber()
        {
            long serialNumber = 0;
            using (var mutex = new Mutex(false, @"Global\com.printdistributor.serialnumber"))
                mutex.Do(() =>
                {
                    if (File.Exists(FilePath))
                        long.TryParse(File.ReadAllText(FilePath).Trim(), out serialNumber);
                    serialNumber++;
                    File.WriteAllText(FilePath, serialNumber.ToString());
                });
            return serialNumber;
        }
    }
}
