// Stand-in for Microsoft.SPOT.IO VolumeInfo: the volume \SD is the folder /SD of this machine; its
// sizes are those of the real file system holding it (statvfs), FlushAll syncs it to disk.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.SPOT.IO
{
    public class VolumeInfo
    {
        private readonly string folder;

        public VolumeInfo(string volumeName)
        {
            RootDirectory = "\\" + volumeName.Trim('\\', '/');
            folder = "/" + volumeName.Trim('\\', '/');
        }

        public string RootDirectory { get; private set; }

        public long TotalSize { get { Statvfs s = Stat(); return (long)(s.f_blocks * s.f_frsize); } }

        public long TotalFreeSpace { get { Statvfs s = Stat(); return (long)(s.f_bavail * s.f_frsize); } }

        public void FlushAll() { sync(); }

        private Statvfs Stat()
        {
            Statvfs s;
            if (statvfs(folder, out s) != 0) throw new IOException("Volume " + RootDirectory + " (" + folder + ") is not there");
            return s;
        }

        // struct statvfs of 64-bit Linux (glibc).
        [StructLayout(LayoutKind.Sequential)]
        private struct Statvfs
        {
            public ulong f_bsize, f_frsize, f_blocks, f_bfree, f_bavail, f_files, f_ffree, f_favail, f_fsid, f_flag, f_namemax;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public int[] f_spare;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int statvfs(string path, out Statvfs buf);

        [DllImport("libc")]
        private static extern void sync();
    }
}
