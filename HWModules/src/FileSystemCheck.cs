/*
 * Exercises the SD card under \SD\temp. CheckSDCard writes 10 random bytes, flushes the storage
 * buffers, reads them back and reports whether they match. WriteManyBytes fills a file with
 * repeated 64 KB blocks of random data. Both create the temp directory first when it is absent.
 */
using System;
using System.IO;
using Microsoft.SPOT;

namespace HWModules
{
	/// <summary>
	/// Used to perform the SDCardCheckcopy from Final Mfd
	/// </summary>
	public static class FileSystemCheck
	{
		public static bool CheckSDCard()
		{
            SDStorage storage = SDStorage.Instance;

            if (!Directory.Exists(@"\SD\temp"))
				Directory.CreateDirectory(@"\SD\temp");

            FileStream fs = File.Create(@"\SD\temp\fscheck", 10);
            Random r = new Random();
            byte[] bytesToWrite = new byte[10];
            r.NextBytes(bytesToWrite);
            try { fs.Write(bytesToWrite, 0 ,bytesToWrite.Length); }
            finally { fs.Close(); }
            // Buffered writes are flushed before the file is reopened for the comparison.
            storage.FlushBuffers();
            try
            {
                fs = File.OpenRead(@"\SD\temp\fscheck");
            }
            catch
            {
                // A file that cannot be reopened counts as a failed check.
                return false;
            }
            byte[] bytesToRead = new byte[10];
            fs.Read(bytesToRead, 0, 10);
            fs.Close();
            // If any of the 10 bytes differs, the check fails.
            for (int i = 0; i < 10; i++)
            {
                if (bytesToRead[i] != bytesToWrite[i])
                    return false;
            }
            return true;
		}

        public static void WriteManyBytes(int numwrites)
        {
            SDStorage storage = SDStorage.Instance;

            if (!Directory.Exists(@"\SD\temp"))
                Directory.CreateDirectory(@"\SD\temp");

            // File.Create replaces any earlier blob.
            FileStream fs = File.Create(@"\SD\temp\blob");
            Random r = new Random();
            byte[] bytesToWrite = new byte[65536];
            r.NextBytes(bytesToWrite);
            try
            {
                // The same random block is written numwrites times, so 3 gives 196,608 bytes. Zero
                // or less leaves an empty file.
                for (int i = numwrites; i > 0; i--)
                    fs.Write(bytesToWrite, 0, bytesToWrite.Length);
            }
            finally { fs.Close(); }
        }
    }
}
