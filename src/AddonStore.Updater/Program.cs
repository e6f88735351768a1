/*
 * Applies staged updates by moving files from a temp folder, keyed by a changelog hash, to their
 * matching place under a root folder given on the command line. Only staged files that end in the
 * update suffix and contain the #VCROOT# marker are taken. Main reads the arguments, collects
 * these files, waits up to ten seconds for the given process to exit, applies each file and can
 * start the launcher again. VcRootPath is shared static state that Main sets first, and
 * GetTargetPath and IsInsideVcRoot read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace FenveDor.AddonStore.Updater
{
    internal class PLASUpdater
    {
        private const string TEMP_SUBFOLDER = "FenveDorAddonStore";
        private const string UPDATE_FILE_ENDING = @".plas-update";
        private const int WAIT_FOR_VC_TIMEOUT = 10000;
        private const string VC_EXE_NAME = "VisualComponents.Engine.Launcher.exe";

        private static string VcRootPath;

        static void Main(string[] args)
        {
            // The four arguments are positional: root path, changelog hash, process id and restart
            // flag. Fewer than four, or a non-numeric id, throws here.
            VcRootPath = args[0];
            var changelogHash = args[1];
            var vcPid = int.Parse(args[2]);
            var startVcAfterwards = args[3].ToLower() == "true";

            var updateFiles = GetUpdateFiles(Path.Combine(Path.GetTempPath(), TEMP_SUBFOLDER, changelogHash));

            WaitForVCExit(vcPid);

            UpdateFiles(updateFiles);

            if (startVcAfterwards)
            {
                Process.Start(Path.Combine(VcRootPath, VC_EXE_NAME));
            }
        }

        private static IEnumerable<string> GetFilesFromDir(string path, string fileEnding)
        {
            return Directory.EnumerateFiles(path, "*" + fileEnding, SearchOption.AllDirectories);
        }

        private static List<string> GetUpdateFiles(string path)
        {
            if (!Directory.Exists(path))
            {
                return new List<string>();
            }

            return GetFilesFromDir(path, UPDATE_FILE_ENDING).Where(x => x.Contains(@"#VCROOT#")).ToList();
        }

        private static string GetTargetPath(string sourcePath)
        {
            // Everything before the marker is dropped, the marker becomes the root and the suffix
            // is removed, so ".../abc/#VCROOT#/Bin/a.dll.plas-update" with root "C:\VC" gives
            // "C:\VC/Bin/a.dll".
            return sourcePath.Substring(sourcePath.IndexOf(@"#VCROOT#")).Replace("#VCROOT#", VcRootPath).Replace(UPDATE_FILE_ENDING, "");
        }

        private static bool IsInsideVcRoot(string path)
        {
            // The separator is added so that a sibling folder such as "C:\VC2" does not match the
            // prefix "C:\VC".
            var root = Path.GetFullPath(VcRootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static void WaitForVCExit(int vcPid)
        {
            try
            {
                var vcProcess = Process.GetProcessById(vcPid);
                if(vcProcess != null && !vcProcess.HasExited)
                {
                    // Waits at most WAIT_FOR_VC_TIMEOUT milliseconds, and the update goes ahead
                    // whether or not the process has exited.
                    vcProcess.WaitForExit(WAIT_FOR_VC_TIMEOUT);
                }
            }
            catch (ArgumentException) { // vc process does not exist anymore
            }
        }

        private static void UpdateFiles(List<string> files, int maxRetries = 10)
        {
            foreach (var file in files)
            {
                // Each file gets up to maxRetries attempts 100 ms apart. If the last attempt fails
                // too, that file is skipped without notice.
                for (var i = 0; i < maxRetries; i++)
                {
                    try
                    {
                        TryToUpdateFile(file);
                        break;
                    }
                    catch (Exception) { 
                        Thread.Sleep(100);
                    }
                }
            }
        }

        private static void TryToUpdateFile(string sourcePath)
        {
            if (!File.Exists(sourcePath))
            {
                return;
            }

            var targetPath = GetTargetPath(sourcePath);

            if (!IsInsideVcRoot(targetPath))
            {
                return;
            }

            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }

            // A zero-length staged file marks a removal, so the target is not replaced and the
            // staged file is deleted as well.
            if (new FileInfo(sourcePath).Length == 0)
            {
                File.Delete(targetPath);
                File.Delete(sourcePath);

                return;
            }

            // Missing parent folders of the target are created before the move.
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            File.Move(sourcePath, targetPath);
        }
    }
}
