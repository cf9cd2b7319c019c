/*
 * Process-wide syslog sender. Configure stores the facility, severity, application name and target
 * under a lock, and each Log call copies them under the same lock. Log then builds one header line
 * and sends it over a new TCP connection or UDP client for that message. A SocketException while
 * sending is written to the local log rather than thrown.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace SC.Common.Syslog
{
    /// <summary>
    /// Sends messages to the configured syslog server (RFC 5424 lines, over UDP or TCP).
    /// </summary>
    public class SysLogger
    {
        private static readonly Lazy<SysLogger> instance = new Lazy<SysLogger>(() => new SysLogger());

        private readonly object syncRoot = new object();
        private int facility;
        private int severity;
        private string applicationName;
        private string protocol;
        private int port;
        private string serverAddress;
        private string payloadFormat;

        private SysLogger()
        {
        }

        public static SysLogger Instance
        {
            get { return instance.Value; }
        }

        public bool Enabled { get; private set; }

        /// <summary>
        /// Only reports whether the payload format is "CEF", ignoring case; Log sends the message
        /// text as given in either format.
        /// </summary>
        public bool UsesCef
        {
            get { return string.Equals(payloadFormat, "CEF", StringComparison.OrdinalIgnoreCase); }
        }

        public void Configure(int facility, int severity, string applicationName, string protocol, int port, string serverAddress, bool enabled, string payloadFormat)
        {
            lock (syncRoot)
            {
                this.facility = facility;
                this.severity = severity;
                // Spaces would split the header into extra fields, so they become dashes; an empty
                // name becomes "-", the syslog nil value.
                this.applicationName = string.IsNullOrEmpty(applicationName) ? "-" : applicationName.Replace(' ', '-');
                this.protocol = protocol;
                this.port = port;
                this.serverAddress = serverAddress;
                this.payloadFormat = payloadFormat;
                Enabled = enabled;
            }
        }

        public void Log(string message)
        {
            if (!Enabled)
            {
                return;
            }

            string line;
            string host, transport;
            int targetPort;
            lock (syncRoot)
            {
                // The priority is facility × 8 + severity, so facility 16 with severity 6 gives
                // <134>. The three dashes leave the process ID, message ID and structured data
                // empty.
                line = string.Format("<{0}>1 {1:yyyy-MM-ddTHH:mm:ss.fffzzz} {2} {3} - - - {4}",
                    facility * 8 + severity, DateTimeOffset.Now, Environment.MachineName, applicationName, message);
                host = serverAddress;
                targetPort = port;
                // Copying the settings inside the lock keeps a message from mixing old and new
                // values, while the network send below runs outside the lock.
                transport = protocol;
            }

            try
            {
                if (string.Equals(transport, "TCP", StringComparison.OrdinalIgnoreCase))
                {
                    using (TcpClient client = new TcpClient(host, targetPort))
                    using (NetworkStream stream = client.GetStream())
                    {
                        // TCP is a stream, so a newline ends each message; UDP needs none because
                        // each datagram is one message.
                        byte[] framed = Encoding.UTF8.GetBytes(line + "\n");
                        stream.Write(framed, 0, framed.Length);
                    }
                }
                else
                {
                    byte[] data = Encoding.UTF8.GetBytes(line);
                    using (UdpClient client = new UdpClient())
                    {
                        client.Send(data, data.Length, host, targetPort);
                    }
                }
            }
            catch (SocketException ex)
            {
                Logger.Instance.Error(ex, "Failed to send a message to the syslog server {0}:{1} over {2}.", host, targetPort, transport);
            }
        }
    }
}
