/*
 * Runs UpdateApplication.exe as a whole program under mono against a scratch install folder and
 * checks what it does from start to end. The build output is copied there, then an old BLL.dll,
 * two .pdb files and the archive rxyupdatepkg_2.zip are placed beside it. ProjectCost.exe is
 * started first, and the test waits for its start file so that the updater finds it running.
 * Afterwards the test expects that process stopped, the archive unpacked with its escaping entry
 * skipped, BLL.pdb deleted while Model.pdb stays, and a second start recorded.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace UpdateApplication.Tests
{
    public class UpdateRunTests
    {
        [Fact]
        public void Update_StopsProjectCost_Unpacks_DeletesPdb_Restarts()
        {
            // A GUID-named folder under the temp path keeps repeated or parallel runs from sharing
            // files.
            string root = Path.Combine(Path.GetTempPath(), "ua-" + Guid.NewGuid().ToString("N"));
            string install = Path.Combine(root, "install");
            Directory.CreateDirectory(install);
            // The build output, the ProjectCost stand-in among it.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(install, Path.GetFileName(file)));
            }
            // Only BLL.pdb is expected to be gone afterwards, so this pair shows which .pdb files
            // the updater removes.
            File.WriteAllText(Path.Combine(install, "BLL.pdb"), "pdb");
            File.WriteAllText(Path.Combine(install, "Model.pdb"), "pdb");
            File.WriteAllText(Path.Combine(install, "BLL.dll"), "old");
            Form1Tests.MakeZip(Path.Combine(install, "rxyupdatepkg_2.zip"), null,
                "BLL.dll", "new", "sub/Help.txt", "help", "../escaped.dll", "out");
            string starts = Path.Combine(install, "ProjectCost.starts");

            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(install, "ProjectCost.exe"));
            info.WorkingDirectory = install;
            info.UseShellExecute = false;
            Process old = Process.Start(info);
            // Polls every 50 ms, with no timeout, until the first start has been recorded.
            while (!File.Exists(starts))
            {
                System.Threading.Thread.Sleep(50);
            }

            try
            {
                info = new ProcessStartInfo("mono", "UpdateApplication.exe");
                info.WorkingDirectory = install;
                info.UseShellExecute = false;
                // MONO_IOMAP=all makes mono match file paths case-insensitively and accept
                // backslash separators.
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (Process updater = Process.Start(info))
                {
                    // Waits up to 60 s; a hung updater is killed before the assertion fails, so it
                    // doesn't linger.
                    bool exited = updater.WaitForExit(60000);
                    if (!exited)
                    {
                        updater.Kill();
                    }
                    Assert.True(exited, "the updater did not exit");
                }

                // The old process gets 5 s to exit, because the updater is expected to have
                // stopped it.
                Assert.True(old.WaitForExit(5000), "the running ProjectCost was not stopped");
                Assert.Equal("new", File.ReadAllText(Path.Combine(install, "BLL.dll")));
                Assert.Equal("help", File.ReadAllText(Path.Combine(install, "sub", "Help.txt")));
                Assert.False(File.Exists(Path.Combine(root, "escaped.dll")));
                Assert.False(File.Exists(Path.Combine(install, "BLL.pdb")));
                Assert.True(File.Exists(Path.Combine(install, "Model.pdb")));
                // The stand-in notes each start in its working folder: a second line is the restart.
                string[] pids = File.ReadAllLines(starts);
                Assert.Equal(2, pids.Length);
            }
            finally
            {
                // A stand-in left running would hold the test run's output open.
                foreach (string pid in File.ReadAllLines(starts))
                {
                    try
                    {
                        // Kills each recorded pid; an unparsable line or a process that has
                        // already gone throws, and the empty catch ignores it.
                        Process.GetProcessById(int.Parse(pid)).Kill();
                    }
                    catch
                    { }
                }
                Directory.Delete(root, true);
            }
        }
    }
}
