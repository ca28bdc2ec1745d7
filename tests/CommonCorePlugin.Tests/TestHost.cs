using System.Diagnostics;

namespace CommonCorePlugin.Tests
{
    /// <summary>
    /// Runs the built PluginHost as its own process, as the README's start command does.
    /// </summary>
    internal static class TestHost
    {
        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "All.sln"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        public static string PluginHostDll => Path.Combine(Root, "stubs", "PluginHost", "bin", Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))), "net10.0", "PluginHost.dll");

        /// <summary>
        /// Runs a shell command line and returns its standard output and error together.
        /// </summary>
        public static string Shell(string script, int timeoutMs = 60000)
        {
            var psi = new ProcessStartInfo("sh", new[] { "-c", script }) { RedirectStandardOutput = true, RedirectStandardError = true };
            using var proc = Process.Start(psi);
            var stdout = proc.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEndAsync();
            if (!proc.WaitForExit(timeoutMs)) proc.Kill(true);
            return stdout.Result + stderr.Result;
        }
    }
}
