/*
 * Walks the client group hierarchy, stored as ID and PID pairs, and uses it to select, delete and
 * move clients and to answer group, policy and remote-install lookups. GroupTree loads every
 * group's ID and PID and expands breadth first in memory; ClientsOfGroup, the group delete and the
 * hierarchy queries build on it, and a client without a GroupID is matched as if it belonged to
 * UngroupedClients. Roots are groups whose PID is not itself a group id, and a group that is its
 * own parent is not counted as its own child.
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
        #region group tree

        internal static readonly Guid AllClients = new Guid("00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1");
        /// <summary>
        /// Used in place of a null ClientInfo.GroupID when matching clients to groups, so clients
        /// without a group belong to the group with this id.
        /// </summary>
        internal static readonly Guid UngroupedClients = new Guid("484C2AD5-9588-44E8-9739-5EF5A515F95F");

        /// <summary>The group (when it exists) followed by its descendants, parents before children, when withChildren.</summary>
        internal static List<Guid> GroupTree(ScDataContext ctx, Guid groupID, bool withChildren)
        {
            // One query loads the whole group table as ID and PID pairs; everything after runs in
            // memory.
            var groups = ctx.Set<ClientGroupInfo>().Select(g => new { g.ID, g.PID }).ToList();
            // The group itself is included only if it exists, so an unknown groupID gives an empty
            // list and no descendants.
            List<Guid> tree = groups.Where(g => g.ID == groupID).Select(g => g.ID).ToList();
            // tree.Count is read again on each pass while AddRange appends, so the list acts as a
            // breadth-first queue; for example, R with children A and B, and A with child C, gives
            // R, A, B, C. When withChildren is false the loop never runs.
            for (int i = 0; withChildren && i < tree.Count; i++)
            {
                // The g.ID != g.PID test stops a group that is its own parent from appending
                // itself again and again.
                tree.AddRange(groups.Where(g => g.PID == tree[i] && g.ID != g.PID).Select(g => g.ID));
            }
            return tree;
        }

        /// <summary>The clients of the group, with those of its descendants when withChildren.</summary>
        internal static IQueryable<ClientInfo> ClientsOfGroup(ScDataContext ctx, Guid groupID, bool withChildren)
        {
            List<Guid> groups = GroupTree(ctx, groupID, withChildren);
            // The ?? is translated to SQL, so clients with a null GroupID match only when
            // UngroupedClients is in the list. The group list is fixed at this call, though the
            // client query runs later.
            return ctx.Set<ClientInfo>().Where(c => groups.Contains(c.GroupID ?? UngroupedClients));
        }

        public static readonly Func<ScDataContext, IList<ClientGroupQueryResult>> Query_GetClientGroupInfo = ctx =>
        {
            // The whole group table is read once and walked in memory.
            Dictionary<Guid, ClientGroupInfo> groups = ctx.Set<ClientGroupInfo>().ToDictionary(g => g.ID);
            List<ClientGroupQueryResult> result = new List<ClientGroupQueryResult>();
            // add is declared as null first so that the lambda can call itself.
            Action<Guid, int> add = null;
            add = (pid, level) =>
            {
                // Children are visited by Order, each followed at once by its own subtree, giving
                // a depth-first listing; for example, root R with child A (Order 1, itself having
                // child C) and child B (Order 2) gives R, A, C, B at Levels 1, 2, 3, 2.
                foreach (ClientGroupInfo g in groups.Values.Where(g => g.PID == pid && g.ID != pid).OrderBy(g => g.Order))
                {
                    result.Add(new ClientGroupQueryResult
                    {
                        ID = g.ID, PID = g.PID, Level = level, GroupName = g.GroupName, Description = g.Description, Order = g.Order,
                        ClientGroupType = g.ClientGroupType, HasError = g.HasError, ErrorMessage = g.ErrorMessage
                    });
                    add(g.ID, level + 1);
                }
            };
            // The distinct PID values that are not group ids act as parents of the roots; their
            // children start at Level 1.
            foreach (Guid rootPID in groups.Values.Where(g => !groups.ContainsKey(g.PID)).Select(g => g.PID).Distinct().ToList())
            {
                add(rootPID, 1);
            }
            return result;
        };

        /// <summary>
        /// The result starts with the parent itself when it exists, followed by its descendants, or
        /// only the parent when withChildren is false.
        /// </summary>
        public static readonly Func<ScDataContext, Guid, bool, IList<sc_GetChildGroupByGroupIDResult>> Query_GetChildGroupByGroupID =
            (ctx, parentID, withChildren) => GroupTree(ctx, parentID, withChildren).Select(id => new sc_GetChildGroupByGroupIDResult { GroupID = id }).ToList();

        /// <summary>
        /// True also when candidateID equals groupID, since the tree starts with the group itself;
        /// false for an unknown groupID.
        /// </summary>
        public static readonly Func<ScDataContext, Guid, Guid, bool> Function_IsChildGroup =
            (ctx, groupID, candidateID) => GroupTree(ctx, groupID, true).Contains(candidateID);

        /// <summary>"All Clients" for the root, otherwise the names below the root joined by '\'; null when the group does not exist.</summary>
        public static readonly Func<ScDataContext, Guid, string> Function_GetGroupFullPath = (ctx, groupID) =>
        {
            Dictionary<Guid, ClientGroupInfo> groups = ctx.Set<ClientGroupInfo>().ToDictionary(g => g.ID);
            ClientGroupInfo group;
            // An unknown id returns null before any walking.
            if (!groups.TryGetValue(groupID, out group))
            {
                return null;
            }
            List<string> names = new List<string>();
            // Climbs while the parent is a known group, putting each name in front, so the root,
            // whose PID is not a group, is never added; names.Count < groups.Count ends the climb
            // if parent links loop.
            for (; groups.ContainsKey(group.PID) && names.Count < groups.Count; group = groups[group.PID])
            {
                names.Insert(0, group.GroupName);
            }
            // With root R, child A and grandchild B, B yields A\B, A yields A, and R, which
            // collects no names, yields its own GroupName.
            return names.Count == 0 ? group.GroupName : string.Join("\\", names);
        };

        /// <summary>
        /// Here the group and all its descendants are covered; withChildren is fixed to true.
        /// </summary>
        public static readonly Func<ScDataContext, Guid, IList<GuidWrapper>> Query_GetClientIDsByClientGroup =
            (ctx, groupID) => ClientsOfGroup(ctx, groupID, true).Select(c => new GuidWrapper { ID = c.x_ID }).ToList();

        public static readonly Func<ScDataContext, Guid, IList<ClientInfo>> Query_GetClientInfosByClientGroup =
            (ctx, groupID) => ClientsOfGroup(ctx, groupID, true).ToList();

        /// <summary>Deletes the group, its descendants and their clients; returns the deleted clients.</summary>
        public static readonly Func<ScDataContext, Guid, IList<GuidWrapper>> Operation_DeleteClientGroup = (ctx, groupID) =>
        {
            // The group tree and the client ids are both gathered before any row is deleted.
            List<Guid> tree = GroupTree(ctx, groupID, true);
            List<Guid> clients = ClientsOfGroup(ctx, groupID, true).Select(c => c.x_ID).ToList();
            // Clients, with their logs and commands, are removed before the group rows; each
            // ExecuteDelete runs at once.
            DeleteClients(ctx, clients);
            ctx.Set<ClientGroupInfo>().Where(g => tree.Contains(g.ID)).ExecuteDelete();
            // The returned ids come from the list gathered before the deletions.
            return clients.Select(id => new GuidWrapper { ID = id }).ToList();
        };

        public static readonly Action<ScDataContext, XElement, Guid> Operation_MoveClientsToGroup = (ctx, ids, groupID) =>
        {
            List<Guid> clientIDs = ParseIds(ids, Guid.Parse);
            // groupID is written as given to each listed client; unknown client ids are not
            // matched.
            ctx.Set<ClientInfo>().Where(c => clientIDs.Contains(c.x_ID)).ExecuteUpdate(s => s.SetProperty(c => c.GroupID, groupID));
        };

        #endregion

        #region groups

        public static readonly Func<ScDataContext, Guid, IQueryable<ClientGroupInfo>> CompiledQuery_GetClientGroupInfoByGroupID =
            (ctx, id) => ctx.Set<ClientGroupInfo>().Where(g => g.ID == id);

        /// <summary>
        /// The OU path is compared with Description by exact equality.
        /// </summary>
        public static readonly Func<ScDataContext, string, IQueryable<ClientGroupInfo>> CompiledQuery_GetClientGroupInfoByOU =
            (ctx, ouFullPath) => ctx.Set<ClientGroupInfo>().Where(g => g.Description == ouFullPath);

        public static readonly Func<ScDataContext, Guid, int> CompiledQuery_GetGroupCountByGroupID =
            (ctx, id) => ctx.Set<ClientGroupInfo>().Count(g => g.ID == id);

        /// <summary>The highest Order among the groups under pid; null when it has none.</summary>
        public static readonly Func<ScDataContext, Guid, int?> CompiledQuery_GetSameLevelGroupCountByPID =
            (ctx, pid) => ctx.Set<ClientGroupInfo>().Where(g => g.PID == pid).Max(g => (int?)g.Order);

        /// <summary>
        /// Counts the groups directly under pid that have exactly this name.
        /// </summary>
        public static readonly Func<ScDataContext, Guid, string, int> CompiledQuery_GetSameGroupNameCountByPID =
            (ctx, pid, name) => ctx.Set<ClientGroupInfo>().Count(g => g.PID == pid && g.GroupName == name);

        /// <summary>The group named name among the siblings of group id (the group itself included).</summary>
        public static readonly Func<ScDataContext, Guid, string, IQueryable<ClientGroupInfo>> CompiledQuery_GetSameGroupNameCountByID =
            (ctx, id, name) => ctx.Set<ClientGroupInfo>()
                .Where(g => g.GroupName == name && ctx.Set<ClientGroupInfo>().Any(x => x.ID == id && x.PID == g.PID));

        /// <summary>The group under parentID named as group childID.</summary>
        public static readonly Func<ScDataContext, Guid, Guid, IQueryable<ClientGroupInfo>> CompiledQuery_GetSameGroupNameCountByPIDAndID =
            (ctx, parentID, childID) => ctx.Set<ClientGroupInfo>()
                .Where(g => g.PID == parentID && ctx.Set<ClientGroupInfo>().Any(x => x.ID == childID && x.GroupName == g.GroupName));

        #endregion

        #region policies

        /// <summary>
        /// Sorted by Priority in SQL; each PolicyEntity becomes a PolicyInfo in memory afterwards.
        /// </summary>
        public static readonly Func<ScDataContext, IQueryable<PolicyInfo>> CompiledQuery_GetAllPolicyEntitys =
            ctx => Materialize(ctx.Set<PolicyEntity>().OrderBy(p => p.Priority), p => new PolicyInfo(p));

        #endregion

        #region remote install

        public static readonly Func<ScDataContext, IQueryable<RemoteInstallClientInfo>> CompiledQuery_GetAllRemoteInstallClientInfo =
            ctx => ctx.Set<RemoteInstallClientInfo>();

        /// <summary>Targets left in a test, install or removal (the service stopped meanwhile) go back to None.</summary>
        public static readonly Action<ScDataContext> Operation_InitRemoteInstallComputerStatus =
            ctx => ctx.Set<RemoteInstallClientInfo>()
                .Where(c => c.Status == (byte)RemoteComputerStatusEnum.In_Test || c.Status == (byte)RemoteComputerStatusEnum.In_Installation || c.Status == (byte)RemoteComputerStatusEnum.In_Removal)
                .ExecuteUpdate(s => s.SetProperty(c => c.Status, (byte)RemoteComputerStatusEnum.None));

        /// <summary>
        /// The raw byte status is written to every listed target, so it must be one of the
        /// RemoteComputerStatusEnum values cast to byte.
        /// </summary>
        public static readonly Action<ScDataContext, XElement, byte> Operation_ModifyRemoteInstallComputerStatus = (ctx, ids, status) =>
        {
            List<Guid> clientIDs = ParseIds(ids, Guid.Parse);
            ctx.Set<RemoteInstallClientInfo>().Where(c => clientIDs.Contains(c.ID)).ExecuteUpdate(s => s.SetProperty(c => c.Status, status));
        };

        public static readonly Action<ScDataContext, XElement> Operation_DeleteRemoteInstallComputer = (ctx, ids) =>
        {
            List<Guid> clientIDs = ParseIds(ids, Guid.Parse);
            // Removes the listed remote-install targets by their own ID; unknown ids are not
            // matched.
            ctx.Set<RemoteInstallClientInfo>().Where(c => clientIDs.Contains(c.ID)).ExecuteDelete();
        };

        #endregion
    }
}
