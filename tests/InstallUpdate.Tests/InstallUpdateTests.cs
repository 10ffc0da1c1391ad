/*
 * Runs InstallUpdate.exe end to end under mono against throwaway folders, clicks its dialog
 * buttons with xdotool, and checks the installed files, the registry record and whether the box
 * was started. The constructor gives each test a fresh root with an update folder holding a copy
 * of the updater and a box folder holding the stub CC8.sh, and it clears the registry key. Each
 * test stages files with Put and then either writes an encrypted list with WriteList or serves
 * stubs/update.xml over a local http server. It may start a process named CC8 to stand for a
 * running box, then calls Run and asserts through Local, Md5, RegistryLines and BoxStarted.
 * Dispose kills every process that Start launched and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

// Dialogs and the stopping of CC8 processes are machine-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallUpdate.Tests
{
    /// <summary>
    /// Each test does the box's part: it puts the update beside a copy of InstallUpdate.exe,
    /// starts it under mono and clicks the buttons of its dialogs with xdotool.
    /// </summary>
    public class InstallUpdateTests : IDisposable
    {
        /// <summary>
        /// Resolved once for all tests by walking up from the test base directory until
        /// stubs/update.xml is found.
        /// </summary>
        private static readonly string Checkout = FindCheckout();
        /// <summary>
        /// A new GUID-named root for each test instance, so no two tests share files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "installupdate-" + Guid.NewGuid().ToString("N"));
        private readonly string upd;
        private readonly string box;
        private readonly string boxExe;
        /// <summary>
        /// Filled by Start, so that Dispose can kill whatever is still running.
        /// </summary>
        private readonly List<Process> started = new List<Process>();

        public InstallUpdateTests()
        {
            upd = Path.Combine(root, "upd");
            box = Path.Combine(root, "app", "box");
            Directory.CreateDirectory(upd);
            Directory.CreateDirectory(box);
            File.Copy(typeof(Program).Assembly.Location, Path.Combine(upd, "InstallUpdate.exe"));
            // The updater gets this path as an argument, and BoxStarted looks for started.log in
            // this folder as the sign that the box was started.
            boxExe = Path.Combine(box, "CC8.sh");
            File.Copy(Path.Combine(Checkout, "stubs", "CC8.sh"), boxExe);
            // Passing false means no exception when the key is absent, so RegistryLines returns
            // null until the updater writes a value.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\UCPDCATA8", false);
        }

        [Fact]
        public void ListFileStartInstallsTheFilesRecordsThemAndOpensTheBoxOnOk()
        {
            Put(upd, "readme.txt", "hello world\n");
            Put(upd, "sub\\b.txt", "new data\n");
            Put(upd, "VmPro.dll", "vm");
            // A HashSet is the list form that gets installed; the third test shows that a
            // List<string> is refused.
            string list = WriteList(new HashSet<string> { "readme.txt", "sub\\b.txt", "VmPro.dll" });
            // A process named CC8 stands for the running box, and the first assert expects the
            // updater to stop it.
            Process running = StartRunningBox();

            // The arguments are the list path, the box path and the version, which becomes the
            // first registry line.
            Run(new[] { "OK" }, list, boxExe, "3.2.1");

            Assert.True(running.WaitForExit(5000), "the running box was not stopped");
            Assert.Equal("hello world\n", File.ReadAllText(Path.Combine(box, "readme.txt")));
            Assert.Equal("new data\n", File.ReadAllText(Path.Combine(box, "sub", "b.txt")));
            Assert.Equal("vm", File.ReadAllText(Path.Combine(box, "VmPro.dll")));
            // The installed files are moved out of upd, but VmPro.dll is still there afterwards,
            // and so is the updater.
            Assert.False(File.Exists(Path.Combine(upd, "readme.txt")));
            Assert.False(File.Exists(Path.Combine(upd, "sub", "b.txt")));
            Assert.True(File.Exists(Path.Combine(upd, "VmPro.dll")));
            Assert.True(File.Exists(Path.Combine(upd, "InstallUpdate.exe")));
            // The registry value holds the version plus one relativePath=MD5 line per installed
            // file; both sides are sorted because the line order is not fixed.
            Assert.Equal(
                new[] { "3.2.1", "readme.txt=" + Md5(box, "readme.txt"), "sub\\b.txt=" + Md5(box, "sub\\b.txt"), "VmPro.dll=" + Md5(box, "VmPro.dll") }.OrderBy(l => l),
                RegistryLines().OrderBy(l => l));
            Assert.True(BoxStarted(10000), "the box was not started after OK");
        }

        [Fact]
        public void UriStartInstallsTheServedListsFilesRecordsThemAndLeavesTheBoxClosedOnCancel()
        {
            // The same stub that the http server serves below, so it drives both the staging and
            // the expected results.
            XElement xml = XElement.Load(Path.Combine(Checkout, "stubs", "update.xml"));
            var contents = new Dictionary<string, string> { { "readme.txt", "hello world\n" }, { "data.txt", "new data\n" } };
            var files = xml.Element("Files").Elements("File").ToList();
            foreach (XElement file in files)
            {
                // Files are placed at their RelativePath and take their content from their Name; a
                // Name missing from the dictionary throws.
                Put(upd, file.Attribute("RelativePath").Value, contents[file.Attribute("Name").Value]);
            }
            Process running = StartRunningBox();
            int port = FreePort();
            Start("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{Path.Combine(Checkout, "stubs")}\"");
            // The server starts asynchronously, so Run must wait until the port accepts
            // connections.
            WaitForPort(port);

            // No version argument is passed here; the expected version comes from
            // Application/Version in the xml.
            Run(new[] { "Cancel" }, $"http://127.0.0.1:{port}/update.xml", boxExe);

            Assert.True(running.WaitForExit(5000), "the running box was not stopped");
            foreach (XElement file in files)
            {
                string relativePath = file.Attribute("RelativePath").Value;
                Assert.Equal(contents[file.Attribute("Name").Value], File.ReadAllText(Local(box, relativePath)));
                Assert.False(File.Exists(Local(upd, relativePath)));
            }
            Assert.True(File.Exists(Path.Combine(upd, "InstallUpdate.exe")));
            Assert.Equal(
                new[] { xml.Element("Application").Element("Version").Value }
                    .Concat(files.Select(f => f.Attribute("RelativePath").Value + "=" + f.Attribute("MD5").Value)).OrderBy(l => l),
                RegistryLines().OrderBy(l => l));
            // A short wait, since this case expects the marker file never to appear.
            Assert.False(BoxStarted(1000), "the box was started after Cancel");
        }

        [Fact]
        public void ListFileStartRefusesEntriesOutsideTheFoldersAndListsOfAnotherType()
        {
            // The entry ../x.txt points here relative to upd; relative to box (root/app/box) it
            // would land at root/app/x.txt.
            string outside = Put(root, "x.txt", "outside");

            Run(new[] { "OK" }, WriteList(new HashSet<string> { "../x.txt" }), boxExe, "3.2.1");

            Assert.True(File.Exists(outside));
            Assert.False(File.Exists(Path.Combine(root, "app", "x.txt")));
            // The refused entry leaves only the version line, yet the box is still started after
            // OK.
            Assert.Equal(new[] { "3.2.1" }, RegistryLines());
            Assert.True(BoxStarted(10000), "the box was not started after OK");

            // Registry and marker file are reset so that the second half starts from a clean
            // state.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\UCPDCATA8", false);
            File.Delete(Path.Combine(box, "started.log"));
            Put(upd, "readme.txt", "hello world\n");

            // The same kind of entry as a List<string> instead of a HashSet: nothing is installed
            // or recorded and the box is not started.
            Run(new[] { "OK" }, WriteList(new List<string> { "readme.txt" }), boxExe, "3.2.1");

            Assert.False(File.Exists(Path.Combine(box, "readme.txt")));
            Assert.True(File.Exists(Path.Combine(upd, "readme.txt")));
            Assert.Null(RegistryLines());
            Assert.False(BoxStarted(1000), "the box was started after a refused list");
        }

        [Fact]
        public void UriStartWithAListThatCannotBeReadInstallsNothingAndLeavesTheBoxRunning()
        {
            Put(upd, "readme.txt", "hello world\n");
            Process running = StartRunningBox();

            // Nothing listens on a fresh free port, so fetching the list fails.
            Run(new[] { "OK" }, $"http://127.0.0.1:{FreePort()}/update.xml", boxExe);

            Assert.False(running.HasExited, "the running box was stopped");
            Assert.False(File.Exists(Path.Combine(box, "readme.txt")));
            Assert.True(File.Exists(Path.Combine(upd, "readme.txt")));
            Assert.Null(RegistryLines());
            Assert.False(BoxStarted(1000), "the box was started");
        }

        public void Dispose()
        {
            foreach (Process process in started)
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
                process.Dispose();
            }
            Directory.Delete(root, true);
        }

        private void Run(string[] buttons, params string[] args)
        {
            Process updater = Start("mono", string.Join(" ", new[] { Path.Combine(upd, "InstallUpdate.exe") }.Concat(args).Select(a => "\"" + a + "\"")));
            // The window id of the previous click, used to tell a new dialog from one that is
            // still closing.
            string last = null;
            foreach (string button in buttons)
            {
                // One waiting search a dialog: the updater lists processes before its dialogs.
                string window;
                // --sync blocks until a visible window is named exactly like the button; while it
                // returns the last clicked window, that dialog has not closed yet, so the search
                // repeats after 200 ms.
                while ((window = Xdotool($"search --sync --onlyvisible --name ^{button}$")) == last)
                {
                    Thread.Sleep(200);
                }
                Assert.False(string.IsNullOrEmpty(window), "no " + button + " button");
                // Clicks at 5,5 inside the found window.
                Xdotool($"mousemove --window {window} 5 5 click 1");
                last = window;
                Thread.Sleep(500);
            }
            // The updater must end within 30 s after the last click.
            Assert.True(updater.WaitForExit(30000), "the updater did not end");
        }

        private Process Start(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
            // Set on every process started here; mono reads it.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(info);
            started.Add(process);
            return process;
        }

        private Process StartRunningBox()
        {
            string cc8 = Path.Combine(root, "CC8");
            // A copy of /bin/sleep named CC8 shows up under that process name and lives for 300 s
            // unless it is stopped.
            File.Copy("/bin/sleep", cc8);
            return Start(cc8, "300");
        }

        private static string Xdotool(string arguments)
        {
            // timeout caps each call at 30 s so that a --sync search cannot hang the test.
            using (Process process = Process.Start(new ProcessStartInfo("timeout", "30 xdotool " + arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Only the first window id is kept; no output gives "", which Run's assert reports
                // as a missing button.
                return output.Split('\n')[0].Trim();
            }
        }

        private string WriteList(object list)
        {
            // The key is read by reflection from a private static field of Program, so the list is
            // encoded with the updater's own key.
            string key = (string)typeof(Program).GetField("installPassWord", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, list);
                string path = Path.Combine(upd, "files.lst");
                // The same Program.EN_DECrypt that RegistryLines uses to decode the registry value
                // is applied to the serialized bytes.
                File.WriteAllBytes(path, Program.EN_DECrypt(stream.ToArray(), key));
                return path;
            }
        }

        private static string[] RegistryLines()
        {
            // null when the key or the value is absent.
            var value = (byte[])Registry.GetValue(Program.VersionRegPath, Program.VersionRegItem, null);
            // Splitting on both CR and LF with empty entries removed gives one line per record,
            // whether lines end in CRLF or LF.
            return value == null ? null : Program.DeCompressString(Program.EN_DECrypt(value, Program.VersionPassWord))
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private bool BoxStarted(int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms until the marker exists or the time runs out; the final check
            // catches a file that appears right at the deadline.
            while (!File.Exists(Path.Combine(box, "started.log")) && watch.ElapsedMilliseconds < milliseconds)
            {
                Thread.Sleep(100);
            }
            return File.Exists(Path.Combine(box, "started.log"));
        }

        private static string Put(string dir, string relativePath, string content)
        {
            string path = Local(dir, relativePath);
            // Creates parent folders for nested entries such as sub\b.txt.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>A relative path of the lists, in either form, under a folder of this machine.</summary>
        private static string Local(string dir, string relativePath) => Path.Combine(dir, relativePath.TrimStart('\\').Replace('\\', '/'));

        private static string Md5(string dir, string relativePath) => Program.ComputeMD5(Local(dir, relativePath));

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released again on Stop for the
            // server or the failing fetch.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // Up to 100 tries 100 ms apart, about 10 s; it returns silently if the port never
            // opens.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static string FindCheckout()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "update.xml")))
            {
                // BaseDirectory ends in '/', and without trimming it GetDirectoryName("/a/b/")
                // would return "/a/b" and the walk would not move up.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }
}
