using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using NUnit.Framework;

namespace PCSetup.Tests
{
    /// <summary>Starts a stand-in from stubs/ with Debian's python3.</summary>
    public abstract class Stub : IDisposable
    {
        /// <summary>
        /// Resolved once, two folders above ProgramRun.Bin.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(ProgramRun.Bin, "../../stubs"));
        protected Process Process;

        protected void Start(string script, string args)
        {
            // Only the script path is quoted here; callers quote their own args, as UpdateServer
            // does with Root.
            ProcessStartInfo info = new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(Stubs, script) + "\" " + args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process = Process.Start(info);
        }

        public virtual void Dispose()
        {
            // Nothing to stop if Start was never called.
            if (Process == null) return;
            if (!Process.HasExited) Process.Kill();
            // Kill does not wait, so this holds Dispose until the process is gone.
            Process.WaitForExit();
        }

        /// <summary>
        /// Runs a command to completion with inherited output; any nonzero exit code throws.
        /// </summary>
        protected static void Run(string file, string args)
        {
            Process process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
            process.WaitForExit();
            if (process.ExitCode != 0) throw new Exception(file + " " + args + " failed");
        }
    }

    /// <summary>The update-server stand-in on a folder the test fills.</summary>
    public class UpdateServer : Stub
    {
        public readonly string Root;

        public UpdateServer()
        {
            // A fixed path, so each new server wipes what the last test left.
            Root = Path.Combine(Path.GetTempPath(), "pcsetup-ftp");
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            // Seeds the table with one newline byte; a test can replace it through Add, since
            // WriteAllBytes overwrites.
            Add("PCSETUP/table.txt", new byte[] { 0x0A });
        }

        /// <summary>
        /// The path is relative to Root, missing folders are created, and the full path is
        /// returned.
        /// </summary>
        public string Add(string path, byte[] content)
        {
            string file = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, content);
            return file;
        }

        static bool Listening()
        {
            try
            {
                new TcpClient("127.0.0.1", 21).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public UpdateServer Start()
        {
            // Checked first, so a leftover server is not taken for this one.
            if (Listening()) throw new Exception("port 21 is taken: another update server still runs");
            Start("ftpserver.py", "\"" + Root + "\"");
            // The first check is immediate, then one every 100 ms, up to 50 tries, about 5 s.
            for (int i = 0; i < 50; i++, Thread.Sleep(100))
                if (Listening()) return this;
            throw new Exception("the update-server stand-in did not start");
        }
    }

    /// <summary>The module stand-in, its pty bound over /dev/ttyS0 in the test's mount namespace.</summary>
    public class ModuleStub : Stub
    {
        readonly List<string> kept = new List<string>();

        public ModuleStub(string args)
        {
            Start("module.py", args);
            // The first line is the pty path, read before the reader thread starts, so the thread
            // sees only later lines.
            string port = Process.StandardOutput.ReadLine();
            Thread reader = new Thread(delegate()
            {
                string line;
                while ((line = Process.StandardOutput.ReadLine()) != null)
                    lock (kept) kept.Add(line);
            });
            // Background, so a blocked read cannot keep the test run alive.
            reader.IsBackground = true;
            reader.Start();
            Run("mount", "--bind " + port + " /dev/ttyS0");
        }

        /// <summary>Waits for the stand-in to keep something ("features", "firmware") and returns it.</summary>
        public string Kept(string what, int seconds)
        {
            // Polls every 100 ms until the deadline; the newest match wins, e.g. the line
            // "features abc" for what "features" returns "abc".
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                lock (kept)
                {
                    // The space in the prefix keeps "feature" from matching "features abc".
                    string line = kept.FindLast(l => l.StartsWith(what + " "));
                    if (line != null) return line.Substring(what.Length + 1);
                }
            }
            throw new TimeoutException("waited " + seconds + " s for the module to keep " + what);
        }

        public override void Dispose()
        {
            // lazily: the program may still hold the port
            Run("umount", "-l /dev/ttyS0");
            // The mount is dropped before the process is killed.
            base.Dispose();
        }
    }

    /// <summary>Tests with the update server and a module stand-in of one kind.</summary>
    public abstract class ModuleFixture
    {
        readonly string kind;
        protected UpdateServer server;
        protected ModuleStub module;

        protected ModuleFixture(string kind)
        {
            this.kind = kind;
        }

        [SetUp]
        public virtual void StartStandIns()
        {
            // Built but not started; tests Add files and then call server.Start().
            server = new UpdateServer();
            // The kind string is passed to module.py as its whole argument line.
            module = new ModuleStub(kind);
        }

        [TearDown]
        public virtual void StopStandIns()
        {
            module.Dispose();
            server.Dispose();
        }
    }
}
