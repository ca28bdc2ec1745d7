/*
 * Follows a text file as it grows and raises LineOutput for each line read. Start opens a shared
 * read stream, emits the lines already present, then triggers further reads either from
 * FileSystemWatcher size changes or from a background loop every Interval milliseconds. All reads
 * go through ReadNewLines, which resumes from lastPosition and is synchronized, so watcher events
 * and polling never read at the same time. Stop tears down whichever trigger was set up, then
 * closes the stream.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ModuleShared
{
    public sealed class FileTailLogger : IDisposable
    {
        /// <summary>
        /// Fixed at construction; Start and Stop both branch on it, with EventLog treated like
        /// FileSystemWatcher, and any other value gets only the initial read.
        /// </summary>
        private readonly MonitorMethod MonitorMethod;
        private bool isRunning;
        private FileStream fileStream;
        private FileSystemWatcher fileWatcher;
        private long lastPosition;
        private readonly string filename;
        private CancellationTokenSource cancellationTokenSource;
        private Task pollingTask;

        public event EventHandler<EventArgs<string>> LineOutput;

        public int Interval { get; set; }

        public FileTailLogger(string filename, MonitorMethod monitorMethod)
        {
            MonitorMethod = monitorMethod;
            Interval = 100; // Default interval of 100 milliseconds
            // Made absolute once so the watcher's directory and file name split correctly for
            // relative paths.
            this.filename = Path.GetFullPath(filename); // Ensure the path is absolute
        }

        public void Start()
        {
            if (isRunning)
            {
                throw new InvalidOperationException("FileTailLogger is already running.");
            }

            isRunning = true;

            if (!File.Exists(filename))
            {
                // An empty file is created so the stream and the watcher have something to open.
                File.WriteAllText(filename, string.Empty);
            }

            // FileShare.ReadWrite lets the writing process keep appending while this stream is
            // open.
            fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            lastPosition = 0;

            ReadNewLines(); // Initial read of existing lines

            if (MonitorMethod == MonitorMethod.EventLog || MonitorMethod == MonitorMethod.FileSystemWatcher)
            {
                // Only size changes raise Changed, so appends trigger a read.
                fileWatcher = new FileSystemWatcher(Path.GetDirectoryName(filename), Path.GetFileName(filename))
                {
                    NotifyFilter = NotifyFilters.Size,
                    EnableRaisingEvents = true
                };

                fileWatcher.Changed += FileChanged;
            }
            else if (MonitorMethod == MonitorMethod.PollInterval)
            {
                //Polling the log
                cancellationTokenSource = new CancellationTokenSource();
                // The token reaches both Task.Run and Task.Delay, so Cancel ends the loop without
                // waiting out the interval.
                pollingTask = Task.Run(() => ReadLogFile(cancellationTokenSource.Token), cancellationTokenSource.Token);
            }
        }

        public void Stop()
        {
            if (!isRunning)
            {
                return;
            }
            isRunning = false;
            if (MonitorMethod == MonitorMethod.EventLog || MonitorMethod == MonitorMethod.FileSystemWatcher)
            {
                var watcher = fileWatcher;
                if (watcher != null)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Changed -= FileChanged;
                    watcher.Dispose();
                }
                fileWatcher = null;
            }
            else if (MonitorMethod == MonitorMethod.PollInterval)
            {
                //Polling the log
                var cts = cancellationTokenSource;
                cts?.Cancel();
                // Waits for the loop to end before the stream is disposed; a cancelled delay
                // surfaces as OperationCanceledException, possibly wrapped once in
                // AggregateException, and is swallowed while other failures propagate.
                try { pollingTask?.Wait(); }
                catch (OperationCanceledException) { }
                catch (AggregateException ex) when (ex.InnerExceptions.Count == 1 && ex.InnerExceptions[0] is OperationCanceledException) { }

                cts?.Dispose();
                cancellationTokenSource = null;
                pollingTask = null;
            }

            // Closed last, after both triggers are stopped.
            fileStream?.Dispose();
            fileStream = null;
        }

        private void FileChanged(object sender, FileSystemEventArgs e) => ReadNewLines();

        private async Task ReadLogFile(CancellationToken cancellationToken)
        {
            while (isRunning && !cancellationToken.IsCancellationRequested)
            {
                ReadNewLines();
                await Task.Delay(Interval, cancellationToken);
            }
        }

        /// <summary>
        /// Synchronized locks on the instance for the whole method.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void ReadNewLines()
        {
            try
            {
                // If the stream is gone, e.g. disposed by Stop, the read is skipped silently. A file
                // cut shorter than the last position is read again from its start.
                if (fileStream.Length < lastPosition) lastPosition = 0;
                fileStream.Seek(lastPosition, SeekOrigin.Begin);
            }
            catch { return; }

            // Detects encoding from byte order marks, uses the default buffer size, and leaves
            // fileStream open for the next call.
            using (var reader = new StreamReader(fileStream, Encoding.Default, true, -1, leaveOpen: true))
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        LineOutput?.Invoke(this, new EventArgs<string>(line));
                    }
                }
                catch (System.ObjectDisposedException) { return; }
              
                // Once ReadLine returns null the reader has drawn the stream to its end, so
                // Position marks where the next call resumes.
                lastPosition = fileStream.Position;
            }
        }

        public void Dispose()
        {
            // Clearing the flag ends the polling loop at its next check; a later read then finds
            // the stream disposed and returns.
            isRunning = false;
            fileWatcher?.Dispose();
            fileStream?.Dispose();
            cancellationTokenSource?.Dispose();
        }
    }
}
