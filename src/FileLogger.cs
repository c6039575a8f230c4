/*
 * Writes timestamped log lines to a file under the local application data folder without blocking
 * callers. Log and LogMemory only enqueue. A background task, started by the static constructor,
 * drains the shared queue about every 100 ms and rotates the file once it grows large. Flush stops
 * that task and writes whatever remains; it cancels the one token for good, so it belongs at
 * shutdown.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace KensakuKun
{
    public static class FileLogger
    {
        /// <summary>
        /// Shared between every calling thread and the background task, so it must stay a
        /// concurrent queue.
        /// </summary>
        private static readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
        private static readonly string _logDir;
        private static readonly string _logFile;
        private const int MaxLogSize = 5 * 1024 * 1024; // 5MB
        /// <summary>
        /// Counts the current file plus four numbered backups, kensaku_kun_1 to kensaku_kun_4.
        /// </summary>
        private const int MaxGenerations = 5;
        private static readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private static readonly Task _worker;

        static FileLogger()
        {
            _logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                "Kensaku-kun", "logs");
            _logFile = Path.Combine(_logDir, "kensaku_kun.log");

            // Starts the writer as soon as the class is first touched; the task runs until Flush
            // cancels it.
            _worker = Task.Run(ProcessQueue);
        }

        public static void Log(string message)
        {
            // Only formats and enqueues; the line reaches disk on the worker's next pass or on
            // Flush.
            _queue.Enqueue($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}");
        }

        public static void LogMemory(string context)
        {
            using var proc = Process.GetCurrentProcess();
            // Integer division truncates, so 157,286,400 bytes gives 150.
            long memMb = proc.WorkingSet64 / 1024 / 1024;
            int gc0 = GC.CollectionCount(0);
            int gc1 = GC.CollectionCount(1);
            int gc2 = GC.CollectionCount(2);
            Log($"[Memory:{context}] WorkSet={memMb}MB, GC(0)={gc0}, GC(1)={gc1}, GC(2)={gc2}");
        }

        public static void Flush()
        {
            try
            {
                _cts.Cancel();
                // The background loop finishes the lines it is writing first, so its open file
                // handle doesn't block the writer below.
                try { _worker.Wait(); } catch (AggregateException) { }
                // Lines logged before the worker stopped, or while it was waiting, are written
                // here in queue order.
                if (!_queue.IsEmpty)
                {
                    if (!Directory.Exists(_logDir)) Directory.CreateDirectory(_logDir);
                    using var writer = new StreamWriter(_logFile, append: true, System.Text.Encoding.UTF8);
                    while (_queue.TryDequeue(out var line))
                    {
                        writer.WriteLine(line);
                    }
                }
            }
            catch
            {
                // Ignored on shutdown
            }
        }

        private static async Task ProcessQueue()
        {
            while (!_cts.Token.IsCancellationRequested)
            {
                if (_queue.IsEmpty)
                {
                    // Cancelling during this wait throws out of the loop, which Flush's Wait sees
                    // as an AggregateException.
                    await Task.Delay(100, _cts.Token);
                    continue;
                }

                try
                {
                    if (!Directory.Exists(_logDir)) Directory.CreateDirectory(_logDir);
                    using var writer = new StreamWriter(_logFile, append: true, System.Text.Encoding.UTF8);
                    
                    while (_queue.TryDequeue(out var line))
                    {
                        await writer.WriteLineAsync(line);
                    }
                }
                catch
                {
                    await Task.Delay(500, _cts.Token); // Backoff on error
                }

                // Runs after the writer is disposed, so the current file is closed by the time it
                // may be moved.
                RotateLogsIfNecessary();
            }
        }

        private static void RotateLogsIfNecessary()
        {
            try
            {
                if (!File.Exists(_logFile)) return;

                var info = new FileInfo(_logFile);
                // The threshold is 5,242,880 bytes; smaller files are left alone.
                if (info.Length < MaxLogSize) return;

                // Shift old logs: _3 -> _4, _2 -> _3, _1 -> _2, current -> _1
                for (int i = MaxGenerations - 1; i >= 1; i--)
                {
                    // Walks from the oldest slot down: i=4 moves _3 to _4, replacing it, and i=1
                    // renames the live file to _1, so the next write starts a fresh file.
                    string src = i == 1 ? _logFile : Path.Combine(_logDir, $"kensaku_kun_{i - 1}.log");
                    string dest = Path.Combine(_logDir, $"kensaku_kun_{i}.log");

                    if (File.Exists(src))
                    {
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(src, dest);
                    }
                }
            }
            catch
            {
                // Ignore rotation errors if locked
            }
        }
    }
}
