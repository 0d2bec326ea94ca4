/*
 * Registers an AssemblyResolve handler once per AppDomain. When normal binding fails, it looks for
 * "<simple name>.dll" first beside this assembly and then in a fixed folder under Program Files
 * (x86), returning the first file that exists and loads. Successes and failures are appended to a
 * log file in the application base directory. Null is returned when nothing loads, so binding
 * fails as it otherwise would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Smart.CustomComponents
{
    internal static class RuntimeDependencyResolver
    {
        private static readonly object lockObj = new object();
        private static bool registered;

        public static void EnsureRegistered()
        {
            // Double-checked: the unlocked test skips the lock once registered, and the test
            // inside the lock stops two threads from both attaching the handler.
            if (registered) return;

            lock (lockObj)
            {
                if (registered) return;
                AppDomain.CurrentDomain.AssemblyResolve += ResolveFromLibraryLocations;
                registered = true;
            }
        }

        private static Assembly ResolveFromLibraryLocations(object sender, ResolveEventArgs args)
        {
            try
            {
                string name = args.Name;
                int comma = name.IndexOf(',');
                if (comma > 0) name = name.Substring(0, comma);
                name = name.Trim();
                if (name.Length == 0) return null;

                string currentDir = null;
                try
                {
                    // If the directory of this assembly can't be determined, the catch leaves
                    // currentDir null and only the Program Files folder is tried.
                    currentDir = Path.GetDirectoryName(typeof(RuntimeDependencyResolver).Assembly.Location);
                }
                catch
                {
                }

                var candidates = new List<string>();
                if (!string.IsNullOrEmpty(currentDir))
                    candidates.Add(Path.Combine(currentDir, name + ".dll"));

                // 兜底路径：SharpDevelop 安装目录。
                string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                if (!string.IsNullOrEmpty(programFilesX86))
                    candidates.Add(Path.Combine(programFilesX86, "SharpDevelop", "5.2", "bin", name + ".dll"));

                foreach (string path in candidates)
                {
                    if (!File.Exists(path)) continue;
                    try
                    {
                        // A candidate that exists but fails to load is logged, and the next
                        // candidate is tried.
                        Assembly asm = Assembly.LoadFrom(path);
                        Log("AssemblyResolve fallback: " + args.Name + " -> " + path);
                        return asm;
                    }
                    catch (Exception ex)
                    {
                        Log("AssemblyResolve fallback failed for " + args.Name + " from " + path + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("AssemblyResolve fallback error for " + args.Name + ": " + ex.Message);
            }

            return null;
        }

        private static void Log(string message)
        {
            try
            {
                // Any logging error is swallowed, so writing the log cannot make resolution fail.
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DockWindows.Log.txt");
                File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
