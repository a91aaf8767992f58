/*
 * Exercises Form1's loading of login data from SQLite and its several ways of unpacking update
 * archives. Each test works only on files it builds itself under a fresh temporary root. MakeZip
 * writes the archives that the unpack tests feed in, and Read checks what landed under dir. The
 * constructor creates root but not dir, so the unpack methods are relied on to create the target,
 * except where a test creates it first. Dispose deletes the whole root tree after each test.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using Xunit;

namespace UpdateApplication.Tests
{
    public class Form1Tests : IDisposable
    {
        // Each test works in a folder of its own; dir is where archives are unpacked.
        readonly string root = Path.Combine(Path.GetTempPath(), "ua-" + Guid.NewGuid().ToString("N"));
        readonly string dir;
        /// <summary>
        /// xUnit builds a new instance of the class for each Fact, so every test gets its own
        /// Form1, which Dispose releases.
        /// </summary>
        readonly Form1 form = new Form1();

        public Form1Tests()
        {
            dir = Path.Combine(root, "out");
            // Only root is created here; dir is left absent so that the methods under test must
            // create it.
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            form.Dispose();
            // The recursive delete removes every archive, database and extracted file the test
            // wrote.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Writes a zip of name/content pairs; a name ending in / is a directory entry.
        /// </summary>
        internal static string MakeZip(string path, string password, params string[] entries)
        {
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                // A null password writes an unencrypted archive, and a non-null one makes
                // SharpZipLib encrypt each entry that follows.
                zip.Password = password;
                // Entries come in pairs of name then content, so i steps by two and entries must
                // hold an even count.
                for (int i = 0; i < entries.Length; i += 2)
                {
                    zip.PutNextEntry(new ZipEntry(entries[i]));
                    // A directory entry is paired with an empty string, so no bytes are written
                    // for it.
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(entries[i + 1]);
                    zip.Write(data, 0, data.Length);
                }
            }
            return path;
        }

        /// <summary>
        /// Reads a file by its path relative to dir, the extraction target.
        /// </summary>
        string Read(string relative)
        {
            return File.ReadAllText(Path.Combine(dir, relative));
        }

        [Fact]
        public void GetLogin_ReadsDekmcAndTrimmedProvince()
        {
            string db = Path.Combine(root, "login.db");
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + db))
            {
                conn.Open();
                // The rows of dekmc come back through dbf, and the mc column of Wat supplies the
                // province.
                SQLiteCommand cmd = new SQLiteCommand("create table dekmc (bh text, mc text); create table Wat (mc text)", conn);
                cmd.ExecuteNonQuery();
                cmd = new SQLiteCommand("insert into dekmc values (@bh, @mc)", conn);
                cmd.Parameters.AddWithValue("@bh", "01");
                cmd.Parameters.AddWithValue("@mc", "Quota A");
                cmd.ExecuteNonQuery();
                // Reusing the command with only @bh changed inserts a second row, so dekmc holds
                // 01 and 02, both with the same mc.
                cmd.Parameters["@bh"].Value = "02";
                cmd.ExecuteNonQuery();
                cmd = new SQLiteCommand("insert into Wat values (@mc)", conn);
                cmd.Parameters.AddWithValue("@mc", "  Hebei  ");
                cmd.ExecuteNonQuery();
            }
            DataTable dbf = new DataTable();
            string province = "00";
            // dbf and province are passed by ref; the test expects dbf filled in insertion order
            // and province replaced by the trimmed Wat value.
            form.GetLogin("Data Source=" + db, ref dbf, ref province);
            Assert.Equal(2, dbf.Rows.Count);
            Assert.Equal("02", dbf.Rows[1]["bh"]);
            Assert.Equal("Hebei", province);

            // Without Wat the second query fails, and Province stays as it was.
            string noWat = Path.Combine(root, "nowat.db");
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + noWat))
            {
                conn.Open();
                // This database has a dekmc table but no Wat table.
                new SQLiteCommand("create table dekmc (bh text)", conn).ExecuteNonQuery();
            }
            province = "00";
            form.GetLogin("Data Source=" + noWat, ref dbf, ref province);
            Assert.Equal("00", province);
        }

        [Fact]
        public void DeCompressFile_ExtractsWithItsPassword_FailsOnDamagedEntry()
        {
            // The archive is encrypted, yet DeCompressFile gets only the archive and the target,
            // so it has to supply the matching password itself.
            string zip = MakeZip(Path.Combine(root, "p.zip"), "<zip-password>", "a.txt", "one", "sub/", "", "sub/b.dll", "two");
            Assert.True(form.DeCompressFile(zip, dir));
            Assert.Equal("one", Read("a.txt"));
            Assert.Equal("two", Read("sub/b.dll"));

            // A damaged entry (here its CRC, at byte 14 of its header) fails the read, and so the call.
            zip = MakeZip(Path.Combine(root, "q.zip"), null, "a.txt", "one");
            byte[] bytes = File.ReadAllBytes(zip);
            // XOR with 0xFF flips every bit of that byte, so the stored CRC can no longer match
            // the data.
            bytes[14] ^= 0xFF;
            File.WriteAllBytes(zip, bytes);
            Assert.False(form.unzipDirectory(zip, dir, "", null));
        }

        [Fact]
        public void UnZip_WritesFoldersAndFiles_SkipsEscapes_FailsOnMissingOrWrongPassword()
        {
            // If its path were followed, the ../x.dll entry would land in root, beside dir; new/
            // has no directory entry, so UnZip must create new itself for c.txt.
            string zip = MakeZip(Path.Combine(root, "u.zip"), "pw", "sub/", "", "sub/a.txt", "one", "b.txt", "two", "../x.dll", "out", "new/c.txt", "three");
            Assert.True(form.UnZip(zip, dir, "pw"));
            Assert.True(Directory.Exists(Path.Combine(dir, "sub")));
            Assert.Equal("one", Read("sub/a.txt"));
            Assert.Equal("two", Read("b.txt"));
            Assert.Equal("three", Read("new/c.txt"));
            // Checking root, the parent of dir, confirms that the escaping entry was skipped
            // rather than written outside dir.
            Assert.False(File.Exists(Path.Combine(root, "x.dll")));

            Assert.False(form.UnZip(Path.Combine(root, "missing.zip"), dir, "pw"));
            // With a fresh target, the false result for a wrong password can't be confused with
            // files left by the earlier extraction.
            Assert.False(form.UnZip(zip, Path.Combine(root, "wrong"), "bad"));
        }

        [Fact]
        public void unZipFile_WritesSubfolders_SkipsEscapes_FailsOnNonZipOrLockedLibrary()
        {
            // Unlike the other unpack tests, unZipFile is handed a target folder that already
            // exists.
            Directory.CreateDirectory(dir);
            // sub/b.txt has no directory entry of its own, so sub must be created from the file's
            // path.
            string zip = MakeZip(Path.Combine(root, "f.zip"), null, "a.txt", "one", "sub/b.txt", "two", "../x.dll", "out");
            Assert.True(form.unZipFile(zip, dir));
            Assert.Equal("one", Read("a.txt"));
            Assert.Equal("two", Read("sub/b.txt"));
            Assert.False(File.Exists(Path.Combine(root, "x.dll")));

            string text = Path.Combine(root, "text.zip");
            File.WriteAllText(text, "not a zip archive");
            Assert.False(form.unZipFile(text, dir));

            // A main library that is still held open can't be replaced: the update fails.
            using (File.Open(Path.Combine(dir, "BLL.dll"), FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // FileShare.None on the open handle blocks any other open of BLL.dll, so writing
                // the archive's BLL.dll over it fails while the using block lasts.
                zip = MakeZip(Path.Combine(root, "g.zip"), null, "BLL.dll", "new");
                Assert.False(form.unZipFile(zip, dir));
            }
        }

        [Fact]
        public void UnRAR_HandsTheArchiveToTheRegisteredProgram()
        {
            // The stand-in in the checkout's stubs/, above the test build's folder.
            DirectoryInfo up = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up the parent folders; if no ancestor holds the script, Parent eventually
            // returns null and the next FullName throws.
            while (!File.Exists(Path.Combine(up.FullName, "stubs", "WinRAR.sh")))
            {
                up = up.Parent;
            }
            string stub = Path.Combine(up.FullName, "stubs", "WinRAR.sh");
            string key = @"Applications\WinRAR.exe\shell\open\command";
            using (RegistryKey rk = Registry.ClassesRoot.CreateSubKey(key))
            {
                // The default value is the command line: the quoted script path, then a quoted %1
                // placeholder for the archive.
                rk.SetValue("", "\"" + stub + "\" \"%1\"");
            }
            try
            {
                // The space in the name checks that the archive path reaches the program as a
                // single argument.
                string zip = MakeZip(Path.Combine(root, "r 1.zip"), null, "a.txt", "one", "sub/b.txt", "two");
                Assert.True(form.UnRAR(dir, root, zip));
                Assert.Equal("one", Read("a.txt"));
                Assert.Equal("two", Read("sub/b.txt"));

                // WinRAR refuses what isn't an archive, and the call fails.
                string text = Path.Combine(root, "text.zip");
                File.WriteAllText(text, "not an archive");
                Assert.False(form.UnRAR(dir, root, text));
            }
            finally
            {
                // Removing the key in finally keeps the registration from outliving the test, even
                // when an assertion fails.
                Registry.ClassesRoot.DeleteSubKeyTree(@"Applications\WinRAR.exe");
                // Mono saves a changed key 3 s later, on a timer; one that fires while the
                // runner unloads the tests hangs it, so the test outlasts the timers.
                System.Threading.Thread.Sleep(3500);
            }
        }
    }
}
