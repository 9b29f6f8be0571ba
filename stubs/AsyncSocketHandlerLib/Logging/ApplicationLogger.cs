// Part of the working replacement of the maker's socket-server library: the application log file.

using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using AsyncSocketHandlerLib.Configuration;
using AsyncSocketHandlerLib.Handlers;
using Ninject;

namespace AsyncSocketHandlerLib.Logging
{
    /// <summary>
    /// Writes the application log: one line per message into "&lt;program name&gt;.log" in the
    /// application folder (the name of the entry assembly, else of the application domain). When the file reaches the maximum size it is renamed to
    /// "&lt;program name&gt;.log.1" (replacing an older one) and a new file is started. Nothing is
    /// written while the logging configuration has logging switched off, or for categories the
    /// level leaves out.
    /// </summary>
    public class ApplicationLogger : IServiceLogger
    {
        private readonly object _lock = new object();
        private readonly ILoggingConfiguration _configuration;
        private readonly long _maxLogFileSize;
        private readonly ServiceLogLevel _logLevel;
        private readonly string _logFilePath;
        private StreamWriter _writer;

        /// <summary>
        /// Create the logger.
        /// </summary>
        /// <param name="configuration">The configuration that switches logging on and off.</param>
        /// <param name="maxLogFileSize">The size in bytes at which the log file is rolled over; 0 or less never rolls it.</param>
        /// <param name="logLevel">The categories to write.</param>
        [Inject]
        public ApplicationLogger(ILoggingConfiguration configuration, int maxLogFileSize, ServiceLogLevel logLevel)
        {
            this._configuration = configuration;
            this._maxLogFileSize = maxLogFileSize;
            this._logLevel = logLevel;
            var programName = Assembly.GetEntryAssembly()?.GetName().Name ?? Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            this._logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, programName + ".log");
        }

        /// <summary>
        /// Starts the logger; the start is written to the log.
        /// </summary>
        public void Start()
        {
            this.Write(ServiceLogLevel.ProgramFlowInfo | ServiceLogLevel.Services | ServiceLogLevel.Warning, "Flow", null, "Logging started");
        }

        /// <summary>
        /// Writes the stop and closes the file; a later message opens it again.
        /// </summary>
        public void Stop()
        {
            this.Write(ServiceLogLevel.ProgramFlowInfo | ServiceLogLevel.Services | ServiceLogLevel.Warning, "Flow", null, "Logging stopped");
            lock (this._lock)
            {
                this.CloseWriter();
            }
        }

        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        public void LogException(Exception exception)
        {
            this.LogException(exception, null);
        }

        /// <summary>
        /// Logs an exception with a message.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="message">What was being done; may be empty.</param>
        public void LogException(Exception exception, string message)
        {
            this.Write(ServiceLogLevel.Exception | ServiceLogLevel.Error, "Exception", null, JoinException(message, exception));
        }

        /// <summary>
        /// Logs a message from a worker thread of a service.
        /// </summary>
        /// <param name="message">The message.</param>
        public void LogThreadInfoMessage(string message)
        {
            this.Write(ServiceLogLevel.ProgramFlowInfo | ServiceLogLevel.Services, "Thread", null, message);
        }

        /// <summary>
        /// Logs a program flow message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void LogProgramFlowInfoMessage(string message)
        {
            this.Write(ServiceLogLevel.ProgramFlowInfo | ServiceLogLevel.Services | ServiceLogLevel.Warning, "Flow", null, message);
        }

        /// <summary>
        /// Logs a protocol step of a handler.
        /// </summary>
        /// <param name="handler">The handler of the connection, or null.</param>
        /// <param name="message">The message.</param>
        public void LogHandlerFlowMessage(SocketHandlerBase handler, string message)
        {
            this.Write(ServiceLogLevel.Sockets | ServiceLogLevel.Services, "Handler", handler, message);
        }

        /// <summary>
        /// Logs a socket step of a connection.
        /// </summary>
        /// <param name="handler">The handler of the connection, or null.</param>
        /// <param name="message">The message.</param>
        public void LogSocketFlowMessage(SocketHandlerBase handler, string message)
        {
            this.Write(ServiceLogLevel.Sockets, "Socket", handler, message);
        }

        /// <summary>
        /// Logs an exception of a connection.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="handler">The handler of the connection, or null.</param>
        /// <param name="message">What was being done.</param>
        public void LogSocketHandlerException(Exception exception, SocketHandlerBase handler, string message)
        {
            this.Write(ServiceLogLevel.Exception | ServiceLogLevel.Error, "Exception", handler, JoinException(message, exception));
        }

        private static string JoinException(string message, Exception exception)
        {
            return string.IsNullOrEmpty(message) ? Convert.ToString(exception) : message + Environment.NewLine + exception;
        }

        private void Write(ServiceLogLevel categories, string category, SocketHandlerBase handler, string message)
        {
            if ((this._logLevel & categories) == 0 || !this.LoggingEnabled())
            {
                return;
            }

            var line = new StringBuilder()
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
                .Append(" [").Append(Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture)).Append("] ")
                .Append(category).Append(" | ");
            if (handler != null)
            {
                line.Append(handler).Append(" | ");
            }

            line.Append(message);

            lock (this._lock)
            {
                try
                {
                    if (this._writer != null && this._maxLogFileSize > 0 && this._writer.BaseStream.Length >= this._maxLogFileSize)
                    {
                        this.CloseWriter();
                        var previousPath = this._logFilePath + ".1";
                        File.Delete(previousPath);
                        File.Move(this._logFilePath, previousPath);
                    }

                    if (this._writer == null)
                    {
                        var stream = new FileStream(this._logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                        this._writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                    }

                    this._writer.WriteLine(line.ToString());
                }
                catch (Exception)
                {
                    // a log line that cannot be written must not break the caller
                    this.CloseWriter();
                }
            }
        }

        private bool LoggingEnabled()
        {
            try
            {
                return this._configuration == null || this._configuration.LoggingEnabled;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private void CloseWriter()
        {
            if (this._writer != null)
            {
                try
                {
                    this._writer.Dispose();
                }
                catch (Exception)
                {
                }

                this._writer = null;
            }
        }
    }
}
