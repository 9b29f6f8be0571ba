using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;

namespace GaldaTro.Terminals
{
    /// <summary>
    /// Line-oriented AT command session over an RS-232 (serial) port. Reads follow the same rules as
    /// <see cref="Telnet"/>: they stop on the termination expression, after the allowed idle gaps or after
    /// 30 s without data.
    /// </summary>
    public class SerialTelnet : ITelnet
    {
        private const int ReadTimeOut = 30;
        private SerialPort _serialPort;

        /// <inheritdoc />
        public EventHandler<LogLineEventArgs> LogMessage { get; set; }

        /// <inheritdoc />
        public bool Connected { get { return this._serialPort != null && this._serialPort.IsOpen; } }

        /// <summary>
        /// Not supported: this session only connects over a serial port.
        /// </summary>
        public void Connect(string hostname, int port)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Open the serial port.
        /// </summary>
        /// <param name="portname">
        /// The port name, e.g. COM1 or /dev/ttyS0.
        /// </param>
        /// <param name="portConfiguration">
        /// Baud rate, data bits, parity (N, O, E, M or S) and stop bits (1, 1.5 or 2), e.g. "9600,8,N,1".
        /// </param>
        public void ConnectSerial(string portname, string portConfiguration)
        {
            var parts = portConfiguration.Split(',');
            // The letters are in the order of the Parity values None, Odd, Even, Mark, Space.
            var parity = (Parity)"NOEMS".IndexOf(char.ToUpperInvariant(parts[2].Trim()[0]));
            var stopBits = parts[3].Trim() == "1.5" ? StopBits.OnePointFive : (StopBits)int.Parse(parts[3]);

            this._serialPort = new SerialPort(portname, int.Parse(parts[0]), parity, int.Parse(parts[1]), stopBits);
            this._serialPort.Open();
            this.NotifyOnLog(string.Format("Connected to {0} ({1}).", portname, portConfiguration));
        }

        /// <inheritdoc />
        public void Disconnect()
        {
            if (this._serialPort != null)
            {
                this._serialPort.Close();
                this.NotifyOnLog("Disconnected.");
            }
        }

        /// <inheritdoc />
        public string Read(string command = null, bool removeEcho = true, string termination = null, int maxInterrupts = 0)
        {
            string result = null;
            int timesNoDataAvailable = 0;
            Stopwatch idle = null;

            while (this.Connected)
            {
                if (this._serialPort.BytesToRead > 0)
                {
                    idle = null;
                    result += this._serialPort.ReadExisting();

                    if (termination != null && Regex.IsMatch(result, termination))
                    {
                        break;
                    }

                    continue;
                }

                if (idle == null)
                {
                    // An idle gap counts once data has arrived; the limit applies only without a termination.
                    if (!string.IsNullOrEmpty(result))
                    {
                        ++timesNoDataAvailable;
                    }

                    if (termination == null && maxInterrupts != -1 && timesNoDataAvailable > maxInterrupts)
                    {
                        break;
                    }

                    idle = Stopwatch.StartNew();
                }
                else if (idle.ElapsedMilliseconds > ReadTimeOut * 1000)
                {
                    this.NotifyOnLog(string.Format("Stopping because no (more) data available for {0} seconds.", ReadTimeOut), true);
                    break;
                }

                Thread.Sleep(100);
            }

            if (!string.IsNullOrEmpty(result))
            {
                result = StringHelper.NormalizeLineEndings(result);

                if (removeEcho && command != null && result.StartsWith(command))
                {
                    result = result.Substring(command.Length);
                }

                this.NotifyOnLog("<<< " + StringHelper.GetCharRepresentation(result), true);
            }

            return result;
        }

        /// <summary>
        /// Write a command line, ended by a carriage return.
        /// </summary>
        /// <param name="s">
        /// The string to write.
        /// </param>
        public void WriteLine(string s)
        {
            this.NotifyOnLog(">>> " + s, true);
            this._serialPort.Write(s + "\r");
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (this._serialPort != null)
            {
                this._serialPort.Dispose();
            }
        }

        private void NotifyOnLog(string message, bool debug = false)
        {
            var handler = this.LogMessage;

            if (handler != null)
            {
                handler(this, new LogLineEventArgs { Message = message, Debug = debug });
            }
        }
    }
}
