/*
 * Runs as a nearly invisible updater. On load it ends matching processes that run from the startup
 * folder, then, on a background thread, finds an update package in that folder, deletes some
 * debug-symbol files, extracts the package over the folder, starts the executable and exits. Only
 * unZipFile is used on that path. The class also holds other extraction helpers, a command runner,
 * a SQLite reader and a registry scan of installed programs. The ZIP helpers share the _size
 * buffer length and use IsInsideFolder to skip entries that resolve outside their target folder,
 * and most errors become message boxes or false results.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;

namespace UpdateApplication
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Default province code. GetLogin can overwrite a string passed to it by ref, such as this
        /// field, with the trimmed first mc value of the Wat table.
        /// </summary>
        public static string Province = "00";
        /// <summary>
        /// Shared table that GetLogin can fill from the dekmc table when passed by ref. Fill adds
        /// rows to whatever the table already holds, so repeated calls accumulate rows.
        /// </summary>
        public static DataTable DBF = new DataTable();
        /// <summary>
        /// Copy buffer size in bytes for unzipDirectory, UnZip and unZipFile.
        /// </summary>
        private int _size = 2048;
        /// <summary>
        /// Holds the background thread that Form1_Load starts to run LoadUpdateFile.
        /// </summary>
        Thread threadDownLoad = null;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs once when the form loads. It ends running copies of the executable first so their
        /// files can be replaced, then hands the update to a background thread so the form's
        /// message loop keeps running.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                //先关闭ProjectCost应用程序再升级
                try
                {
                    // Scans the whole process list ten times in a row and kills each match found
                    // in any pass. Kill returns without waiting for the process to end.
                    for (int t = 0; t < 10; ++t)
                    {
                        Process[] processes = Process.GetProcesses();
                        foreach (Process process in processes)
                        {
                            // A process counts only when its name matches and its main module lies
                            // in this same folder, so copies running from other folders are left
                            // alone. An exception anywhere here ends all remaining passes and is
                            // ignored.
                            if (process.ProcessName == "ProjectCost" && Path.GetDirectoryName(process.MainModule.FileName) == Application.StartupPath)
                            {
                                process.Kill();
                            }
                        }
                    }
                }
                catch
                { }
                // As a background thread it does not keep the process alive on its own.
                // LoadUpdateFile calls Application.Exit itself once it finishes.
                threadDownLoad = new Thread(LoadUpdateFile);
                threadDownLoad.IsBackground = true;
                threadDownLoad.Start();

            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// 解压升级文件包
        /// </summary>
        public void LoadUpdateFile()
        {
            // Picks the package, removes the listed .pdb files, extracts with unZipFile and, on
            // success, starts the executable. On the normal paths it ends by calling
            // Application.Exit.
            try
            {
                // An empty string here means no package has been found yet.
                string packageFileName = "";
                //查询根目录下的升级包，删除pdb
                string[] fileNames = Directory.GetFiles(Application.StartupPath);
                // Only the first match in Directory.GetFiles order is used, and other packages are
                // ignored. Name and extension are lowercased before comparing, so
                // RxyUpdatePkg_7.ZIP matches.
                foreach (string fileName in fileNames)
                {
                    //查询到有压缩包
                    if (Path.GetFileName(fileName).ToLower().StartsWith("rxyupdatepkg_") && Path.GetExtension(fileName).ToLower() == ".zip")
                    {
                        packageFileName = fileName;
                        break;
                    }
                }
                // Deletion runs before the package check, so these four .pdb files are removed
                // even when no package exists. These names are compared case-sensitively.
                foreach (string fileName in fileNames)
                {
                    //查询到有ｐｄｂ文件，删除掉
                    if (Path.GetFileName(fileName) == "BLL.pdb" || Path.GetFileName(fileName) == "DAL.pdb" || Path.GetFileName(fileName) == "DBTools.pdb" || Path.GetFileName(fileName) == "ProjectCost.pdb")
                        File.Delete(fileName);
                }

                // packageFileName keeps its initial value when no package matched.
                if (packageFileName == "")
                {
                    // With no package, the updater shows a notice and exits without touching any
                    // other file.
                    MessageBox.Show("未找到升级包文件,请下载程序安装包文件");
                    Application.Exit();
                    return;
                }

                // Extraction writes over the running folder in place. Files locked by a
                // still-running copy can fail to be written, which unZipFile reports only for its
                // core file names.
                string destDirName = Application.StartupPath;//解压到程序当前根目录
                // r is false when the package can't be opened or read, or when a core library or
                // the executable could not be written.
                bool r = unZipFile(packageFileName, destDirName);
                if (r)
                {
                    try
                    {
                        // Starts the updated executable with the startup folder as its working
                        // directory. A start failure shows the same manual-extraction warning as a
                        // failed extraction.
                        Process app = new Process();
                        ProcessStartInfo info = new ProcessStartInfo();
                        info.FileName = "ProjectCost.exe";
                        info.WindowStyle = ProcessWindowStyle.Normal;
                        info.WorkingDirectory = Application.StartupPath;
                        app.StartInfo = info;
                        app.StartInfo.UseShellExecute = false;
                        app.Start();
                    }
                    catch
                    {

                        MessageBox.Show("升级包解压失败,可以手动解压...请把氿上关掉后运行‘" + Application.StartupPath + "\\UpdateApplication.exe’！！！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    MessageBox.Show("升级包解压失败,可以手动解压...请把氿上关掉后运行‘" + Application.StartupPath + "\\UpdateApplication.exe’！！！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // Exits after either outcome. The outer catch below only warns and does not exit,
                // so after an unexpected exception the form stays open.
                Application.Exit();
            }
            catch (Exception)
            {
                MessageBox.Show("升级包解压失败,可以手动解压...请把氿上关掉后运行‘" + Application.StartupPath + "\\UpdateApplication.exe’！！！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// 执行DOS命令，返回DOS命令的输出
        /// </summary>
        /// <param name="dosCommand">dos命令</param>
        /// <param name="outtime">超时时间(毫秒)，设为0则无超时时间检验</param>
        /// <returns>返回DOS命令的输出</returns>
        static string Execute(string dosCommand, int outtime)
        {
            // An empty string is returned for a null command, a failed start or any exception,
            // because the catch leaves output unchanged.
            string output = "";     //输出字符串
            if (dosCommand != null)
            {
                Process process = new Process();     //创建进程对象
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = "cmd.exe";     //设定需要执行的命令
                // The switch and the command are joined with no space, so the command dir gives
                // the argument string /cdir.
                startInfo.Arguments = "/c" + dosCommand;    //“/C”表示执行完命令后马上退出 
                startInfo.UseShellExecute = false;      //不使用系统外壳程序启动
                startInfo.RedirectStandardInput = false;    //不重定向输入
                startInfo.RedirectStandardOutput = true;    //重定向输出
                startInfo.CreateNoWindow = true;      //不创建窗口
                process.StartInfo = startInfo;
                try
                {
                    if (process.Start())    //开始进程
                    {
                        // 0 waits without limit; otherwise at most outtime milliseconds. The output
                        // is read meanwhile, so a full pipe can't stall the command.
                        Task<string> reading = process.StandardOutput.ReadToEndAsync();
                        if (outtime == 0)
                            process.WaitForExit();
                        else
                            process.WaitForExit(outtime);    //等待进程结束，等待时间为指定的毫秒
                        // Result blocks until ReadToEndAsync reaches the end of the redirected
                        // output.
                        output = reading.Result;    //读取进程的输出
                    }
                }
                catch
                { }
                finally
                {
                    if (process != null)
                        process.Close();
                }
            }
            return output;
        }

        /// <summary>
        /// 读取dekmc表和省份名称
        /// </summary>
        /// <param name="connStr"></param>
        /// <param name="DBF"></param>
        /// <param name="Province"></param>
        public void GetLogin(string connStr, ref DataTable DBF, ref string Province)
        {
            // conn starts null so the outer catch can tell whether a connection object exists to
            // dispose.
            SQLiteConnection conn = null;
            try
            {
                conn = new SQLiteConnection(connStr);
                try
                {
                    // A failed Open only shows a message, and execution then continues to the
                    // queries below.
                    conn.Open();//打开连接
                }
                catch
                {
                    MessageBox.Show("dekmc数据格式不对,UpdateApplication");
                }
                string selectsql = "select * from dekmc";
                SQLiteDataAdapter adDBF = new SQLiteDataAdapter(selectsql, conn);
                // Fill appends the dekmc rows to the caller's table and does not clear it first.
                adDBF.Fill(DBF);
                selectsql = "select mc from Wat";//取省份名称
                DataTable dtDBF = new DataTable();
                adDBF = new SQLiteDataAdapter(selectsql, conn);
                adDBF.Fill(dtDBF);
                // Province changes only when Wat has at least one row. Otherwise the caller's
                // value, such as the default 00, stays.
                if (dtDBF.Rows.Count > 0)
                {
                    Province = dtDBF.Rows[0]["mc"].ToString().Trim();

                }
                conn.Close();
                conn.Dispose();
            }
            catch (Exception)
            {
                // On any failure the connection is disposed and the caller's ref values keep
                // whatever was written before the error.
                if (conn != null) conn.Dispose();
            }
        }

        /// <summary>
        /// 获取全部软件程序的路径
        /// </summary>
        /// <returns></returns>
        private Hashtable getPath()
        {
            // Maps the DisplayName of each uninstall registry entry to its InstallLocation.
            // Entries with an empty InstallLocation are skipped, and for a duplicate DisplayName
            // the first entry seen wins. Entries with no DisplayName all share the empty key, so
            // only the first of them is kept.
            Hashtable result = new Hashtable();
            //默认路径此电脑程序全部遍历
            try
            {
                // Opens the key read-only. A null result leaves the table empty.
                RegistryKey myRegistry = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall", false);
                try
                {
                    if (myRegistry != null)
                    {
                        string[] documentNameList = myRegistry.GetSubKeyNames();
                        foreach (var document in documentNameList)
                        {
                            RegistryKey regist = myRegistry.OpenSubKey(document, false);
                            try
                            {
                                //逐个遍历
                                if (regist != null)
                                {
                                    string DisplayName = regist.GetValue("DisplayName", "").ToString();
                                    string InstallLocation = regist.GetValue("InstallLocation", "").ToString();
                                    if (!string.IsNullOrEmpty(InstallLocation))
                                    {
                                        if (!result.Contains(DisplayName))
                                        {
                                            result.Add(DisplayName, InstallLocation);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                if (regist != null) regist.Dispose();
                            }
                        }
                    }
                }
                finally
                {
                    if (myRegistry != null) myRegistry.Dispose();
                }
            }
            catch (Exception)
            {
            }
            // An exception partway through the scan returns the entries gathered so far.
            return result;
        }

        /// <summary>
        /// 用ZIP包解压文件(带口令)
        /// </summary>
        /// <param name="txtUnZipSourcePath">指定zip包</param>
        /// <param name="txtUnZipSavePath">指定解压路径</param>
        /// <returns></returns>
        public bool DeCompressFile(string txtUnZipSourcePath, string txtUnZipSavePath)
        {
            bool result = false;
            try
            {
                // A missing package shows a message and returns false before any extraction
                // starts.
                if (!File.Exists(txtUnZipSourcePath))
                {
                    MessageBox.Show("无升级文件");
                    return false;
                }
                string Password = "<zip-password>";//解压口令
                // Both paths are trimmed before extraction, and result becomes true only when
                // unzipDirectory reports success.
                if (unzipDirectory(txtUnZipSourcePath.Trim(), txtUnZipSavePath.Trim(), "", Password))
                {
                    result = true;//有口令的解压缩
                }
            }
            catch (Exception)
            {
                return result;
            }
            return result;
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="sourceFileName"></param>
        /// <param name="destPath"></param>
        /// <param name="fileType">文件类型</param>
        /// <returns></returns>
        public bool unzipDirectory(string sourceFileName, string destPath, string fileType, string Password)
        {
            // The source is opened before the try, so a missing or locked file throws to the
            // caller instead of returning false.
            ZipInputStream s = new ZipInputStream(File.OpenRead(sourceFileName));
            ZipEntry theEntry;
            // The password applies to every entry read from this stream.
            s.Password = Password;
            try
            {
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    string strFilename = theEntry.Name;
                    // Appends a backslash once, so entry names can be joined to destPath by plain
                    // concatenation.
                    if (!destPath.EndsWith(@"\"))
                    {
                        destPath += @"\";
                    }
                    if (strFilename != "")
                    {
                        // Entries whose resolved path lies outside destPath, such as ..\x.dll, are
                        // skipped. Their data is never read.
                        if (!IsInsideFolder(destPath, Path.Combine(destPath, strFilename)))
                        {
                            continue;
                        }
                        strFilename = destPath + strFilename;
                        if (!Directory.Exists(destPath))
                        {
                            Directory.CreateDirectory(destPath);
                        }

                        // destPath always ends in a backslash, so b is found. Example: destPath
                        // C:\App\ and entry sub/a.dll give C:\App\sub/a.dll, with parent
                        // C:\App\sub.
                        int b = strFilename.LastIndexOfAny(new char[] { '\\', '/' });


                        string strDirectoryName = strFilename.Substring(0, b);
                        if (!Directory.Exists(strDirectoryName))
                        {
                            Directory.CreateDirectory(strDirectoryName);
                        }
                        // For a directory entry such as sub/, the folder C:\App\sub is created
                        // above and no file is written.
                        if (theEntry.IsDirectory)
                        {
                            continue;
                        }
                    }
                    // File.Create overwrites any existing file of the same name.
                    FileStream streamWriter = File.Create(strFilename);
                    int size = _size;

                    byte[] data = new byte[_size];
                    try
                    {
                        // Copies the current entry in _size-byte chunks until Read returns 0 at
                        // the entry's end. A read error, such as a wrong password, fails the call.
                        while (true)
                        {
                            size = s.Read(data, 0, data.Length);
                            if (size > 0)
                            {
                                streamWriter.Write(data, 0, size);
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    catch
                    {
                        // Before false is returned, the inner finally closes the file and the
                        // outer finally closes the archive. The partly written file stays on disk.
                        return false;
                    }
                    finally
                    {
                        streamWriter.Close();
                    }
                }
                // Reached only after every entry has been handled without an exception.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                s.Close();
            }
        }

        /// <summary>
        /// Extracts FileToUpZip into ZipedFolder and creates that folder if needed. It returns
        /// false for a missing archive or any exception, and true after the last entry.
        /// </summary>
        public bool UnZip(string FileToUpZip, string ZipedFolder, string Password)
        {
            bool result = false;
            if (!File.Exists(FileToUpZip))
            {
                return false;
            }

            if (!Directory.Exists(ZipedFolder))
            {
                Directory.CreateDirectory(ZipedFolder);
            }

            ZipInputStream s = null;
            ZipEntry theEntry = null;
            FileStream streamWriter = null;

            try
            {
                s = new ZipInputStream(File.OpenRead(FileToUpZip));
                s.Password = Password;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    // Entries with an empty name are skipped entirely.
                    if (theEntry.Name != String.Empty)
                    {
                        string strNewFile = Path.Combine(ZipedFolder, theEntry.Name);
                        if (!IsInsideFolder(ZipedFolder, strNewFile))
                        {
                            continue;
                        }
                        // A name ending in a separator is a directory entry. For example, sub/
                        // only creates ZipedFolder\sub.
                        if (strNewFile.EndsWith("/") || strNewFile.EndsWith("\\"))
                        {
                            Directory.CreateDirectory(strNewFile);
                            continue;
                        }

                        // Creates the parent folders of each file entry, such as ZipedFolder\a\b
                        // for a/b/c.dll.
                        Directory.CreateDirectory(Path.GetDirectoryName(strNewFile));
                        streamWriter = File.Create(strNewFile);
                        int size = _size;
                        byte[] data = new byte[_size];
                        while (true)
                        {
                            size = s.Read(data, 0, data.Length);
                            if (size > 0)
                            {
                                streamWriter.Write(data, 0, size);
                            }
                            else
                            {
                                break;
                            }
                        }
                        // Closed here for each entry. The finally below closes the stream again
                        // only when an entry was interrupted, and closing an already closed
                        // FileStream has no effect.
                        streamWriter.Close();
                    }
                }
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                if (streamWriter != null)
                {
                    streamWriter.Close();
                    streamWriter = null;
                }
                if (theEntry != null)
                {
                    theEntry = null;
                }
                if (s != null)
                {
                    s.Close();
                    s = null;
                }
                // Forces a full collection and then a generation-1 collection after the streams
                // are released.
                GC.Collect();
                GC.Collect(1);
            }
            return result;
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="TargetFile"></param>
        /// <param name="fileDir"></param>
        /// <returns></returns>
        public bool unZipFile(string TargetFile, string fileDir)
        {
            // isTrue is set only after the archive opens, so an unreadable or missing archive
            // returns false from the catch.
            bool isTrue = false;
            ZipInputStream s = null;
            try
            {
                //获取Zip压缩文件
                s = new ZipInputStream(File.OpenRead(TargetFile.Trim()));
                // Stays true unless a core library or ProjectCost.exe can't be written.
                isTrue = true;
                ZipEntry theEntry;
                string strReturnUnZipFileName = fileDir;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    // Entries that resolve outside fileDir are skipped.
                    if (!IsInsideFolder(fileDir, Path.Combine(fileDir, theEntry.Name)))
                    {
                        continue;
                    }
                    //获取Zip包中含有的文件的相对目录
                    string strZipDirectoryName = Path.GetDirectoryName(theEntry.Name);

                    //获取文件名称
                    string strFilename = Path.GetFileName(theEntry.Name);

                    //文件的目录不为空的情况下，如果在当前Zip文件不存在该目录，则创建该目录
                    if (strZipDirectoryName != " ")
                    {
                        // Creates the entry's folder under fileDir when it is missing. For the
                        // entry sub/a.dll the directory part is sub, giving fileDir followed by
                        // two backslashes and sub, which Windows treats as a single separator.
                        if (!Directory.Exists(fileDir + @"\\" + strZipDirectoryName))
                        {
                            strReturnUnZipFileName = fileDir + @"\\" + strZipDirectoryName;
                            Directory.CreateDirectory(strReturnUnZipFileName);
                        }
                    }
                    else if (strZipDirectoryName == " " && strFilename != "")
                    {
                        strReturnUnZipFileName = fileDir;
                    }
                    else if (strZipDirectoryName != " " && strFilename != "")
                    {
                        if (strZipDirectoryName.IndexOf(@"\\") > 0)
                        {
                            strReturnUnZipFileName = fileDir + @"\\" + strZipDirectoryName;
                        }
                    }
                    // Whichever branch ran above, the output folder is recomputed here from
                    // fileDir and the entry's directory part. Entries with an empty file name,
                    // such as sub/, write nothing below.
                    strReturnUnZipFileName = fileDir + @"\\" + strZipDirectoryName;
                    //解压文件到指定的目录
                    if (strFilename != string.Empty)
                    {
                        FileStream streamWriter = null;
                        try
                        {
                            // For example, fileDir C:\App and entry sub/a.dll write sub\a.dll
                            // under C:\App. An existing file of that name is overwritten.
                            streamWriter = File.Create(strReturnUnZipFileName + "\\" + strFilename);
                            int size = _size;
                            byte[] data = new byte[size];
                            while (true)
                            {
                                size = s.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            streamWriter.Close();
                        }
                        catch
                        {
                            if (streamWriter != null) streamWriter.Close();
                            // A write failure fails the whole update only for names that contain
                            // model.dll, bll.dll, dal.dll, dbtools.dll or projectcost.exe,
                            // compared case-insensitively and as substrings, so ABLL.DLL counts
                            // too. Other files are skipped, and extraction goes on with the next
                            // entry.
                            if (strFilename.ToLower().Contains("model.dll") || strFilename.ToLower().Contains("bll.dll") || strFilename.ToLower().Contains("dal.dll") || strFilename.ToLower().Contains("dbtools.dll") || strFilename.ToLower().Contains("projectcost.exe"))
                            {
                                isTrue = false;
                            }
                        }
                    }
                }
                s.Close();
            }
            catch
            {
                if (s != null) s.Close();
                // Any error while reading the archive itself makes the whole extraction fail, even
                // after earlier entries were written.
                isTrue = false;
            }
            return isTrue;
        }

        /// <summary>
        /// Resolves both paths to absolute form and checks for a case-insensitive prefix, with an
        /// empty base meaning the current directory. The separator appended to root keeps a sibling
        /// such as C:\App2 from matching C:\App. For example, base C:\App and target
        /// C:\App\..\x.dll resolve to C:\x.dll, which lacks the prefix C:\App\, so the result is
        /// false.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string target)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(target);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public bool UnRAR(string path, string rarPath, string rarName)
        {
            bool state = false;
            try
            {

                // Reads the registered open command for the archiver. A missing key leaves rk
                // null, so GetValue throws, and the catch turns that into a warning and false.
                RegistryKey rk = Registry.ClassesRoot.OpenSubKey(@"Applications\WinRAR.exe\shell\open\command");
                object regvalue = rk.GetValue("");
                string tmp = regvalue.ToString();
                rk.Close();
                // Drops the first character and the last six. For a value like "C:\x\a.exe" "%1"
                // this removes the opening quote and the trailing quote, space and quoted %1,
                // leaving C:\x\a.exe.
                tmp = tmp.Substring(1, tmp.Length - 7);

                // rarName is passed as the archive and path as the destination, with -y as the
                // last argument.
                string cmd = string.Format("x \"{0}\" \"{1}\" -y", rarName, path);
                ProcessStartInfo Info = new ProcessStartInfo();
                Info.FileName = tmp;
                Info.Arguments = cmd;
                Info.WindowStyle = ProcessWindowStyle.Hidden;
                Process Proc = new Process();
                Proc.StartInfo = Info;
                Proc.Start();
                // WaitForExit without a timeout blocks until WinRAR ends; state is true only when
                // it reports success with exit code 0.
                Proc.WaitForExit();
                if (Proc.HasExited && Proc.ExitCode == 0)
                {
                    state = true;
                }
                Proc.Close();
            }
            catch
            {
                // Any failure, from the registry read to the start of the process, shows the
                // manual-extraction warning, and state stays false.
                MessageBox.Show("升级包解压失败,可以手动解压...请把氿上关掉后运行‘" + Application.StartupPath + "\\UpdateApplication.exe’！！！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return state;
        }
    }
}
