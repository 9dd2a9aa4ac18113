using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class FileCommandsTests
    {
        /// <summary>
        /// This is one name per process, shared by both tests in the class; the first test removes
        /// the folder and the second creates it again.
        /// </summary>
        private static readonly string Folder = "fc" + Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void FileCommandsOnTheConsole()
        {
            try
            {
                // This file is written before the program starts; the later "scan \SD" is expected
                // to print its two lines on the program output.
                using (var cpf = new Cpf(dir => File.WriteAllText(Path.Combine(dir, "2011-6-1T0-0-34.eng"), "first line\nsecond line\n")))
                {
                    Assert.Contains("\\SD\r\n", cpf.Command("pwd"));
                    Assert.Contains("Directory successfully created at ", cpf.Command("mkdir " + Folder));
                    Assert.Contains("Changed working directory to \\SD\\" + Folder, cpf.Command("cd " + Folder));
                    Assert.Contains("Touch: \\SD\\" + Folder + "\\a.txt", cpf.Command("touch \\SD\\" + Folder + "\\a.txt"));
                    // touch writes the 9 bytes "TEST FILE", which gives the "9 B" sizes checked
                    // below.
                    Assert.Equal("TEST FILE", File.ReadAllText("/SD/" + Folder + "/a.txt"));
                    // The 2500 bytes are written from the host side to check the KB figure in dir.
                    File.WriteAllBytes("/SD/" + Folder + "/big.bin", new byte[2500]);
                    Assert.Contains("1 File(s) copied.", cpf.Command("cp a.txt b.txt"));
                    Assert.Contains("1 File(s) moved.", cpf.Command("mv b.txt \\SD\\" + Folder + "\\c.txt"));
                    string dir = cpf.Command("dir \\SD\\" + Folder);
                    // 9 bytes of "TEST FILE"; 2500 bytes in whole KB of 1000 bytes
                    Assert.Contains("Files in \\SD\\" + Folder, dir);
                    Assert.Contains("\ta.txt\t9 B\r\n", dir);
                    Assert.Contains("\tc.txt\t9 B\r\n", dir);
                    Assert.Contains("\tbig.bin\t2 KB\r\n", dir);
                    Assert.DoesNotContain("b.txt", dir);
                    Assert.Contains("Directories in \\SD\\" + Folder, dir);
                    Assert.Contains("File(s) deleted.", cpf.Command("rm c.txt"));
                    // rm * empties the folder but keeps it for the checks that follow.
                    Assert.Contains("Deleting: ", cpf.Command("rm *"));
                    Assert.Empty(Directory.GetFiles("/SD/" + Folder));
                    Assert.Contains("ERROR: No such directory.", cpf.Command("dir nosuch"));
                    Assert.Contains("ERROR: No such directory.", cpf.Command("cd nosuch"));
                    Assert.Contains("Changed working directory to \\SD", cpf.Command("cd \\SD"));
                    // After cd back to \SD, the folder name resolves relative to \SD again, so it
                    // already exists.
                    Assert.Contains("ERROR: directory already exists.", cpf.Command("mkdir " + Folder));
                    Assert.Contains("ERROR: No such directory.", cpf.Command("scan \\nosuch"));
                    // This is checked before the scan, so the later match can only come from the
                    // scan.
                    Assert.DoesNotContain("first line", cpf.Program.Output);
                    cpf.Command("scan \\SD");
                    Assert.True(cpf.Program.WaitFor("first line"), cpf.Program.Output);
                    Assert.Contains("first line\nsecond line\n", cpf.Program.Output);
                    // Deleting the directory succeeds here because rm * left it empty.
                    Assert.Contains("Directory deleted.", cpf.Command("rm -d " + Folder));
                    Assert.False(Directory.Exists("/SD/" + Folder));
                }
            }
            finally { if (Directory.Exists("/SD/" + Folder)) Directory.Delete("/SD/" + Folder, true); }
        }

        [Fact]
        public void ErrorRepliesKeepTheFilesAsTheyWere()
        {
            // The folder and its files are made from the host before the program starts.
            Directory.CreateDirectory("/SD/" + Folder);
            File.WriteAllText("/SD/" + Folder + "/keep.txt", "kept");
            File.WriteAllText("/SD/" + Folder + "/new.txt", "new");
            try
            {
                using (var cpf = new Cpf())
                {
                    cpf.Command("cd " + Folder);
                    // Without -f, cp and mv refuse an existing target, and the next two asserts
                    // show both files unchanged.
                    Assert.Contains("new.txt:exists, use -f flag to overwrite", cpf.Command("cp keep.txt new.txt"));
                    Assert.Contains("keep.txt:exists, use -f flag to overwrite", cpf.Command("mv new.txt keep.txt"));
                    Assert.Equal("kept", File.ReadAllText("/SD/" + Folder + "/keep.txt"));
                    Assert.Equal("new", File.ReadAllText("/SD/" + Folder + "/new.txt"));
                    Assert.Contains("ERROR: No such source file.", cpf.Command("cp missing.txt other.txt"));
                    Assert.Contains("ERROR: No such source file.", cpf.Command("mv missing.txt other.txt"));
                    Assert.False(File.Exists("/SD/" + Folder + "/other.txt"));
                    Assert.Contains("ERROR: file/dir does not exist", cpf.Command("rm missing.txt"));
                    // The folder still holds files here; the reply is an error, and the finally
                    // block removes the folder.
                    Assert.Contains("ERROR: Directory delete failed.", cpf.Command("rm -d \\SD\\" + Folder));
                    // With -f the copy overwrites, so new.txt now holds "kept".
                    Assert.Contains("1 File(s) copied.", cpf.Command("cp -f keep.txt new.txt"));
                    Assert.Equal("kept", File.ReadAllText("/SD/" + Folder + "/new.txt"));
                }
            }
            finally { Directory.Delete("/SD/" + Folder, true); }
        }
    }
}
