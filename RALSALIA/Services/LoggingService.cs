using System;
using System.IO;

namespace RALSALIA.Services
{
    /// <summary>
    /// Servicio para manejo de logs con rotación automática
    /// </summary>
    public class LoggingService
    {
        private readonly string _logFilePath;
        private readonly string _logDirectory;
        private const int RetentionDays = 30;
        private readonly object _lockObject = new object();

        public LoggingService(string logDirectory = "Logs")
        {
            _logDirectory = logDirectory;
            
            // Crear directorio de logs si no existe
            if (!Directory.Exists(_logDirectory))
            {
                Directory.CreateDirectory(_logDirectory);
            }
            
            // Limpiar logs antiguos al iniciar
            CleanupOldLogs();
            
            // Generar nombre de archivo con fecha y hora
            var fileName = $"RALSALIA_{DateTime.Now:yyyyMMdd_HHmmss}.log";
            // There is one file per instance, and its name matches the cleanup pattern
            // "RALSALIA_*.log". Two instances created within the same second share a file.
            _logFilePath = Path.Combine(_logDirectory, fileName);
        }

        /// <summary>
        /// Registra un mensaje informativo
        /// </summary>
        public void LogInfo(string message)
        {
            WriteLog("INFO", message);
        }

        /// <summary>
        /// Registra un mensaje de advertencia
        /// </summary>
        public void LogWarning(string message)
        {
            WriteLog("WARNING", message);
        }

        /// <summary>
        /// Registra un mensaje de error
        /// </summary>
        public void LogError(string message)
        {
            WriteLog("ERROR", message);
        }

        /// <summary>
        /// Registra una excepción completa
        /// </summary>
        public void LogError(Exception ex)
        {
            // Inner exceptions are not included.
            var message = $"{ex.Message}\n{ex.StackTrace}";
            WriteLog("ERROR", message);
        }

        /// <summary>
        /// Escribe un mensaje en el archivo de log
        /// </summary>
        private void WriteLog(string level, string message)
        {
            // The lock serialises writes from this instance only.
            lock (_lockObject)
            {
                try
                {
                    var logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
                    // The file is created on the first write, so it does not exist until something
                    // is logged.
                    File.AppendAllText(_logFilePath, logEntry + Environment.NewLine);
                }
                catch
                {
                    // Silenciar errores de escritura de log para no interrumpir la aplicación
                }
            }
        }

        /// <summary>
        /// Obtiene la ruta del archivo de log actual
        /// </summary>
        public string GetLogFilePath()
        {
            return _logFilePath;
        }

        /// <summary>
        /// Elimina logs con más de 30 días de antigüedad
        /// </summary>
        private void CleanupOldLogs()
        {
            try
            {
                // Age is judged by LastWriteTime, not by the date in the name. A file still being
                // appended to is kept.
                var cutoffDate = DateTime.Now.AddDays(-RetentionDays);
                // Only top-level files matching the pattern are considered. Other files in the
                // directory are never deleted.
                var logFiles = Directory.GetFiles(_logDirectory, "RALSALIA_*.log", SearchOption.TopDirectoryOnly);

                foreach (var logFile in logFiles)
                {
                    // Each file has its own catch, so one undeletable file does not stop the rest.
                    try
                    {
                        var fileInfo = new FileInfo(logFile);
                        if (fileInfo.LastWriteTime < cutoffDate)
                        {
                            fileInfo.Delete();
                        }
                    }
                    catch
                    {
                        // Silenciar errores al eliminar archivos individuales
                    }
                }
            }
            catch
            {
                // Silenciar errores en la limpieza de logs
            }
        }
    }
}
