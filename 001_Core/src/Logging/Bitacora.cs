/*
 * Lazily builds one shared Serilog logger that writes daily-rolled files into the application's
 * log folder, and Cerrar disposes it to flush pending output.
 */
using Core.Storage;
using Serilog;
using Serilog.Events;

namespace Core.Logging
{
    public static class Bitacora
    {
        private static Serilog.Core.Logger? _logger;
        /// <summary>
        /// The first read builds the logger through Crear and caches it in _logger, and later reads
        /// reuse it.
        /// </summary>
        public static Serilog.ILogger Log => _logger ?? (_logger = Crear());
        public static string CarpetaLogs => CarpetasApp.Logs;
        private static Serilog.Core.Logger Crear()
        {
            var carpeta = CarpetaLogs;
            try
            {
                // A failure to create the folder is ignored, so logger setup still goes ahead.
                System.IO.Directory.CreateDirectory(carpeta);
            }
            catch
            {
            }
            // Daily rolling inserts the date between the hyphen and the extension.
            var archivo = System.IO.Path.Combine(carpeta, "xmlauditorpro-.log");
            // Each file is capped at 1 GiB, and 30 files are kept.
            return new LoggerConfiguration().MinimumLevel.Information().Enrich.FromLogContext().WriteTo.File(archivo, rollingInterval: RollingInterval.Day, fileSizeLimitBytes: 1024L * 1024 * 1024, retainedFileCountLimit: 30, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}").CreateLogger();
        }
        /// <summary>
        /// Does nothing if Log was never read.
        /// </summary>
        public static void Cerrar() => _logger?.Dispose();
    }
}
