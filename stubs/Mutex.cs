// Stand-in, off Windows, for the machine-wide named System.Threading.Mutex that keeps the program to
// a single instance: Mono keeps named mutexes inside one process, so a second copy would not see the
// first. This one holds flock(2) on a file named after the mutex in the temp folder while the
// process lives (the system frees it when the process ends). Only the members Program calls.
using System.IO;
using System.Runtime.InteropServices;

namespace System.Threading
{
    internal sealed class Mutex
    {
        private const int O_RDWR = 2, O_CREAT = 0x40, LOCK_EX = 2, LOCK_NB = 4, LOCK_UN = 8;

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags, int mode);

        [DllImport("libc", SetLastError = true)]
        private static extern int flock(int fd, int operation);

        private readonly int fd;

        public Mutex(bool initiallyOwned, string name, out bool createdNew)
        {
            fd = open(Path.Combine(Path.GetTempPath(), name.Replace('\\', '_') + ".lock"), O_RDWR | O_CREAT, 438);
            createdNew = fd >= 0 && flock(fd, LOCK_EX | LOCK_NB) == 0;
        }

        public void ReleaseMutex()
        {
            flock(fd, LOCK_UN);
        }
    }
}
