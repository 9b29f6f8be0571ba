/*
 * Wraps a Dart.Telnet session in the ITelnet contract: it opens a TCP session, writes lines ending
 * in Environment.NewLine, and reads replies on a background task. Read starts PerformRead on that
 * task and blocks, polling it every 100 ms, then normalizes line endings, strips the echoed
 * command and logs the text. PerformRead collects chunks until the session drops, Cancel is
 * called, a termination pattern matches, a set number of pauses has passed, or one silence lasts
 * longer than ReadTimeOut. Progress is reported through settable delegates, and all log text goes
 * out through LogMessage with a debug flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dart.Telnet;

namespace GaldaTro.Terminals
{
    public class Telnet : ITelnet
    {
        /// <summary>
        /// This is the one library session used by every member. It is created in the constructor
        /// and never replaced, so Connect, Read, WriteLine and Disconnect all act on the same
        /// object.
        /// </summary>
        private readonly Dart.Telnet.Telnet _telnet;
        /// <summary>
        /// Each Read replaces this token source, and Cancel and PerformRead use the current one, so
        /// Cancel affects only the read in progress.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Holds the task of the most recent Read, used only by IsReading.
        /// </summary>
        private Task<string> _readTask;
        /// <summary>
        /// The value is in seconds. It serves as the socket receive timeout, after multiplying by
        /// 1000, and as the longest silence PerformRead waits through.
        /// </summary>
        private const int ReadTimeOut = 30;

        public Telnet()
        {
            _telnet = new Dart.Telnet.Telnet();
            _telnet.SocketOption.ReceiveTimeout = ReadTimeOut * 1000;

            _telnet.Error += (o, args) =>
                             {
                                 // The library may pass no arguments or no exception, so both
                                 // cases fall back to a fixed message rather than throwing inside
                                 // the handler.
                                 var ex = args?.GetException();
                                 var additionalInformation = ex != null ? ex.ToString() : "No additional details available.";
                                 LogLine("An error occurred during the telnet session: {0}", additionalInformation);
                             };

            // Library state changes are forwarded to StateChanged, so subscribers also see changes
            // that no method of this class caused.
            _telnet.StateChanged += (o, args) =>
                                    {
                                        NotifyStateChanged();
                                    };
        }

        #region ITelnet Members

        #region Events

        public EventHandler StateChanged { get; set; }

        public EventHandler Reading { get; set; }

        public EventHandler ReadCompleted { get; set; }

        public EventHandler Writing { get; set; }

        public EventHandler WriteCompleted { get; set; }

        public EventHandler Waiting { get; set; }

        public EventHandler<LogLineEventArgs> LogMessage { get; set; }

        #endregion

        #region Notify on events

        /// <summary>
        /// Each notifier copies its delegate into a local first, so a handler removed on another
        /// thread between the null check and the call cannot cause a null dereference.
        /// </summary>
        private void NotifyStateChanged()
        {
            var handler = StateChanged;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void NotifyReading()
        {
            var handler = Reading;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void NotifyReadCompleted()
        {
            var handler = ReadCompleted;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void NotifyWriting()
        {
            var handler = Writing;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void NotifyWriteCompleted()
        {
            var handler = WriteCompleted;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void NotifyWaiting()
        {
            var handler = Waiting;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void NotifyOnLog(string message, bool debug = false)
        {
            var handler = LogMessage;

            if (handler != null)
            {
                // Debug is true only for messages from LogDebugLine, which lets a listener filter
                // out the verbose read tracing.
                var args = new LogLineEventArgs { Message = message, Debug = debug };
                handler(this, args);
            }
        }

        #endregion

        /// <summary>
        /// When true, every written line and every non-empty reply is also logged as a normal line,
        /// marked with &gt;&gt;&gt; or &lt;&lt;&lt;.
        /// </summary>
        public bool LogTerminalInformation { get; set; }

        public bool Connected { get { return _telnet.State != ConnectionState.Disconnected; } }

        /// <summary>
        /// True while the background read task of the current Read has not yet completed.
        /// </summary>
        public bool IsReading { get { var task = _readTask; return task != null && !task.IsCompleted; } }

        /// <summary>
        /// Reports false while the library has no network stream, rather than dereferencing null.
        /// </summary>
        public bool DataAvailable { get { return _telnet.NetworkStream != null && _telnet.NetworkStream.DataAvailable; } }

        /// <summary>
        /// Log a line
        /// </summary>
        /// <param name="format">
        /// Format.
        /// </param>
        /// <param name="args">
        /// Arguments.
        /// </param>
        private void LogLine(string format, params object[] args)
        {
            // Data such as chunks and replies is passed as arguments rather than in the format, so
            // braces in it are not read as placeholders.
            this.NotifyOnLog(string.Format(format, args));
        }

        /// <summary>
        /// Log a debug line
        /// </summary>
        /// <param name="format">
        /// Format.
        /// </param>
        /// <param name="args">
        /// Arguments.
        /// </param>
        private void LogDebugLine(string format, params object[] args)
        {
            this.NotifyOnLog(string.Format(format, args), true);
        }

        public void Connect(string hostname, int port)
        {
            var endPoint = new Dart.Telnet.IPEndPoint(hostname) { Port = port };

            var tcpSession = new TcpSession(endPoint);

            _telnet.Connect(tcpSession);
        }

        public void ConnectSerial(string portname, string portConfiguration)
        {
            throw new NotSupportedException();
        }

        public void Disconnect()
        {
            var telnet = _telnet;

            if (telnet != null)
            {
                LogLine("Disconnecting.");
                telnet.Close();
                LogLine("Disconnected.");
            }
        }

        /// <summary>
        /// Read the data in the network stream.
        /// </summary>
        /// <param name="command">
        /// The command that elicited the response being read.
        /// </param>
        /// <param name="removeEcho">
        /// Wheter or not to remove the command that echoed before the response.
        /// </param>
        /// <param name="termination">
        /// A regular expression that if matched against the response being read will terminate reading.
        /// </param>
        /// <param name="maxInterrupts">
        /// The maximum number of times no data is available while reading.
        /// </param>
        /// <returns>
        /// The data read from the network stream.
        /// </returns>
        public string Read(string command = null, bool removeEcho = true, string termination = null, int maxInterrupts = 0)
        {
            LogDebugLine("Reading...");

            // Each read gets a fresh token source, so a Cancel aimed at an earlier read does not
            // stop this one.
            _cancellationTokenSource = new CancellationTokenSource();

            NotifyReading();

            // The read runs on a thread-pool task while this thread waits, which lets Waiting fire
            // during long silences. The task is also stored so IsReading can report on it.
            var asyncRead = _readTask = Task<string>.Factory.StartNew(() => this.PerformRead(termination, maxInterrupts));

            // Waiting fires once for each 100 ms poll that finds the task unfinished, so a reply
            // taking one second raises it about ten times.
            while (!asyncRead.Wait(100))
            {
                this.NotifyWaiting();
            }

            this.NotifyReadCompleted();

            // The result is null when nothing arrived. The processing below is skipped for null
            // and empty results, which are returned unchanged.
            var result = asyncRead.Result;

            if (!string.IsNullOrEmpty(result))
            {
                LogDebugLine("Normalizing: {0}", StringHelper.GetCharRepresentation(result));
                // Each of \r\n, \n\r, \n and \r becomes Environment.NewLine, so callers can
                // compare replies against that one line ending.
                result = StringHelper.NormalizeLineEndings(result);
                LogDebugLine("Normalized: {0}", StringHelper.GetCharRepresentation(result));
                if (command != null)
                {
                    LogDebugLine("Command: {0}", StringHelper.GetCharRepresentation(command));
                }

                LogDebugLine("Response: {0}", StringHelper.GetCharRepresentation(result));

                // The raw command is compared with the normalized text. For command AT+CGMR and a
                // reply of AT+CGMR, a line break and the version, only AT+CGMR is removed, so the
                // reply keeps its leading line break.
                if (removeEcho && command != null && result.StartsWith(command))
                {
                    LogDebugLine("Removing command echo.");
                    result = result.Substring(command.Length);
                }

                if (this.LogTerminalInformation)
                {
                    LogLine("<<< {0}{1}", Environment.NewLine, result);
                }
            }

            LogDebugLine("Finished reading.");

            return result;
        }

        /// <summary>
        /// Write a line to the network stream.
        /// </summary>
        /// <param name="s">
        /// The string to write.
        /// </param>
        public void WriteLine(string s)
        {
            // When the session is down, nothing is written. The loss is reported through a log
            // line and StateChanged rather than an exception.
            if (_telnet.State != ConnectionState.Disconnected)
            {
                NotifyWriting();

                _telnet.Write(s + Environment.NewLine);

                NotifyWriteCompleted();

                if (LogTerminalInformation)
                {
                    LogLine(">>> {0}{1}", Environment.NewLine, s);
                }
            }
            else
            {
                LogLine("Connection lost.");

                NotifyStateChanged();
            }
        }

        private string PerformRead(string termination, int maxInterrupts)
        {
            LogDebugLine("Task started");

            String result = null;
            Stopwatch sw = null;
            // Counts only the pauses that begin after some data has arrived; a pause before the
            // first chunk is not counted.
            int timesNoDataAvailable = 0;

            while (true)
            {
                var telnet = _telnet;

                // Check if the session was disconnected.
                if (telnet == null || telnet.State == Dart.Telnet.ConnectionState.Disconnected)
                {
                    LogDebugLine("Aborting read because the session was disconnected.");
                    break;
                }

                // Check if a cancellation is requested.
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    LogDebugLine("Cancellation requested.");
                    break;
                }

                // Data available?
                if (telnet.NetworkStream.DataAvailable)
                {
                    // Stop the stopwatch on data becoming available.
                    if (sw != null)
                    {
                        sw.Stop();
                        sw = null;
                        LogDebugLine("Data has become available, stopped stopwatch.");
                    }
                }
                else
                {
                    // A null stopwatch means this pause has just begun. That is the only point
                    // where a pause is counted and the interrupt limit is checked.
                    if (sw == null)
                    {
                        if (!string.IsNullOrEmpty(result))
                        {
                            ++timesNoDataAvailable;
                        }

                        // The limit applies only when there is no termination pattern, and -1
                        // turns it off. With the default of 0, the first pause after data ends the
                        // read; with 2, the third pause does.
                        if (termination == null && maxInterrupts != -1 && timesNoDataAvailable > maxInterrupts)
                        {
                            LogDebugLine("Stopping because the maximum number of interrupt was detected.");
                            break;
                        }

                        // Data isn't available yet, start stopwatch.
                        sw = Stopwatch.StartNew();
                        LogDebugLine("No (more) data available, started stopwatch.");

                        // Sleep a bit longer, since data not available yet and stopwatch not elapsed yet.
                        Thread.Sleep(100);
                        continue;
                    }

                    // Arriving data clears the stopwatch, so this limit applies to each silence
                    // separately, not to the whole read.
                    if (sw.ElapsedMilliseconds > ReadTimeOut * 1000)
                    {
                        // No data available for `ReadTimeOut' seconds, stop trying.
                        LogDebugLine("Stopping because no (more) data available for {0} seconds.", ReadTimeOut);
                        break;
                    }

                    // Still waiting for data...
                    LogDebugLine("Still waiting for (more) data to become available.");

                    // Sleep a bit longer.
                    Thread.Sleep(100);
                    continue;
                }

                // Read the next chunk of data.
                LogDebugLine("Reading chunk...");

                try
                {
                    // At most 1024 bytes are requested per pass, so longer replies arrive over
                    // several passes.
                    var part = new byte[1024];
                    string s = telnet.Read(part).ToString();
                    LogDebugLine("Chunk: {0}", s);
                    // Appending to the initial null gives just the chunk, so the result stays null
                    // only when nothing was read.
                    result += s;
                }
                catch (IOException ex)
                {
                    // No data arrived within the receive timeout period
                    LogDebugLine("Stopped reading because of receive time-out ({0})", ex.Message);
                    break;
                }

                LogDebugLine("Finished reading chunk...");

                if (termination != null)
                {
                    LogDebugLine("Matching termination expression '{0}' on '{1}'.", termination, result);
                    // The pattern is matched against all the text gathered so far, so a code split
                    // across chunks still matches. With OK|ERROR, reading stops as soon as either
                    // word appears anywhere.
                    if (Regex.IsMatch(result, termination))
                    {
                        LogDebugLine("Stopping because a termination match was found.");
                        break;
                    }

                    LogDebugLine("No match, reading will continue.");
                }
            }

            LogDebugLine("Task finished");

            return result;
        }

        public void Cancel()
        {
            // Signals the task of the current read, which sees the request at the top of its next
            // loop pass.
            _cancellationTokenSource.Cancel();
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            if (_telnet != null)
            {
                // Disposes the library session together with the most recent token source.
                _telnet.Dispose();
            }

            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
            }
        }

        #endregion
    }
}
