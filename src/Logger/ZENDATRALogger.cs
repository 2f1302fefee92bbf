/*
 * Appends timestamped debug messages to a text file under the site's Logs folder, and can also
 * delete, name or read back that same file. The path is resolved once in the constructor from
 * PluginLog.SystemName, with dots replaced by underscores. Messages are written only when the
 * constructor flag is true. Writing and clearing swallow all exceptions, and reading returns null
 * when the file is missing or cannot be read.
 */
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Logging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Logger
{
    public class ZENDATRALogger
    {
        private readonly INopFileProvider _fileProvider;

        private readonly bool _showDebugInfo;
        private string _fileName;
        private string _filePath;

        public ZENDATRALogger(bool showDebugInfo = false)
        {
            _showDebugInfo = showDebugInfo;
            _fileName = PluginLog.SystemName;
            _fileName = _fileName.Replace(".", "_");
            // Falls back to a fixed name when the system name is empty, so the file is not named
            // just ".txt".
            if (_fileName.Length == 0)
            {
                _fileName = "ZENDATRALogger";
            }

            _fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            _filePath = _fileProvider.MapPath("~/Logs/" + _fileName + ".txt");
        }

        public async Task LogMessageAsync(string message)
        {
            try
            {
                // Returns before touching the file system, so with debug output off no log file is
                // created.
                if (!_showDebugInfo)
                {
                    return;
                }

                // Puts an ISO 8601 round-trip timestamp on its own line above each message.
                message = string.Format("{0}{1}{2}", DateTime.Now.ToString("o"), Environment.NewLine, message);

                try
                {
                    // Deletes the file once it exceeds 10485760 bytes (10 MB), so the append below
                    // starts a fresh file; a failure here is ignored and the write still proceeds.
                    if (_fileProvider.FileExists(_filePath) && _fileProvider.FileLength(_filePath) > 10485760)
                    {
                        _fileProvider.DeleteFile(_filePath);
                    }
                }
                catch
                {
                }

                // Append mode creates the file if it is missing, and FileShare.Read lets other
                // readers open it during the write.
                using (var fs = new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.Read))
                using (var sw = new StreamWriter(fs))
                {
                    await sw.WriteLineAsync(message);
                }
            }
            catch
            {
            }
        }

        public void ClearLogFile()
        {
            try
            {
                if (_fileProvider.FileExists(_filePath))
                {
                    _fileProvider.DeleteFile(_filePath);
                }
            }
            catch
            {
            }
        }

        public string GetFileName()
        {
            return _fileProvider.GetFileName(_filePath);
        }

        public string GetLogFilePath()
        {
            return _filePath;
        }

        public async Task<byte[]> ReadAllBytesAsync()
        {
            if (!_fileProvider.FileExists(_filePath))
            {
                // Callers must handle null for both a missing file and a failed read.
                return null;
            }

            try
            {
                return await _fileProvider.ReadAllBytesAsync(_filePath);
            }
            catch
            {
                return null;
            }
        }
    }
}
