/*
 * Turns a client security log entry into one CEF text line: a pipe-separated header followed by
 * space-separated key=value extension pairs. Free-text values pass through one of two escaping
 * helpers. Header fields escape pipes, and extension values escape equals signs. The version field
 * combines this assembly's version with the product versions found for the client in ClientCache.
 * A null entry yields an empty string.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.Text;
using System.Reflection;

using SC.Common;
using SC.Server.Model;
using SC.Server.DataAccess;
using SC.Server.WindowsService;

namespace SC.Server.Business
{
    public static class CefSerializer
    {
        #region Consts
        #region CEF Standard Fields
        /// <summary>
        /// Extension keys written into each line. The cnN and csN custom fields are each paired
        /// with a Label key that carries their meaning as text.
        /// </summary>
        private const string deviceExternalId = "deviceExternalId";
        private const string dvchost = "dvchost";
        private const string deviceDnsDomain = "deviceDnsDomain";
        private const string deviceMacAddress = "deviceMacAddress";
        private const string dvc = "dvc";
        private const string rt = "rt";
        private const string cn1 = "cn1";
        private const string cn1Label = "cn1Label";
        private const string cs6 = "cs6";
        private const string cs6Label = "cs6Label";
        private const string cat = "cat";
        private const string cn2 = "cn2";
        private const string cn2Label = "cn2Label";
        private const string act = "act";
        private const string outcome = "outcome";
        private const string suser = "suser";
        private const string cs5 = "cs5";
        private const string cs5Label = "cs5Label";
        private const string msg = "msg";
        private const string fname = "fname";
        private const string filePath = "filePath";
        private const string sourceServiceName = "sourceServiceName";
        private const string cs1 = "cs1";
        private const string cs1Label = "cs1Label";
        private const string cs2 = "cs2";
        private const string cs2Label = "cs2Label";
        private const string cs3 = "cs3";
        private const string cs3Label = "cs3Label";
        private const string cs4 = "cs4";
        private const string cs4Label = "cs4Label";
        #endregion
        #endregion

        #region Functions
        /// <summary>
        /// Header escaping: backslash, pipe and line breaks are escaped so a value cannot add or
        /// split header fields. Null becomes an empty field.
        /// </summary>
        private static string escapeCefHeaderCharacters(string input)
        {
            if (input == null)
            {
                return string.Empty;
            }

            // Backslashes are escaped first; otherwise the backslashes added for "|" would be
            // doubled. For example, "a|b\c" becomes "a\|b\\c".
            input = input.Replace("\\", "\\\\");
            input = input.Replace("|", "\\|");
            input = input.Replace("\r", "\\r");
            input = input.Replace("\n", "\\n");
            return input;
        }
        /// <summary>
        /// Extension escaping: backslash and "=" are escaped so a value cannot start a new key, and
        /// line breaks become the two-character \r or \n.
        /// </summary>
        private static string escapeCefExtensionCharacters(string input)
        {
            if (input == null)
            {
                return string.Empty;
            }
            input = input.Replace("\\", "\\\\");
            input = input.Replace("=", "\\=");
            // The Environment.NewLine pair is replaced first, so a Windows "\r\n" becomes a single
            // "\n" escape instead of "\r" followed by "\n".
            input = input.Replace(Environment.NewLine, "\\n");
            input = input.Replace("\r", "\\r");
            input = input.Replace("\n", "\\n");
            return input;
        }

        private static StringBuilder GetVersionInformation(ClientSecurityLogInfo clientSecurityLog)
        {
            StringBuilder versionInformation = new StringBuilder();

            // Set Version. ie: "^\d+.\d+\.\d+.\d+$"
            versionInformation.Append(Assembly.GetExecutingAssembly().GetName().Version);

            try
            {
                // Any failure in the cache lookup, including a client not being found, is caught,
                // so the line still gets at least the assembly version.
                ClientInfo clientInfo = ClientCache.Current.GetClientByID(clientSecurityLog.ClientID);

                if (!String.IsNullOrEmpty(clientInfo.MbamVersion))
                    versionInformation.AppendFormat(" {0}:{1}", "MBAM", clientInfo.MbamVersion);
                if (!String.IsNullOrEmpty(clientInfo.DatabaseVersion))
                    versionInformation.AppendFormat(" {0}:{1}", "DB", clientInfo.DatabaseVersion);
                if (!String.IsNullOrEmpty(clientInfo.MbaeVersion))
                    versionInformation.AppendFormat(" {0}:{1}", "MBAE", clientInfo.MbaeVersion);
                if (!String.IsNullOrEmpty(clientInfo.MbrwVersion))
                    versionInformation.AppendFormat(" {0}:{1}", "MBRW", clientInfo.MbrwVersion);

            }
            catch (Exception exc)
            {
                Logger.Instance.Error("Failed to get Version Information for ClientID: [{0}]{1}{2}", clientSecurityLog.ClientID, Environment.NewLine, exc.ToString());
            }

            return versionInformation;
        }

        /// <summary>
        /// Field order is fixed: the header with its severity, then the extension pairs, each
        /// followed by a space, so the line ends with a trailing space.
        /// </summary>
        public static string SerializeAndFormat(ClientSecurityLogInfo clientSecurityLogInfo)
        {
            if (null == clientSecurityLogInfo)
            {
                return string.Empty;
            }
           
            StringBuilder logText = new StringBuilder();

            #region Set the CEF Header
            // The header fields are the CEF version, vendor, product, device version, signature ID
            // (the event), name (the threat name) and severity.
            logText.Append("CEF:0|Draberia|MBMC|");
            logText.Append(GetVersionInformation(clientSecurityLogInfo));
            logText.Append("|");
            logText.Append(escapeCefHeaderCharacters(clientSecurityLogInfo.Event));
            logText.Append("|");
            logText.Append(escapeCefHeaderCharacters(clientSecurityLogInfo.ThreatName));
            logText.Append("|");
            // Valid values for Severity: [0-10]
            switch ((ThreatLevelEnum)clientSecurityLogInfo.ThreatLevel)
            {
                // Minor maps to 1, Moderate to 5 and Critical to 9; any other level also gets 1.
                case ThreatLevelEnum.Minor:
                    logText.Append("1");
                    break;
                case ThreatLevelEnum.Moderate:
                    logText.Append("5");
                    break;
                case ThreatLevelEnum.Critical:
                    logText.Append("9");
                    break;
                default:
                    logText.Append("1");
                    break;
            }
            logText.Append("|");
            #endregion

            #region Set CEF Extension Data
            // ClientID, ObjectTypeScanned and Action are written without extension escaping.
            logText.AppendFormat("{0}={1} ", deviceExternalId, clientSecurityLogInfo.ClientID);
            logText.AppendFormat("{0}={1} ", dvchost, escapeCefExtensionCharacters(clientSecurityLogInfo.HostName));
            logText.AppendFormat("{0}={1} ", deviceDnsDomain, escapeCefExtensionCharacters(clientSecurityLogInfo.Domain));
            logText.AppendFormat("{0}={1} ", deviceMacAddress, escapeCefExtensionCharacters(clientSecurityLogInfo.MacAddress));
            logText.AppendFormat("{0}={1} ", dvc, escapeCefExtensionCharacters(clientSecurityLogInfo.IPAddress));
            // The rt value is formatted with the invariant culture, so month names do not depend
            // on the server locale. "K" adds the UTC offset, a "Z", or nothing, depending on the
            // DateTime's Kind.
            logText.AppendFormat("{0}={1} ", rt, clientSecurityLogInfo.Time.ToString("MMM dd yyyy HH:mm:ss K", CultureInfo.InvariantCulture));
            logText.AppendFormat("{0}={1} ", cn1, clientSecurityLogInfo.ObjectTypeScanned);
            logText.AppendFormat("{0}={1} ", cn1Label, "ObjectTypeScanned");
            logText.AppendFormat("{0}={1} ", cs6, escapeCefExtensionCharacters(clientSecurityLogInfo.ObjectScanned));
            logText.AppendFormat("{0}={1} ", cs6Label, "ObjectScanned");
            logText.AppendFormat("{0}={1} ", cat, escapeCefExtensionCharacters(clientSecurityLogInfo.Event));
            logText.AppendFormat("{0}={1} ", cn2, clientSecurityLogInfo.Action);
            logText.AppendFormat("{0}={1} ", cn2Label, "Action");
            // An empty or null operation is written as the literal act=none, not as an empty
            // value.
            if (string.IsNullOrEmpty(clientSecurityLogInfo.Operation))
                logText.Append("act=none ");
            else
                logText.AppendFormat("{0}={1} ", act, escapeCefExtensionCharacters(clientSecurityLogInfo.Operation));
            // IsResolved becomes outcome success, otherwise failure.
            logText.AppendFormat("{0}={1} ", outcome, clientSecurityLogInfo.IsResolved ? "success" : "failure");
            logText.AppendFormat("{0}={1} ", suser, escapeCefExtensionCharacters(clientSecurityLogInfo.LogonUser));
            logText.AppendFormat("{0}={1} ", cs5, escapeCefExtensionCharacters(clientSecurityLogInfo.Data));
            logText.AppendFormat("{0}={1} ", cs5Label, "Data");
            logText.AppendFormat("{0}={1} ", msg, escapeCefExtensionCharacters(clientSecurityLogInfo.Description));
            logText.AppendFormat("{0}={1} ", fname, escapeCefExtensionCharacters(clientSecurityLogInfo.Application));
            logText.AppendFormat("{0}={1} ", filePath, escapeCefExtensionCharacters(clientSecurityLogInfo.ApplicationFullPath));
            logText.AppendFormat("{0}={1} ", sourceServiceName, escapeCefExtensionCharacters(clientSecurityLogInfo.Source));
            logText.AppendFormat("{0}={1} ", cs1, escapeCefExtensionCharacters(clientSecurityLogInfo.Payload));
            logText.AppendFormat("{0}={1} ", cs1Label, "Payload");
            logText.AppendFormat("{0}={1} ", cs2, escapeCefExtensionCharacters(clientSecurityLogInfo.PayloadChecksum));
            logText.AppendFormat("{0}={1} ", cs2Label, "PayloadChecksum");
            logText.AppendFormat("{0}={1} ", cs3, escapeCefExtensionCharacters(clientSecurityLogInfo.PayloadUrl));
            logText.AppendFormat("{0}={1} ", cs3Label, "PayloadUrl");
            logText.AppendFormat("{0}={1} ", cs4, escapeCefExtensionCharacters(clientSecurityLogInfo.PayloadProc));
            logText.AppendFormat("{0}={1} ", cs4Label, "PayloadProc");
            #endregion

            // Returns the full line, including the trailing space after the last pair.
            return logText.ToString();
        }
        #endregion
    }
}
