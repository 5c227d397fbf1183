/*
 * Appends redacted, timestamped messages to one log file under App_Data, and lets callers clear,
 * locate or read that file. Messages are written only when the instance was created with
 * showDebugInfo set. The file path is built once and cached in a static field, so all instances
 * share one file. A static one-slot semaphore puts every write, clear and read in turn. Write and
 * clear failures are swallowed, and reading returns null on any failure.
 */
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.BillbeeIntegration.Logger
{
    public class ZENDATRALogger
    {
        /// <summary>
        /// When false, LogMessageAsync returns before redacting or touching the file.
        /// </summary>
        private readonly bool _showDebugInfo;

        /// <summary>
        /// 10 × 1024 × 1024 = 10,485,760 bytes; a write that finds the file larger deletes it
        /// before appending.
        /// </summary>
        private const long MaxFileLength = 10 * 1024 * 1024;

        private static string? _logFilePath;

        private static readonly SemaphoreSlim LogLock = new(1, 1);

        public ZENDATRALogger(bool showDebugInfo = false)
        {
            _showDebugInfo = showDebugInfo;
        }

        private static string LogFilePath()
        {
            if (_logFilePath == null)
            {
                // Dots become underscores, so a system name "A.B" gives "A_B.log".
                var fileName = PluginLog.SystemName.Replace(".", "_");
                if (fileName.Length == 0)
                {
                    fileName = "plugin";
                }

                var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
                _logFilePath = fileProvider.MapPath("~/App_Data/" + fileName + ".log");
            }

            return _logFilePath;
        }

        public async Task LogMessageAsync(string message)
        {
            try
            {
                if (!_showDebugInfo)
                {
                    return;
                }

                // The redactor also caps the message at 64 KiB before it is written.
                message = BillbeeLogRedactor.Redact(message);
                message = $"[{DateTime.Now:dd.MM.yyyy HH:mm:ss.fff}]{Environment.NewLine + message}";

                await LogLock.WaitAsync();
                try
                {
                    // The size check and delete happen inside the lock, so no other write can
                    // append between them.
                    var fileInfo = new FileInfo(LogFilePath());
                    if (fileInfo.Exists && fileInfo.Length > MaxFileLength)
                    {
                        fileInfo.Delete();
                    }

                    await using var fs = new FileStream(fileInfo.FullName, FileMode.Append, FileAccess.Write, FileShare.Read);
                    await using var sw = new StreamWriter(fs);
                    await sw.WriteLineAsync(message);
                }
                finally
                {
                    LogLock.Release();
                }
            }
            catch
            {
            }
        }

        public void ClearLogFile()
        {
            // A blocking wait, unlike the async waits used for writing and reading.
            LogLock.Wait();
            try
            {
                var fileInfo = new FileInfo(LogFilePath());
                if (fileInfo.Exists)
                {
                    fileInfo.Delete();
                }
            }
            catch
            {
            }
            finally
            {
                LogLock.Release();
            }
        }

        public string GetLogFilePath() => LogFilePath();

        public async Task<byte[]?> ReadAllBytesAsync()
        {
            await LogLock.WaitAsync();
            try
            {
                var path = LogFilePath();
                if (!File.Exists(path))
                {
                    return null;
                }

                return await File.ReadAllBytesAsync(path);
            }
            catch
            {
                return null;
            }
            finally
            {
                LogLock.Release();
            }
        }
    }
}
