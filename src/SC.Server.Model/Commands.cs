/*
 * Holds the rows of commands sent to clients. There is one CommandInfo per command and one
 * CommandToClientInfo per target client, linked by CommandID. ClientCommandInfo is the per-client
 * view of a pending command.
 */
using System;
using System.Xml.Linq;

namespace SC.Server.Model
{
    /// <summary>Row of TBL_Command; ID is database-generated.</summary>
    public class CommandInfo
    {
        public long ID { get; set; }
        /// <summary>
        /// Holds a CommandTypeEnum value as its byte, e.g. 7 for Deploy.
        /// </summary>
        public byte CommandType { get; set; }
        public DateTime SendTime { get; set; }
        public bool isFinished { get; set; }
        public DateTime? FinishTime { get; set; }
        public XElement Content { get; set; }
    }

    /// <summary>Row of TBL_CommandToClient: one command sent to one client.</summary>
    public class CommandToClientInfo
    {
        public long ID { get; set; }
        public long CommandID { get; set; }
        public Guid ClientID { get; set; }
        public string HostName { get; set; }
        public string Domain { get; set; }
        public string MacAddress { get; set; }
        public string IPAddress { get; set; }
        /// <summary>
        /// This byte is shared by ClientCommandStatus and CommandStatusEnum: 0 not sent, 1 sent, 2
        /// started, 3 finished, 255 unknown.
        /// </summary>
        public byte Status { get; set; }
        public DateTime? SendTime { get; set; }
        public DateTime? FinishTime { get; set; }
        public int? ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>A pending command for a client; ClientCommandID is CommandToClientInfo.ID.</summary>
    public class ClientCommandInfo
    {
        public long ClientCommandID { get; set; }
        public long CommandID { get; set; }
        public byte CommandType { get; set; }
        public XElement Content { get; set; }
    }
}
