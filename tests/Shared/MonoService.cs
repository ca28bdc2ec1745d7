using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IBSS.Libraries.Common;

namespace Tests.Shared
{
    /// <summary>
    /// A service run under mono-service, as the README starts it, from a copy of the test's output
    /// in a folder of its own; its store and logs are there.
    /// </summary>
    public abstract class MonoService : IDisposable
    {
        private readonly string exe;
        private readonly string logFile;

        protected MonoService(string prefix, string exe, string logFile)
        {
            this.exe = exe;
            this.logFile = logFile;
            Folder = Path.Combine(Path.GetTempPath(), prefix + "-" + Guid.NewGuid().ToString("N"));
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in Directory.GetFiles(bin, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(Folder, file.Substring(bin.Length).TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public string Folder { get; }

        public JsonStore Store => new JsonStore("Data Source=" + Path.Combine(Folder, "store"));

        public string Log
        {
            get
            {
                var path = Path.Combine(Folder, "logs", logFile);
                if (!File.Exists(path)) return "";
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return reader.ReadToEnd();
            }
        }

        public bool Running => File.Exists(Path.Combine(Folder, "lock"));

        /// <summary>
        /// Starts the service and waits up to 40 s for its log to show the text.
        /// </summary>
        protected void Start(string waitFor)
        {
            Process.Start(new ProcessStartInfo("mono-service", $"-l:{Folder}/lock -d:{Folder} {Folder}/{exe}") { UseShellExecute = false }).WaitForExit();
            for (var i = 0; i < 200 && !Log.Contains(waitFor); i++) Thread.Sleep(200);
        }

        public void Stop()
        {
            var lockFile = Path.Combine(Folder, "lock");
            if (File.Exists(lockFile))
            {
                Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
                for (var i = 0; i < 50 && File.Exists(lockFile); i++) Thread.Sleep(200);
            }
        }

        public void Dispose() => Stop();
    }
}
