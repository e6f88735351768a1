/*
 * Tests the AddonStore.Updater program by calling its entry point in-process with a fake install
 * root, a staging folder, a process id and a start flag. Each test builds its own temp folders,
 * stages files under a "#VCROOT#/" prefix with a ".plas-update" suffix, runs the updater, and
 * checks the root afterwards. Dispose removes both folders and the sibling "-x" folder. Staged
 * empty content marks a file for deletion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace FenveDor.AddonStore.Updater.Tests
{
    public class PLASUpdaterTests : IDisposable
    {
        private const string VC_EXE_NAME = "VisualComponents.Engine.Launcher.exe";

        private readonly string VcRootPath = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// The staging path is built by hand under a fixed "FenveDorAddonStore" temp folder because
        /// Run passes only its last segment.
        /// </summary>
        private readonly string StagingPath = Path.Combine(Path.GetTempPath(), "FenveDorAddonStore", Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            foreach (var path in new[] { VcRootPath, VcRootPath + "-x", StagingPath })
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
        }

        private static string Write(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        private string Stage(string path, string content)
        {
            return Write(Path.Combine(StagingPath, path), content);
        }

        private string Existing(string path)
        {
            return Write(Path.Combine(VcRootPath, path), "old");
        }

        /// <summary>
        /// The arguments go in this order: root path, staging folder name, process id to wait for,
        /// and start-afterwards flag.
        /// </summary>
        private void Run(int vcPid, string startVcAfterwards = "false")
        {
            var args = new[] { VcRootPath, Path.GetFileName(StagingPath), vcPid.ToString(), startVcAfterwards };
            Assembly.Load("AddonStore.Updater").EntryPoint.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Starts the Unix "true" command and waits for it, returning the id of a process that has
        /// already ended, so the updater need not wait.
        /// </summary>
        private static int ExitedPid()
        {
            using var process = Process.Start("true");
            process.WaitForExit();
            return process.Id;
        }

        [Fact]
        public void ReplacesAndDeletesFiles()
        {
            var command = Existing("My Commands/a.py");
            var text = Existing("b.txt");
            var old = Existing("Old/c.txt");
            var staged = new[]
            {
                Stage("#VCROOT#/My Commands/a.py.plas-update", "new a"),
                Stage("#VCROOT#/b.txt.plas-update", "new b"),
                Stage("#VCROOT#/Old/c.txt.plas-update", ""),
                Stage("#VCROOT#/New/d.txt.plas-update", "new d"),
            };

            Run(ExitedPid());

            Assert.Equal("new a", File.ReadAllText(command));
            Assert.Equal("new b", File.ReadAllText(text));
            Assert.False(File.Exists(old));
            Assert.Equal("new d", File.ReadAllText(Path.Combine(VcRootPath, "New/d.txt")));
            Assert.All(staged, x => Assert.False(File.Exists(x)));
        }

        [Fact]
        public void WaitsForVcToExit()
        {
            var target = Existing("a.txt");
            Stage("#VCROOT#/a.txt.plas-update", "new");
            // The one-second sleep is still running when the updater starts, so HasExited
            // afterwards shows the updater waited for it.
            using var vc = Process.Start("sleep", "1");

            Run(vc.Id);

            Assert.True(vc.HasExited);
            Assert.Equal("new", File.ReadAllText(target));
        }

        [Fact]
        public void GoesOnAtOnceAndLeavesOtherFilesAlone()
        {
            // The "-x" sibling shares the root's name as a prefix; its file must stay unchanged.
            var targets = new[] { Existing("a.txt"), Existing("b.txt"), Write(VcRootPath + "-x/c.txt", "old") };
            var staged = new[]
            {
                Stage("#VCROOT#/a.txt", "new"),
                Stage("b.txt.plas-update", "new"),
                Stage("#VCROOT#-x/c.txt.plas-update", "new"),
            };
            var watch = Stopwatch.StartNew();

            Run(ExitedPid());

            // Finishing within five seconds shows that an already exited process id causes no
            // wait.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
            Assert.All(targets, x => Assert.Equal("old", File.ReadAllText(x)));
            Assert.All(staged, x => Assert.True(File.Exists(x)));
        }

        [Fact]
        public void StartsVcAfterwards()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, VC_EXE_NAME), Path.Combine(VcRootPath, VC_EXE_NAME));
            var launched = Path.Combine(VcRootPath, "launched");

            Run(ExitedPid(), "True");

            // The test passes only if a "launched" file appears in the root within 5000 ms after
            // running with the start flag.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(launched), 5000));
        }
    }
}
