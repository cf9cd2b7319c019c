/*
 * Envelope for a syslog payload that records the short name of the type argument and the UTC time
 * of construction.
 */
using System;

namespace SC.Common.Syslog
{
    public class SyslogWrapper<T>
    {
        public SyslogWrapper(T payload)
        {
            Type = typeof(T).Name;
            Time = DateTime.UtcNow;
            Payload = payload;
        }

        public string Type { get; private set; }

        public DateTime Time { get; private set; }

        public T Payload { get; private set; }
    }
}
