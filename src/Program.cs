/*
 * Updates an installed program by copying staged files from this updater's own startup folder into
 * the folder of a target executable, after killing running processes whose names contain "CC8".
 * Main picks a mode by argument count: three or more arguments read an XOR-encoded,
 * binary-serialized set of relative paths from a local file, and exactly two download an XML file
 * list from a URI. In both modes each path is checked with IsUnderDirectory for both source and
 * destination before copying. Installed files are then hashed with ComputeMD5 into "version, then
 * path=md5" text, which is deflated by Compress, XORed by EN_DECrypt and stored as a binary
 * registry value. The static fields installPath, tempPath and _versionOnLine carry state between
 * Main and the helpers, so GetXmlFileList must run before the two-argument manifest is built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace InstallUpdate
{
    class Program
    {

        #region 数据提取
        /// <summary>
        /// Online version text taken by GetXmlFileList from the first node under
        /// Application/Version. The two-argument path writes it as the manifest's first line, so it
        /// stays null until that download has succeeded.
        /// </summary>
        private static string _versionOnLine;
        #endregion


        /// <summary>
        /// With three or more arguments, args[0] is the encoded list file, args[1] the target
        /// executable and args[2] the version text. With exactly two, args[0] is the list URI and
        /// args[1] the target executable. With one argument or none, nothing happens.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                if (args != null && args.Length != 0)
                {
                    if (args.Length > 2)
                    {
                        string versionStr = args[2];
                        string installPath = args[1];

                        // This mode does nothing unless the target executable already exists. Its
                        // folder becomes the install directory.
                        if (File.Exists(installPath))
                        {
                            Process[] ps = Process.GetProcesses();
                            foreach (Process process in ps)
                            {
                                // Each matching process is killed so files it holds open can be
                                // overwritten, with a wait of up to 2500 ms. Failures such as
                                // access denied or an already exited process are swallowed, so one
                                // process can't stop the update.
                                if (process.ProcessName.Contains("CC8"))
                                {
                                    try
                                    {
                                        process.Kill();
                                        process.WaitForExit(2500);
                                    }
                                    catch (Exception)
                                    {

                                    }

                                }
                            }
                            Thread.Sleep(250);
                            string path = args[0];
                            if (File.Exists(path))
                            {
                                byte[] buffer = File.ReadAllBytes(path);
                                // EN_DECrypt is its own inverse, so XORing with installPassWord
                                // restores the serialized bytes that the same key encoded.
                                byte[] decrypted = EN_DECrypt(buffer, installPassWord);
                                using (MemoryStream stream = new MemoryStream(decrypted))
                                {
                                    BinaryFormatter formatter = new BinaryFormatter();
                                    // The binder limits which types the stream may name. A
                                    // disallowed type throws SerializationException, which ends in
                                    // the outer catch's message box.
                                    formatter.Binder = new FileListBinder();
                                    object deserialized = formatter.Deserialize(stream);

                                    // Any other result skips copying and the registry, but still
                                    // reaches the relaunch below.
                                    if (deserialized is HashSet<string>)
                                    {
                                        HashSet<string> fileList = deserialized as HashSet<string>;
                                        // Staged files are expected beside this updater, under the
                                        // same relative paths they get in the install folder.
                                        string tempPath = Application.StartupPath;
                                        string dir = Path.GetDirectoryName(installPath);
                                        foreach (string relativePath in fileList)
                                        {
                                            string tempPathFile = Path.Combine(tempPath, relativePath);


                                            // An entry is used only if the staged file exists and
                                            // both the staged and destination paths resolve inside
                                            // their base folders. With base "C:\App", "lib\a.dll"
                                            // passes, while "..\x.dll" resolves to "C:\x.dll" and
                                            // is skipped.
                                            if (File.Exists(tempPathFile) && IsUnderDirectory(tempPath, tempPathFile) && IsUnderDirectory(dir, Path.Combine(dir, relativePath)))
                                            {
                                                CreateDirectory(Path.GetDirectoryName(tempPathFile));


                                                string installFile = Path.Combine(dir, relativePath);

                                                string targetInstallDir = Path.GetDirectoryName(installFile);
                                                if (!Directory.Exists(targetInstallDir))
                                                {
                                                    Directory.CreateDirectory(targetInstallDir);
                                                }

                                                File.Copy(tempPathFile, installFile, true);

                                                //因解压出来的文件中有些不能删除，否则，无法更新，也不知道为什么要这样弄
                                                try
                                                {
                                                    // Files named in SpecialFileList stay in the staging
                                                    // folder, and all others are removed. A failed
                                                    // delete is ignored because the copy has already
                                                    // succeeded.
                                                    if (!SpecialFileList.Contains(Path.GetFileName(tempPathFile)))
                                                    {
                                                        File.Delete(tempPathFile);
                                                    }
                                                }
                                                catch (Exception)
                                                {

                                                }

                                            }
                                        }

                                        //等待文件操作完成
                                        Thread.Sleep(50);

                                            // The manifest text is the version on the first line,
                                            // then one "relativePath=md5" line per listed file now
                                            // present in the install folder. An example line is
                                            // "lib\a.dll=" followed by 32 lowercase hex digits.
                                            StringBuilder existsFilesMd5Builder = new StringBuilder();
                                            existsFilesMd5Builder.AppendLine(versionStr);

                                            foreach (var relativePath in fileList)
                                            {
                                                var installFile = Path.Combine(dir, relativePath);
                                                if (File.Exists(installFile) && IsUnderDirectory(dir, installFile))
                                                {
                                                    existsFilesMd5Builder.AppendLine($"{relativePath}={ComputeMD5(installFile)}");
                                                }
                                            }

                                            byte[] bufferTemp = Compress(existsFilesMd5Builder.ToString());
                                            // A byte array makes Registry.SetValue store a binary
                                            // value under the current user's hive. The value is
                                            // the deflated manifest XORed with VersionPassWord.
                                            Registry.SetValue(VersionRegPath, VersionRegItem, EN_DECrypt(bufferTemp, VersionPassWord));

                                            //等待文件操作完成
                                            Thread.Sleep(50);


                                            // OK falls through to the launch below. Cancel returns
                                            // without starting the program.
                                            DialogResult dr = MessageBox.Show($"{versionStr}\n更新安装完成!\n\n是否打开盒子?", "询问", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);

                                            if (dr != DialogResult.OK)
                                            {
                                                return;
                                            }

                                    }
                                }
                            }
                            else
                            {
                                // A missing list file is reported, but the target program is still
                                // started afterwards.
                                MessageBox.Show($"{versionStr}\n文件列表安装配置文件不存在!\n{path}");
                            }

                            Thread.Sleep(50);
                            // Reached after a successful update confirmed with OK, after a missing
                            // list file, and after a list of another type.
                            Process.Start(installPath);

                        }

                    }
                    else if (args.Length == 2)
                    {

                        // These assign the static fields, not locals, so helpers such as
                        // CheckUpdateFile see the same paths.
                        installPath = args[1];
                        tempPath = Application.StartupPath;



                        // The second argument must contain a slash or backslash, that is, look
                        // like a path rather than a bare file name.
                        if (args != null && args.Length == 2 && installPath.Replace("\\", "/").Contains("/"))
                        {
                            // The list is downloaded before any process is killed, so a failed
                            // download leaves the running program untouched. GetXmlFileList has
                            // already shown its error when it returns null.
                            Dictionary<string, string> dic = GetXmlFileList(args[0]);
                            if (dic == null)
                            {
                                return;
                            }

                            Process[] ps = Process.GetProcesses();
                            foreach (Process process in ps)
                            {
                                if (process.ProcessName.Contains("CC8"))
                                {
                                    try
                                    {
                                        process.Kill();
                                        process.WaitForExit(2500);
                                    }
                                    catch (Exception)
                                    {

                                    }

                                }
                            }

                            Thread.Sleep(250);
                            string filepathDir = Path.GetDirectoryName(installPath);

                            foreach (var key in dic.Keys)
                            {
                                string relativePath = dic[key];
                                // Escape changes only an exact match with a SpecialFileList name.
                                // The staged copy is then read from, for example,
                                // "VmPro.dll___bak", while the destination keeps the unescaped
                                // dic[key].
                                relativePath = Escape(relativePath);
                                // This uses plain concatenation rather than Path.Combine, so list
                                // paths are expected to start with a separator. For example,
                                // "\lib\a.dll" becomes StartupPath + "\lib\a.dll".
                                string tempFile = tempPath + relativePath;

                                if (!File.Exists(tempFile))
                                {
                                    continue;
                                }

                                // The destination check uses dic[key], the unescaped name, because
                                // that is where the file is written.
                                if (!IsUnderDirectory(tempPath, tempFile) || !IsUnderDirectory(filepathDir, filepathDir + dic[key]))
                                {
                                    continue;
                                }

                                // Keeps the directory part up to the last backslash, so
                                // "\lib\a.dll" gives filepathDir + "\lib". A path with no
                                // backslash makes LastIndexOf return -1 and Substring throw; this
                                // line is outside the inner try, so the outer catch reports it.
                                string relativeDir = filepathDir + relativePath.Substring(0, relativePath.LastIndexOf("\\", StringComparison.Ordinal));
                                try
                                {
                                    CreateDirectory(relativeDir);
                                    File.Copy(tempFile, filepathDir + dic[key], true);
                                }
                                catch (Exception ex)
                                {

                                    // A copy failure stops the update before the registry is
                                    // written, while files copied earlier stay replaced.
                                    MessageBox.Show("移动更新文件出错!\n" + "\n" + ex.Message);
                                    return;
                                }





                                try
                                {
                                    // The staged file is removed once copied, and a failed delete
                                    // is ignored.
                                    File.Delete(tempFile);
                                }
                                catch (Exception)
                                {

                                }
                            }

                            Thread.Sleep(200);


                            StringBuilder existsFilesMd5Builder = new StringBuilder();
                              
                            // _versionOnLine was set by GetXmlFileList earlier in this branch, so
                            // the manifest starts with the online version rather than an argument.
                            existsFilesMd5Builder.AppendLine(_versionOnLine);
                            foreach (var key in dic.Keys)
                            {
                                string f = filepathDir + dic[key];
                                if (File.Exists(f) && IsUnderDirectory(filepathDir, f))
                                {
                                    //存在更新文件则 读出md5和 路径信息
                                    existsFilesMd5Builder.AppendLine($"{dic[key]}={ComputeMD5(f)}");
                                }
                            }
                            byte[] buffer = Compress(existsFilesMd5Builder.ToString());

                            // Same encoding as in the three-argument path: deflate, XOR with
                            // VersionPassWord, then store as a binary value.
                            Registry.SetValue(VersionRegPath, VersionRegItem, EN_DECrypt(buffer, VersionPassWord));

                            Thread.Sleep(200);

                            var result =
                                MessageBox.Show($"更新安装完成!\n\n是否打开盒子?", "询问", MessageBoxButtons.OKCancel,
                                    MessageBoxIcon.Question);


                            //尝试启动该进程
                            if (result == DialogResult.OK)
                            {

                                // The program is launched only if the target executable still
                                // exists.
                                if (File.Exists(installPath))
                                {
                                    Process.Start(installPath);

                                }

                            }

                        }
                    }

                }


            }
            catch (Exception e)
            {
                // The version from args[2] prefixes the error message when present, otherwise the
                // text "XXXX".
                MessageBox.Show((args != null && args.Length > 2 ? args[2] : "XXXX") + "\n" + $"安装更新过程出现异常!\n{e.Message}");
            }

        }









        /// <summary>
        /// Runs the same steps as the two-argument branch of Main, with a few differences. It
        /// returns early on fewer than two arguments and does not wait for killed processes to
        /// exit. Its pauses are 200 ms throughout.
        /// </summary>
        private static void Main22(string[] args)
        {
            if (args.Length < 2)
            {
                return;
            }
            installPath = args[1];
            tempPath = Application.StartupPath;




            if (args != null && args.Length == 2 && installPath.Replace("\\", "/").Contains("/"))
            {
                Dictionary<string, string> dic = GetXmlFileList(args[0]);

                Process[] ps = Process.GetProcesses();
                foreach (Process process in ps)
                {
                    if (process.ProcessName.Contains("CC8"))
                    {
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception)
                        {

                        }

                    }
                }

                Thread.Sleep(200);
                string filepathDir = Path.GetDirectoryName(installPath);
                foreach (string key in dic.Keys)
                {
                    string relativePath = dic[key];
                    relativePath = Escape(relativePath);
                    string tempFile = tempPath + relativePath;
                    if (!File.Exists(tempFile))
                    {
                        continue;
                    }

                    if (!IsUnderDirectory(tempPath, tempFile) || !IsUnderDirectory(filepathDir, filepathDir + dic[key]))
                    {
                        continue;
                    }

                    string relativeDir = filepathDir + relativePath.Substring(0, relativePath.LastIndexOf("\\", StringComparison.Ordinal));
                    try
                    {
                        CreateDirectory(relativeDir);
                        File.Copy(tempFile, filepathDir + dic[key], true);
                    }
                    catch (Exception ex)
                    {

                        MessageBox.Show("移动更新文件出错!\n" + "\n" + ex.Message);
                        return;
                    }


            


                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch (Exception)
                    {

                    }
                }

                Thread.Sleep(200);


                StringBuilder existsFilesMd5Builder = new StringBuilder();
                existsFilesMd5Builder.AppendLine(_versionOnLine);
                foreach (var key in dic.Keys)
                {

                    string f = filepathDir + dic[key];
                    if (File.Exists(f) && IsUnderDirectory(filepathDir, f))
                    {
                        //存在更新文件则 读出md5和 路径信息
                        existsFilesMd5Builder.AppendLine($"{dic[key]}={ComputeMD5(f)}");
                    }
                }
                byte[] buffer = Compress(existsFilesMd5Builder.ToString());

                Registry.SetValue(VersionRegPath, VersionRegItem, EN_DECrypt(buffer, VersionPassWord));


                Thread.Sleep(200);

                var result =
                    MessageBox.Show($"更新安装完成!\n\n是否打开盒子?", "询问", MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Question);


                //尝试启动该进程
                if (result == DialogResult.OK)
                {

                    if (File.Exists(installPath))
                    {
                        Process.Start(installPath);

                    }

                }

            }
        }


        #region 密码
        /// <summary>
        /// XORs each byte with the low byte of key[i % key.Length] on a copy, so the input array is
        /// unchanged. With a 3-character key, byte 4 uses key[1]. Applying it twice with the same
        /// key restores the input. Null or empty data gives null.
        /// </summary>
        public static byte[] EN_DECrypt(byte[] data, string key)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }
            byte[] re = new byte[data.Length];

            Array.Copy(data, re, re.Length);
            for (int i = 0; i < re.Length; i++)
            {
                re[i] = (byte)(re[i] ^ key[i % key.Length]);
            }

            return re;
        }



        /// <summary>
        /// 压缩字符串
        /// </summary>
        /// <param name="str">原文字符串</param>
        /// <returns></returns>
        public static byte[] Compress(string str)
        {
            try
            {
                // The string is first written through a StreamWriter, UTF-8 by default, to get its
                // bytes. Those bytes are then deflated into a fresh MemoryStream. Any exception
                // yields null.
                MemoryStream ms = new MemoryStream();
                using (StreamWriter sw = new StreamWriter(ms))
                {
                    sw.Write(str);
                    sw.Close();
                    byte[] buffer = ms.ToArray();
                    ms.Close();
                    ms.Dispose();
                    ms = new MemoryStream();
                    ms.Position = 0;
                    DeflateStream stream = new DeflateStream(ms, CompressionMode.Compress);
                    stream.Write(buffer, 0, buffer.Length);
                    // Closing the DeflateStream flushes the final compressed block. ToArray below
                    // still works on the closed MemoryStream.
                    stream.Close();
                    stream.Dispose();
                }
                return ms.ToArray();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// 解压字符串
        /// </summary>
        /// <param name="arrbts">处理过的xml字节数组</param>
        /// <returns></returns>
        public static string DeCompressString(byte[] arrbts)
        {
            try
            {
                // Reverses Compress by inflating in 128-byte reads until Read returns 0, then
                // decoding the text with StreamReader's default UTF-8 detection. Null input or
                // data that isn't valid deflate yields null through the catch.
                using (MemoryStream mstream = new MemoryStream())
                {
                    mstream.Write(arrbts, 0, arrbts.Length);
                    mstream.Position = 0;
                    using (var stream = new DeflateStream(mstream, CompressionMode.Decompress))
                    {
                        using (var mstr = new MemoryStream())
                        {
                            byte[] buffer = new byte[128];
                            while (true)
                            {
                                int did = stream.Read(buffer, 0, buffer.Length);
                                if (did == 0)
                                {
                                    break;
                                }
                                mstr.Write(buffer, 0, did);
                            }
                            stream.Close();
                            mstream.Close();
                            mstr.Position = 0;
                            var sr = new StreamReader(mstr);
                            return sr.ReadToEnd();
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Names are compared exactly and case-sensitively against the whole string. The
        /// three-argument path leaves these files in staging, and the two-argument path reads them
        /// with the "___bak" suffix.
        /// </summary>
        public static readonly List<string> SpecialFileList = new List<string>()
        {
            "VmPro.dll",
            "InstallUpdate.exe"
        };

        private static string Escape(string file)
        {

            // "VmPro.dll" becomes "VmPro.dll___bak", while "lib\VmPro.dll" is returned unchanged
            // because the whole string must match.
            if (SpecialFileList.Contains(file))
            {
                return file + "___bak";
            }

            return file;

        }


        /// <summary>
        /// 将 SpecialFileList 的 操作转换
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private static string UnEscape(string file)
        {
            // The suffix is removed only when the whole string equals a list entry. Any other
            // string is returned as is.
            if (SpecialFileList.Contains(file))
            {
                return file.Replace("___bak", "");
            }
            return file;

        }
        #endregion

        /// <summary>
        /// 创建目录
        /// </summary>
        /// <param name="path"></param>
        private static void CreateDirectory(string path)
        {
            // Null or empty paths are ignored, and an existing directory is left alone.
            if (!string.IsNullOrEmpty(path))
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
        }

        /// <summary>
        /// 判断路径是否位于指定目录之内
        /// </summary>
        private static bool IsUnderDirectory(string baseDir, string path)
        {
            try
            {
                // The base becomes a full path ending in exactly one separator, so "C:\App"
                // doesn't accept "C:\AppOld\x.dll". An empty base means the current directory. The
                // comparison ignores case.
                string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Resolving ".." happens before the prefix test, so "C:\App\..\x.dll" becomes
                // "C:\x.dll" and is rejected.
                string full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Invalid path characters or any other exception count as outside the directory.
                return false;
            }
        }

        #region 更新程序

        /// <summary>
        /// 获取文件列表
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        private static Dictionary<string, string> GetXmlFileList(string uri)
        {
            try
            {

                //下载指定地址的文件列表到内存
                WebClient updateDirWebClient = new WebClient
                {
                    Proxy = null
                };
                updateDirWebClient.DownloadDataCompleted += (o, e) =>
                {
                    if (e.Error != null)
                    {
                    }
                };
                // Downloads synchronously, and Proxy set to null means no proxy is used.
                byte[] data = updateDirWebClient.DownloadData(new Uri(uri));
                //从内存流加载更新列表

                MemoryStream memoryStream = new MemoryStream(data);

                XElement xml = XElement.Load(memoryStream);

                // Takes the string form of the first node under the first matching
                // Application/Version. If no such node exists, First throws and the catch returns
                // null.
                _versionOnLine = xml.Descendants("Application").Descendants("Version").Nodes().First().ToString();


                //得到文件含所在相对目录列表
                var list = from file in xml.Elements("Files").Descendants("File")
                           select new
                           {
                               // Each File element must carry Name, MD5, RelativePath and Size, or
                               // the missing attribute throws into the catch. Only RelativePath is
                               // kept.
                               Name = file.Attribute("Name").Value.Trim(),
                               MD5 = file.Attribute("MD5").Value.Trim(),
                               RelativePath = file.Attribute("RelativePath").Value.Trim(),
                               Size = file.Attribute("Size").Value.Trim()
                           };

                Dictionary<string, string> fileListDict = new Dictionary<string, string>();
                foreach (var info in list)
                {
                    // Keys and values are both the RelativePath. A duplicate path keeps its first
                    // entry.
                    if (!fileListDict.ContainsKey(info.RelativePath))
                    {
                        fileListDict[info.RelativePath] = info.RelativePath;
                    }

                }

                return fileListDict;

            }
            catch (Exception ex)
            {
                MessageBox.Show("安装程序加载网络更新列表出错" + "\n\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return null;
            }

        }
        /// <summary>
        /// 检查文件是否是正确的更新
        /// </summary>
        /// <param name="dic">文件MD5与相对路径</param>
        /// <returns></returns>
        private static bool CheckUpdateFile(Dictionary<string, string> dic)
        {
            // Keys must be MD5 hex and values paths relative to tempPath. Absent files are
            // skipped, while a zero-length or mismatched file shows a message and returns false.
            // The match is ordinal and case-sensitive against ComputeMD5's lowercase hex, and a
            // null or empty dictionary gives false.
            if (dic != null && 0 < dic.Count)
            {
                foreach (string md5 in dic.Keys)
                {
                    string fullPath = Path.Combine(tempPath, dic[md5]);
                    if (!File.Exists(fullPath))
                    {
                        continue;
                    }

                    FileInfo fi = new FileInfo(fullPath);
                    if (fi.Length == 0)
                    {
                        MessageBox.Show("安装中断，文件下载不完整!");
                        return false;
                    }

                    if (!md5.Equals(ComputeMD5(fullPath)))
                    {
                        MessageBox.Show("安装中断，更新的文件被破坏!");
                        return false;
                    }

                }
                return true;
            }
            return false;

        }

        public static string ComputeMD5(string fileName)
        {
            string hashMD5 = string.Empty;

            // A missing file yields an empty string. Otherwise the result is 32 lowercase hex
            // digits, two per hash byte.
            if (File.Exists(fileName))
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    MD5 md5 = MD5.Create();
                    byte[] fileMD5Hash = md5.ComputeHash(fs);
                    md5.Clear();
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < fileMD5Hash.Length; i++)
                    {
                        sb.Append(fileMD5Hash[i].ToString("x2"));
                    }
                    hashMD5 = sb.ToString();
                }
            }
            return hashMD5;
        }

        #endregion

        /// <summary>
        /// 只允许反序列化文件列表所需的类型
        /// </summary>
        private sealed class FileListBinder : SerializationBinder
        {
            /// <summary>
            /// Type names are checked by prefix. Generic names stop at the comma before the
            /// assembly details, so any String assembly version passes. The comparer types are
            /// listed because a serialized HashSet&lt;string&gt; carries its equality comparer.
            /// </summary>
            private static readonly string[] AllowedTypePrefixes =
            {
                "System.Collections.Generic.HashSet`1[[System.String,",
                "System.Collections.Generic.GenericEqualityComparer`1[[System.String,",
                "System.Collections.Generic.ObjectEqualityComparer`1[[System.String,",
                "System.String"
            };

            /// <summary>
            /// Returning null lets BinaryFormatter resolve an allowed type by its normal rules. Any
            /// other name throws, which aborts Deserialize.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName != null)
                {
                    foreach (string prefix in AllowedTypePrefixes)
                    {
                        if (typeName.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            return null;
                        }
                    }
                }
                throw new SerializationException("不允许的类型: " + typeName);
            }
        }


        #region 引用参数
        /// <summary>
        /// Set by Main and Main22 and read by CheckUpdateFile. The three-argument path uses locals
        /// instead.
        /// </summary>
        private static string installPath = null;
        private static string tempPath = null;
        /// <summary>
        /// The full hive name is part of the string because Registry.SetValue takes the root key
        /// from the path.
        /// </summary>
        public static string VersionRegPath = @"HKEY_CURRENT_USER\SOFTWARE\UCPDCATA8";
        public static string VersionRegItem = "VCERCSIO8N";
        /// <summary>
        /// XOR key for the registry manifest. The same key decodes it, since XOR is its own
        /// inverse.
        /// </summary>
        public static string VersionPassWord = "<VERSION_KEY>";
        /// <summary>
        /// XOR key that EN_DECrypt applies to the list file in the three-argument mode.
        /// </summary>
        private static readonly string installPassWord = "<INSTALL_KEY>";
        #endregion
    }

}
