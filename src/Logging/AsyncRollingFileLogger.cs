/*
 * Queues text log events from any thread and writes them to size-limited UTF-8 files in a folder
 * under the user's personal directory, using one long-running background task. LogAsync only
 * enqueues. ProcessLogQueue drains the queue in batches and passes each batch to
 * WriteLogEntriesToFile, which picks the target file, appends the batch, and deletes the oldest
 * files once the current file reaches the size limit. All state is static and is set up in the
 * static constructor, so the worker starts on first use of the type. Shutdown stops intake and
 * waits a bounded time for the worker to drain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalroLor.Logging
{
    public class AsyncRollingFileLogger
    {
        /// <summary>
        /// Files are named with DateTime.Now.Ticks, which has the same digit count across current
        /// dates, so sorting the names as strings also sorts the files by creation time.
        /// </summary>
        private const string LogFileNameFormat = "sybenogateway_log_{0}.txt";
        /// <summary>
        /// The size is checked only after a whole batch is written, so a file can pass 1 MB by up
        /// to one batch before the next write moves to a new file.
        /// </summary>
        private const long MaxFileSizeBytes = 1 * 1024 * 1024; // 1MB
        /// <summary>
        /// Rotation deletes files while at least this many exist, which leaves two; the next write
        /// after rotation starts a third.
        /// </summary>
        private const int MaxLogFiles = 3;

        private static readonly string _logDirectory;
        private static readonly BlockingCollection<LocalLogEntry> _logQueue;
        private static readonly SemaphoreSlim _semaphore;
        private static readonly Task _processTask;
        private static readonly object _lockObject = new object();
        private static volatile bool _isInitialized = false;

        static AsyncRollingFileLogger()
        {
            _logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GarveRix5");

            // The queue is unbounded, so LogAsync never blocks waiting for space.
            _logQueue = new BlockingCollection<LocalLogEntry>(new ConcurrentQueue<LocalLogEntry>());
            _semaphore = new SemaphoreSlim(1, 1);

            // Background task başlat
            _processTask = Task.Factory.StartNew(
                ProcessLogQueue,
                TaskCreationOptions.LongRunning
            );
        }

        public static void LogAsync(string eventType, string description)
        {
            // An event with an empty type or empty description is dropped silently.
            if (string.IsNullOrEmpty(eventType) || string.IsNullOrEmpty(description))
                return;

            try
            {
                var logEntry = new LocalLogEntry(eventType, description, DateTime.Now);

                // Once Shutdown has called CompleteAdding, Add throws and the catch reports it to
                // the console, so events logged after that are lost.
                _logQueue.Add(logEntry);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Log queue'ya eklenirken hata: {ex.Message}");
            }
        }

        private static void ProcessLogQueue()
        {
            // IsCompleted becomes true only after CompleteAdding and once the queue is empty, so
            // entries still queued during Shutdown are written.
            while (!_logQueue.IsCompleted)
            {
                try
                {
                    var entries = new List<LocalLogEntry>();

                    // Batch processing - birden fazla entry'yi bir arada işle
                    while (_logQueue.TryTake(out var entry, 100)) // 100ms timeout
                    {
                        if (entry != null)
                        {
                            entries.Add(entry);
                        }

                        // Max 50 entry batch size
                        if (entries.Count >= 50)
                            break;
                    }

                    if (entries.Count > 0)
                    {
                        // Wait blocks this dedicated thread until the batch is on disk, so batches
                        // are written one at a time and in queue order.
                        WriteLogEntriesToFile(entries).Wait();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Log işlenirken hata: {ex.Message}");
                    // A batch whose write failed is not retried; the pause stops repeated failures
                    // from spinning the loop.
                    Thread.Sleep(1000); // Hata durumunda biraz bekle
                }
            }
        }

        private static async Task WriteLogEntriesToFile(List<LocalLogEntry> entries)
        {
            if (!entries.Any())
                return;

            // The semaphore lets only one writer at a time through file choice, append and
            // rotation.
            await _semaphore.WaitAsync();
            try
            {
                EnsureDirectoryExists();
                var currentFile = await GetCurrentLogFileAsync();

                using (var writer = new StreamWriter(currentFile, true, System.Text.Encoding.UTF8, 8192))
                {
                    // Batch yazma
                    foreach (var entry in entries)
                    {
                        await writer.WriteLineAsync(entry.Format());
                    }
                    await writer.FlushAsync();
                }

                // Rotation is checked after the write, against the size this batch produced.
                await CheckAndRotateLogsIfNeeded(currentFile);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private static void EnsureDirectoryExists()
        {
            // This is double-checked locking: the volatile flag skips the lock once the directory
            // is known to exist.
            if (!_isInitialized)
            {
                lock (_lockObject)
                {
                    if (!_isInitialized)
                    {
                        try
                        {
                            if (!Directory.Exists(_logDirectory))
                            {
                                Directory.CreateDirectory(_logDirectory);
                            }
                            _isInitialized = true;
                        }
                        catch (Exception ex)
                        {
                            // On failure the flag stays false, so the next batch tries to create
                            // the directory again.
                            Console.WriteLine($"Log dizini oluşturulurken hata: {ex.Message}");
                        }
                    }
                }
            }
        }

        private static async Task<string> GetCurrentLogFileAsync()
        {
            return await Task.Run(() =>
            {
                try
                {
                    var files = Directory.GetFiles(_logDirectory, "sybenogateway_log_*.txt")
                        .OrderByDescending(f => f)
                        .ToList();

                    // A new tick-named file is used when no files exist yet or when the newest one
                    // has reached 1 MB; otherwise appending continues in the newest file.
                    if (files.Count == 0 || new FileInfo(files[0]).Length >= MaxFileSizeBytes)
                    {
                        return Path.Combine(_logDirectory, string.Format(LogFileNameFormat, DateTime.Now.Ticks));
                    }

                    return files[0];
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Log dosyası alınırken hata: {ex.Message}");
                    return Path.Combine(_logDirectory, string.Format(LogFileNameFormat, DateTime.Now.Ticks));
                }
            });
        }

        private static async Task CheckAndRotateLogsIfNeeded(string currentFile)
        {
            try
            {
                var fileInfo = new FileInfo(currentFile);
                if (fileInfo.Length >= MaxFileSizeBytes)
                {
                    await RotateLogFilesAsync();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Log rotasyonu kontrol edilirken hata: {ex.Message}");
            }
        }

        private static async Task RotateLogFilesAsync()
        {
            await Task.Run(() =>
            {
                try
                {
                    var files = Directory.GetFiles(_logDirectory, "sybenogateway_log_*.txt")
                        .OrderByDescending(f => f)
                        .ToList();

                    // En eski dosyaları sil
                    while (files.Count >= MaxLogFiles)
                    {
                        var oldestFile = files.Last();
                        try
                        {
                            if (File.Exists(oldestFile))
                            {
                                File.Delete(oldestFile);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Log dosyası silinirken hata: {ex.Message}");
                        }
                        // The entry is removed from the list even when deletion fails, so the loop
                        // always ends.
                        files.RemoveAt(files.Count - 1);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Log dosyaları rotate edilirken hata: {ex.Message}");
                }
            });
        }

        // Application shutdown'da graceful shutdown için
        public static void Shutdown()
        {
            try
            {
                _logQueue.CompleteAdding();
                // The wait lasts at most 5 seconds; any entries still queued after that are not
                // written before Shutdown returns.
                Task.WaitAll(new[] { _processTask }, TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Logger kapatılırken hata: {ex.Message}");
            }
        }
    }
}
