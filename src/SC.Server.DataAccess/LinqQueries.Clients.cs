/*
 * Reads and changes client machines, their logs and the commands queued for them. Lookups return
 * queries that run when enumerated. Operation_ delegates either change entities found with Find,
 * which reach the database only when the caller saves the context, or issue ExecuteUpdate or
 * ExecuteDelete statements that run at once without SaveChanges. Id lists arrive as XmlSerializer
 * XML and become lists through ParseIds before the server-side membership test; DeleteClients
 * removes dependent rows before the client rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using SC.Server.Model;

namespace SC.Server.DataAccess
{
    public static partial class LinqQueries
    {
        #region helpers

        /// <summary>The ids of an XmlSerializer list (&lt;ArrayOfGuid&gt;&lt;guid&gt;..., &lt;ArrayOfLong&gt;&lt;long&gt;...).</summary>
        internal static List<T> ParseIds<T>(XElement ids, Func<string, T> parse)
        {
            // Every child element is taken whatever its name; ToList parses eagerly, so a bad
            // value makes the parse delegate throw here, before the caller's update or delete
            // runs. An empty list element yields an empty list.
            return ids.Elements().Select(e => parse(e.Value)).ToList();
        }

        /// <summary>Deletes clients with their logs, commands and last-seen rows.</summary>
        internal static void DeleteClients(ScDataContext ctx, List<Guid> ids)
        {
            // Dependent rows go first and the ClientInfo rows last, so no log, command or
            // last-seen row stays behind for a deleted id. Each statement runs on its own, so
            // unless the caller holds a transaction, a failure midway leaves the earlier deletions
            // in place.
            ctx.Set<ClientSecurityLogInfo>().Where(l => ids.Contains(l.ClientID)).ExecuteDelete();
            ctx.Set<ClientSystemLogInfo>().Where(l => ids.Contains(l.ClientID)).ExecuteDelete();
            ctx.Set<CommandToClientInfo>().Where(c => ids.Contains(c.ClientID)).ExecuteDelete();
            ctx.Set<ClientLastSeen>().Where(l => ids.Contains(l.ClientID)).ExecuteDelete();
            ctx.Set<ClientInfo>().Where(c => ids.Contains(c.x_ID)).ExecuteDelete();
        }

        /// <summary>A client that never registered (imported from AD): it has reported no product version.</summary>
        internal static bool IsUnregistered(ClientInfo c)
        {
            // All four version columns must be null; reporting any one product version makes a
            // client count as registered.
            return c.ClientVersion == null && c.MbamVersion == null && c.MbaeVersion == null && c.MbrwVersion == null;
        }

        #endregion

        #region clients

        public static readonly Func<ScDataContext, Guid, IQueryable<ClientInfo>> CompiledQuery_GetClientInfoById =
            (ctx, id) => ctx.Set<ClientInfo>().Where(c => c.x_ID == id);

        public static readonly Func<ScDataContext, string, IQueryable<ClientInfo>> CompiledQuery_GetClientInfoByMacAddress =
            (ctx, mac) => ctx.Set<ClientInfo>().Where(c => c.MacAddress == mac);

        public static readonly Func<ScDataContext, string, string, IQueryable<ClientInfo>> CompiledQuery_GetClientInfoByHostNameAndDomain =
            (ctx, hostName, domain) => ctx.Set<ClientInfo>().Where(c => c.HostName == hostName && c.Domain == domain);

        public static readonly Func<ScDataContext, Guid, IQueryable<ClientInfo>> CompiledQuery_GetClientInfoByDomainHostUUID =
            (ctx, uuid) => ctx.Set<ClientInfo>().Where(c => c.DomainHostUUID == uuid);

        public static readonly Func<ScDataContext, Guid, IQueryable<ClientInfo>> CompiledQuery_GetClientInfoByGroupId =
            (ctx, groupID) => ctx.Set<ClientInfo>().Where(c => c.GroupID == groupID);

        public static readonly Func<ScDataContext, IQueryable<ClientInfo>> CompiledQuery_GetAllClientInfo =
            ctx => ctx.Set<ClientInfo>();

        /// <summary>
        /// A client with both ClientVersion and MbamVersion set is counted once.
        /// </summary>
        public static readonly Func<ScDataContext, int> CompiledQuery_GetMBAMClientCount =
            ctx => ctx.Set<ClientInfo>().Count(c => c.ClientVersion != null || c.MbamVersion != null);

        public static readonly Func<ScDataContext, int> CompiledQuery_GetMBAEClientCount =
            ctx => ctx.Set<ClientInfo>().Count(c => c.MbaeVersion != null);

        public static readonly Func<ScDataContext, int> CompiledQuery_GetMBRWClientCount =
            ctx => ctx.Set<ClientInfo>().Count(c => c.MbrwVersion != null);

        public static readonly Action<ScDataContext, Guid, byte> Operation_UpdateClientStatus = (ctx, id, status) =>
        {
            // Find returns an entity already tracked by this context or else queries by key; an
            // unknown id is ignored. Changes persist only when the caller saves.
            ClientInfo client = ctx.Set<ClientInfo>().Find(id);
            if (client != null)
            {
                // The offline time is stamped only on the transition into Offline; repeated
                // Offline reports keep the first stamp, which Operation_DeleteOfflineClients
                // compares with its cutoff. DateTime.Now is local time, so that cutoff must be
                // local too.
                if (status == (byte)StatusEnum.Offline && client.x_Status != status)
                {
                    client.x_LastOfflineTime = DateTime.Now;
                }
                client.x_Status = status;
            }
        };

        public static readonly Action<ScDataContext, Guid, string> Operation_UpdateClientLogonUser = (ctx, id, logonUser) =>
        {
            ClientInfo client = ctx.Set<ClientInfo>().Find(id);
            // Nothing changes when the user is the same, so the Last fields keep describing the
            // previous real change.
            if (client != null && client.CurrentLogonUser != logonUser)
            {
                // The current values move into the Last fields before being overwritten; for
                // example, user A since 9:00 replaced by B gives Last A at 9:00 and current B at
                // now.
                client.x_LastLogonUser = client.CurrentLogonUser;
                client.x_LastLogonTime = client.x_CurrentLogonTime;
                client.CurrentLogonUser = logonUser;
                client.x_CurrentLogonTime = DateTime.Now;
            }
        };

        /// <summary>Sets the pending new policy of the listed clients; without isOverWrite a client that already has one keeps it.</summary>
        public static readonly Action<ScDataContext, bool, Guid, XElement> Operation_UpdateClientNewPolicy = (ctx, isOverWrite, policyID, ids) =>
        {
            List<Guid> clientIDs = ParseIds(ids, Guid.Parse);
            // isOverWrite true updates every listed client; false updates only those whose
            // x_NewPolicyID is still null. Ids not in the table are not matched.
            ctx.Set<ClientInfo>().Where(c => clientIDs.Contains(c.x_ID) && (isOverWrite || c.x_NewPolicyID == null))
                .ExecuteUpdate(s => s.SetProperty(c => c.x_NewPolicyID, policyID));
        };

        /// <summary>Deletes the clients that went offline before the cutoff.</summary>
        public static readonly Action<ScDataContext, DateTime> Operation_DeleteOfflineClients = (ctx, cutoff) =>
            DeleteClients(ctx, ctx.Set<ClientInfo>()
                .Where(c => c.x_Status == (byte)StatusEnum.Offline && c.x_LastOfflineTime != null && c.x_LastOfflineTime < cutoff)
                .Select(c => c.x_ID).ToList());

        /// <summary>
        /// Unlike the offline cleanup, this removes the listed clients whatever their status, with
        /// their logs, commands and last-seen rows.
        /// </summary>
        public static readonly Action<ScDataContext, XElement> Operation_BatchDeleteClients =
            (ctx, ids) => DeleteClients(ctx, ParseIds(ids, Guid.Parse));

        #endregion

        #region logs

        /// <summary>
        /// Only the security log of this one client is removed; its system log stays.
        /// </summary>
        public static readonly Action<ScDataContext, Guid> Operation_DeleteClientSecurityLog =
            (ctx, clientID) => ctx.Set<ClientSecurityLogInfo>().Where(l => l.ClientID == clientID).ExecuteDelete();

        public static readonly Action<ScDataContext, XElement> Operation_DeleteClientLog = (ctx, ids) =>
        {
            List<Guid> clientIDs = ParseIds(ids, Guid.Parse);
            // Both log tables are cleared for the listed clients, but the clients and their
            // commands stay, unlike DeleteClients.
            ctx.Set<ClientSecurityLogInfo>().Where(l => clientIDs.Contains(l.ClientID)).ExecuteDelete();
            ctx.Set<ClientSystemLogInfo>().Where(l => clientIDs.Contains(l.ClientID)).ExecuteDelete();
        };

        public static readonly Action<ScDataContext, XElement> Operation_BatchDeleteClientSecurityLog = (ctx, ids) =>
        {
            // The XML here lists log row ids as longs, not client ids; for example, an ArrayOfLong
            // holding 5 deletes security log row 5 only.
            List<long> logIDs = ParseIds(ids, long.Parse);
            ctx.Set<ClientSecurityLogInfo>().Where(l => logIDs.Contains(l.ID)).ExecuteDelete();
        };

        #endregion

        #region commands

        private static IQueryable<CommandToClientInfo> UnfinishedCommands(ScDataContext ctx)
        {
            // Every status except Finished counts as unfinished.
            return ctx.Set<CommandToClientInfo>().Where(c => c.Status != (byte)CommandStatusEnum.Finished);
        }

        private static IQueryable<byte> CommandTypes(ScDataContext ctx, IQueryable<CommandToClientInfo> rows)
        {
            // Inner join: a row whose CommandID has no CommandInfo drops out. One type is returned
            // per row, so duplicates remain and a Count on the result counts rows.
            return rows.Join(ctx.Set<CommandInfo>(), c => c.CommandID, command => command.ID, (c, command) => command.CommandType);
        }

        /// <summary>
        /// Distinct lists a client with several unfinished rows once.
        /// </summary>
        public static readonly Func<ScDataContext, IQueryable<Guid>> CompiledQuery_GetNoCompletedCommandClient =
            ctx => UnfinishedCommands(ctx).Select(c => c.ClientID).Distinct();

        /// <summary>
        /// The enum is compared through its byte value, the same as the stored CommandType.
        /// </summary>
        public static readonly Func<ScDataContext, CommandTypeEnum, Guid, int> CompiledQuery_GetCommandInfoCountByCommandTypeAndClientId =
            (ctx, type, clientID) => CommandTypes(ctx, UnfinishedCommands(ctx).Where(c => c.ClientID == clientID))
                .Count(commandType => commandType == (byte)type);

        /// <summary>
        /// Only rows still NotSent for this client are returned, each with its command's type and
        /// content, in ascending order of the per-client row id.
        /// </summary>
        public static readonly Func<ScDataContext, Guid, IQueryable<ClientCommandInfo>> CompiledQuery_GetCommandTypeByClientId =
            (ctx, clientID) => ctx.Set<CommandToClientInfo>()
                .Where(c => c.ClientID == clientID && c.Status == (byte)ClientCommandStatus.NotSent)
                .Join(ctx.Set<CommandInfo>(), c => c.CommandID, command => command.ID,
                    (c, command) => new ClientCommandInfo { ClientCommandID = c.ID, CommandID = command.ID, CommandType = command.CommandType, Content = command.Content })
                .OrderBy(c => c.ClientCommandID);

        /// <summary>The unfinished rows of the command that row ctcID belongs to.</summary>
        public static readonly Func<ScDataContext, long, int> CompiledQuery_GetSameCommandToClientInfoByID =
            (ctx, ctcID) => UnfinishedCommands(ctx)
                .Count(c => c.CommandID == ctx.Set<CommandToClientInfo>().Where(x => x.ID == ctcID).Select(x => x.CommandID).FirstOrDefault());

        /// <summary>
        /// Any becomes a correlated subquery, giving the CommandInfo of row ctcID, or nothing when
        /// that row does not exist.
        /// </summary>
        public static readonly Func<ScDataContext, long, IQueryable<CommandInfo>> Query_GetCommandInfoByClientCommandID =
            (ctx, ctcID) => ctx.Set<CommandInfo>()
                .Where(command => ctx.Set<CommandToClientInfo>().Any(c => c.ID == ctcID && c.CommandID == command.ID));

        #endregion

        public static readonly Func<ScDataContext, Guid, IQueryable<SyslogConfiguration>> CompiledQuery_GetSyslogConfiguration =
            (ctx, id) => ctx.Set<SyslogConfiguration>();
    }
}
