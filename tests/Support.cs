/*
 * Finds the checkout by walking up from the test binaries to the folder holding LanviRel.sln, and
 * derives the build, stub client and stub site paths from it. Tests build scratch install roots in
 * the temp folder from the built launcher files, reset or publish to the shared site folder
 * through a python script, run processes with captured output, and poll for files that those
 * processes write.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The service tests share the update-service stand-in's one folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanviRel.Tests
{
    /// <summary>Paths of the checkout and its build, scratch install roots, and the stand-ins.</summary>
    static class Support
    {
        /// <summary>
        /// Static initializers run in textual order, so Root must come before the fields that
        /// combine it.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string Build = Path.Combine(Root, "build");
        public static readonly string GameClient = Path.Combine(Root, "stubs", "GameClient", "bin");
        public static readonly string Site = Path.Combine(Root, "stubs", "site");
        public static readonly string ClientManifest = Path.Combine(Site, "updates", "prod", "latest");

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // If no ancestor holds LanviRel.sln, the loop ends in an exception rather than a path.
            while (!File.Exists(Path.Combine(dir, "LanviRel.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            return dir;
        }

        public static string NewDirectory()
        {
            // The "N" format is 32 hex digits without hyphens, giving each call its own folder.
            string dir = Path.Combine(Path.GetTempPath(), "lanvirel-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A fresh launcher install root: the three built launcher files and nothing else.</summary>
        public static string NewInstallRoot()
        {
            string root = NewDirectory();
            foreach (string name in new[] { "LanviRel.exe", "LanviRel.Updater.dll", "LanviRel.Updater.Helper.exe" })
                File.Copy(Path.Combine(Build, name), Path.Combine(root, name));
            return root;
        }

        /// <summary>Empties the update service, so every manifest answers 404.</summary>
        public static void ClearSite()
        {
            // Deleting recursively and recreating leaves the folder present but empty.
            if (Directory.Exists(Site))
                Directory.Delete(Site, true);
            Directory.CreateDirectory(Site);
        }

        public static void Publish(params string[] args)
        {
            string output;
            // The script path goes first, so Publish("x", "y") runs python3 with publish.py, "x",
            // "y"; a nonzero exit fails the test.
            string[] all = new string[args.Length + 1];
            all[0] = Path.Combine(Root, "stubs", "publish.py");
            args.CopyTo(all, 1);
            Assert.Equal(0, Run("python3", out output, all));
        }

        /// <summary>Runs a program, an .exe of this checkout started as the launcher starts one.</summary>
        public static int Run(string file, out string output, params string[] args)
        {
            // Each argument is wrapped in quotes, so {"a", "b c"} becomes "a" "b c" and a path
            // with spaces stays one argument.
            string arguments = args.Length == 0 ? "" : "\"" + string.Join("\" \"", args) + "\"";
            ProcessStartInfo info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Root
            };
            using (Process process = Process.Start(info))
            {
                // Reading all output before waiting keeps a child that fills the pipe from
                // blocking both processes.
                output = process.StandardOutput.ReadToEnd();
                // 120000 ms is two minutes.
                Assert.True(process.WaitForExit(120000), file + " did not exit");
                return process.ExitCode;
            }
        }

        /// <summary>Waits for a file that another process writes.</summary>
        public static bool WaitForFile(string path)
        {
            // At most 300 polls 100 ms apart, about 30 seconds; the result is one last existence
            // check.
            for (int i = 0; i < 300 && !File.Exists(path); i++)
                Thread.Sleep(100);
            return File.Exists(path);
        }

        public static void DeleteQuietly(string dir)
        {
            // Any failure, such as a missing folder, is ignored.
            try
            {
                Directory.Delete(dir, true);
            }
            catch (Exception) { }
        }
    }
}
