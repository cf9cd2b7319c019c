/*
 * Mirrors Active Directory organizational units and their computers into stored client groups and
 * clients. ImportOUToClientGroup checks the parent and the name, then inside one transaction walks
 * the OU tree through ImportChildOUToClientGroup. For each group, GetComputerToImport upserts the
 * row, seeds zero statistics rows for the sample time dt and optionally imports computers through
 * ImportComputerToClient. SyncClientGroup descends from the root group through GetOUTreeToSync to
 * each DOMAIN or OU group, reads the live OU tree, and CheckClientGroupAndOU reconciles it: it
 * renames groups, sets or clears error flags, deletes groups whose OU is gone, imports new OUs and
 * lets SyncClientInGroup reconcile member computers. Every change is appended to caller-owned
 * lists tagged ADD, MODIFY or DELETE, and needRefresh is set when groups or clients are added,
 * removed or re-imported.
 */
using SC.Common.LINQ2Log4Net;
using System;
using Newtonsoft.Json.Linq;
using SC.Common;
using System.Net.Http;
using SC.Server.DataAccess;
using SC.Server.Model;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SC.Server.Business
{
    public partial class BusinessFacade
    {
        #region Client Group
        /// <summary>
        /// Creates a client group for the OU under parent and recursively for its sub-OUs,
        /// importing computers when isImportComputer is true. It returns the clients it touched,
        /// and appends newly inserted groups to groupList. The new group's Order is the parent's
        /// current child count plus one: a parent with 3 children gives order 4. It throws when
        /// parent is Ungrouped Clients, when the parent's path can't be resolved, when a sibling
        /// already has the OU's name, or when any OU in the tree has a reserved name.
        /// </summary>
        public List<ClientInfo> ImportOUToClientGroup(ADDomain domain, string domainAdminName, string domainAdminPass, OrganizationUnit ou,
            ClientGroupInfo parent, bool isImportComputer, DateTime dt, ref List<ClientGroupInfo> groupList)
        {
            List<ClientInfo> clientList = new List<ClientInfo>();
            // The ExecutionLog scope wraps the whole import, including the transaction, and logs
            // it at debug level.
            using (new ExecutionLog(string.Format("Add OU to client group: {0}", ou.Name), LogLevelType.Debug))
            {
                Guid pid = parent.ID;//Check parent group first.
                if (pid == LinqQueries.UngroupedClients)
                {
                    throw new Exception(GlobalStrings.GroupCannotCreate_Message);
                }
                // An empty path is taken to mean that the parent group no longer exists.
                string path = GetGroupFullPath(pid);
                if (string.IsNullOrEmpty(path))
                {
                    throw new Exception(GlobalStrings.ParentGroupRemoved_Message);
                }
                // A null count is treated as no siblings, which gives order 1.
                int? sameLevelGroupCount = DataAccessHelper.GetCount(pid, LinqQueries.CompiledQuery_GetSameLevelGroupCountByPID);
                int order = sameLevelGroupCount.HasValue ? sameLevelGroupCount.Value + 1 : 1;
                // The duplicate-name query only runs when the parent already has children; with
                // order 1 there is no sibling to clash with.
                if (order > 1)
                {
                    //Check group name
                    if (DataAccessHelper.GetCount(pid, ou.Name, LinqQueries.CompiledQuery_GetSameGroupNameCountByPID) > 0)
                    {
                        // ou.Guid is logged as the group ID because it becomes the new group's ID
                        // below.
                        Logger.Instance.Error("OU \"{0}\" already exists. parent group:{1}, domain:{2}, group ID:{3}", ou.Name, parent.GroupName, domain.Name, ou.Guid);
                        throw new Exception(string.Format("OU \"{0}\" already exists.", ou.Name));
                    }
                }
                // Every write made by GetComputerToImport, the recursive import and the admin
                // event is inside this scope. If an exception is thrown before Complete, disposing
                // the scope aborts the transaction, so a reserved name deep in the tree also
                // undoes the groups already written above it.
                using (System.Transactions.TransactionScope scope = new System.Transactions.TransactionScope())
                {
                    // The comparison lowercases both sides without trimming, so "ALL CLIENTS" is
                    // rejected but " All Clients" is not.
                    string groupNameLower = ou.Name.ToLower();
                    if (groupNameLower == "All Clients".ToLower() ||
                        groupNameLower == "Ungrouped Clients".ToLower())
                    {
                        throw new Exception(GlobalStrings.GroupNameReserved_Message);
                    }
                    ClientGroupInfo clientGroupInfo = new ClientGroupInfo();
                    // The group ID is the OU's GUID. CheckClientGroupAndOU later pairs groups with
                    // OUs by comparing these IDs.
                    clientGroupInfo.ID = ou.Guid;
                    clientGroupInfo.GroupName = ou.Name;
                    clientGroupInfo.Order = order;
                    clientGroupInfo.PID = pid;
                    // GetOUTreeToSync uses this type to decide how to fetch the tree, and
                    // GetComputerToImport derives IsVirtualRoot from it.
                    clientGroupInfo.ClientGroupType = ou.IsVirtualRoot ? "DOMAIN" : "OU";
                    // Description holds the OU's full path. For OU groups, GetOUTreeToSync takes
                    // the text before the first backslash as the domain name.
                    clientGroupInfo.Description = ou.FullPath;
                    // The group is written before its children are processed, so each child row's
                    // PID refers to a group already stored in this transaction.
                    GetComputerToImport(clientGroupInfo, domain, domainAdminName, domainAdminPass, isImportComputer, dt, ref clientList, ref groupList);
                    if (ou.Children != null && ou.Children.Count > 0)
                    {
                        ImportChildOUToClientGroup(domain, domainAdminName, domainAdminPass, ou.Guid, ou.Children, isImportComputer, dt, ref clientList, ref groupList);
                    }

                    LogAdminEvent(AdminEventCategoryEnum.Group, AdminEventEnum.Group_Add_OU, string.Format("Add OU [{0}] to client group [{1}].", ou.FullPath, path));
                    // Commits only after the whole subtree and the admin event have succeeded.
                    scope.Complete();
                }
            }
            return clientList;
        }

        /// <summary>
        /// Depth-first import of the sub-OUs in ouList as children of the group pid. Order is the
        /// item's position in ouList plus one, and skipped virtual roots still take up a position:
        /// [A, virtual root, B] gives A order 1 and B order 3. Any exception thrown here propagates
        /// into the caller's transaction.
        /// </summary>
        private void ImportChildOUToClientGroup(ADDomain domain, string domainAdminName, string domainAdminPass, Guid pid, List<OrganizationUnit> ouList,
            bool isImportComputer, DateTime dt, ref List<ClientInfo> clientList, ref List<ClientGroupInfo> groupList)
        {
            int ouCount = ouList.Count;
            for (int i = 0; i < ouCount; i++)
            {
                // The reserved-name check runs before the virtual-root skip, so a virtual root
                // with a reserved name still aborts the import.
                string groupNameLower = ouList[i].Name.ToLower();
                if (groupNameLower == "All Clients".ToLower() ||
                        groupNameLower == "Ungrouped Clients".ToLower())
                {
                    throw new Exception(GlobalStrings.GroupNameReserved_Message);
                }
                // A virtual root is skipped together with its whole subtree, because the recursion
                // below is never reached for it.
                if (ouList[i].IsVirtualRoot)
                {
                    continue;
                }
                ClientGroupInfo clientGroupInfo = new ClientGroupInfo();
                clientGroupInfo.ID = ouList[i].Guid;
                clientGroupInfo.GroupName = ouList[i].Name;
                clientGroupInfo.Order = i + 1;
                clientGroupInfo.PID = pid;
                clientGroupInfo.ClientGroupType = "OU";
                clientGroupInfo.Description = ouList[i].FullPath;
                GetComputerToImport(clientGroupInfo, domain, domainAdminName, domainAdminPass, isImportComputer, dt, ref clientList, ref groupList);
                if (ouList[i].Children != null && ouList[i].Children.Count > 0)
                {
                    ImportChildOUToClientGroup(domain, domainAdminName, domainAdminPass, ouList[i].Guid, ouList[i].Children, isImportComputer, dt, ref clientList, ref groupList);
                }
            }
        }

        /// <summary>
        /// Upserts one client group, makes sure zero-valued threat and exploit statistics rows
        /// exist for (dt, group), and, when isImportComputer is true, imports the OU's computers as
        /// clients into clientList. The group is added to groupList with ADD only when no row with
        /// its ID existed beforehand, so re-importing an existing group updates its row without
        /// reporting it.
        /// </summary>
        private void GetComputerToImport(ClientGroupInfo clientGroupInfo,
            ADDomain domain, string domainAdminName, string domainAdminPass, bool isImportComputer, DateTime dt,
            ref List<ClientInfo> clientList, ref List<ClientGroupInfo> groupList)
        {            
            // The existence check must run before InsertOrUpdate, which would otherwise make the
            // count always non-zero.
            int existCount = DataAccessHelper.GetCount(clientGroupInfo.ID, LinqQueries.CompiledQuery_GetGroupCountByGroupID);
            if (existCount == 0)
            {
                clientGroupInfo.Operation = OperationEnum.ADD;
                groupList.Add(clientGroupInfo);
            }
            DataAccessHelper.InsertOrUpdate<ClientGroupInfo, Guid>(clientGroupInfo, LinqQueries.CompiledQuery_GetClientGroupInfoByGroupID, clientGroupInfo.ID);
            // Statistics rows are keyed by sample time and group, so repeated imports with the
            // same dt don't add duplicates.
            if (DataAccessHelper.GetObject<ThreatStatisticsInfo, DateTime, Guid>(dt, clientGroupInfo.ID, LinqQueries.CompiledQuery_GetThreatStatisticsInfoByGroupID) == null)
            {
                ThreatStatisticsInfo statisticsInfo = new ThreatStatisticsInfo()
                {
                    SampleTime = dt,
                    DetectionNumber = 0,
                    CorrectionNumber = 0,
                    GroupID = clientGroupInfo.ID
                };
                DataAccessHelper.Insert(statisticsInfo);
            }
            if (DataAccessHelper.GetObject<ExploitsStatisticsInfo, DateTime, Guid>(dt, clientGroupInfo.ID, LinqQueries.CompiledQuery_GetExploitStatisticsInfoByGroupID) == null)
            {
                ExploitsStatisticsInfo statisticsInfo = new ExploitsStatisticsInfo()
                {
                    SampleTime = dt,
                    DetectionNumber = 0,
                    CorrectionNumber = 0,
                    GroupID = clientGroupInfo.ID
                };
                DataAccessHelper.Insert(statisticsInfo);
            }

            if (isImportComputer)
            {
                List<ADComputer> childComputerList = null;
                // The AD connection is disposed right after the query, before any client rows are
                // written.
                using (ADHelper adHelper = new ADHelper(domain.Name, domainAdminName, domainAdminPass))
                {
                    // The OU is rebuilt from the stored group: its ID is the OU GUID, and a DOMAIN
                    // type marks the virtual root.
                    childComputerList = adHelper.GetComputersByOU(new OrganizationUnit()
                            { 
                                Guid = clientGroupInfo.ID, 
                                IsVirtualRoot = clientGroupInfo.ClientGroupType == "DOMAIN", 
                                Name = clientGroupInfo.GroupName 
                            }, true);
                }
                if (childComputerList != null)
                {
                    // existCount is reused here as the number of computers returned.
                    existCount = childComputerList.Count;
                    for (int j = 0; j < existCount; j++)
                    {
                        ClientInfo client = ImportComputerToClient(childComputerList[j], domain.FlatName, domain.Name, clientGroupInfo.ID);
                        clientList.Add(client);
                    }
                }
            }
        }


        /// <summary>
        /// Finds the stored client for an AD computer and returns it tagged MODIFY, or inserts a
        /// new one tagged ADD. It searches by the computer's GUID, then by host name with the
        /// NetBIOS flat name, then by host name with the DNS name. Either way, the client ends up
        /// with that GUID, the given group, the DNS domain name and IsDomainOrWorkgroup set to
        /// true. Errors are logged and rethrown.
        /// </summary>
        private ClientInfo ImportComputerToClient(ADComputer computer, string domainFlatName, string domainDNSName, Guid groupID)
        {
            try
            {
                Logger.Instance.Debug("Entering ImportComputerToClient with parameters: computer - \"{0}\", domainFlatName - \"{1}\", groupId - \"{2}\"", computer.Name, domainFlatName, groupID);
                Logger.Instance.Debug("Distinguished Name: \"{0}\"", computer.DistinguishedName);
                // Looking up by GUID first still finds a client whose host was renamed in AD. The
                // name lookups catch clients that were registered before they were linked to AD.
                ClientInfo client = DataAccessHelper.GetObject<ClientInfo, Guid>(computer.Guid, LinqQueries.CompiledQuery_GetClientInfoByDomainHostUUID); //First by GUID
                if(client == null)
                {
                    Logger.Instance.Debug("Client not initially located");
                    client = DataAccessHelper.GetObject<ClientInfo, string, string>(computer.Name, domainFlatName, LinqQueries.CompiledQuery_GetClientInfoByHostNameAndDomain); //Next by Flatname
                }
                if (client == null)
                {
                    client = DataAccessHelper.GetObject<ClientInfo, string, string>(computer.Name, domainDNSName, LinqQueries.CompiledQuery_GetClientInfoByHostNameAndDomain); //Last by FQDN
                }

                if (client != null) //Update
                {
                    Logger.Instance.Debug("Located client \"{0}\" updating", client.x_ID);
                    // The first object carries the key x_ID and initial values for the fields to
                    // change, and the lambda assigns their new values. The group updates further
                    // down follow the same pattern.
                    DataAccessHelper.Update<ClientInfo>(new ClientInfo()
                        {
                            x_ID = client.x_ID, 
                            DomainHostUUID = null,
                            GroupID = null,
                            IsDomainOrWorkgroup = client.IsDomainOrWorkgroup,
                            Domain = client.Domain
                        }, (ClientInfo cl) => 
                        {
                            cl.DomainHostUUID = computer.Guid;
                            cl.GroupID = groupID;
                            cl.IsDomainOrWorkgroup = true;
                            cl.Domain = domainDNSName;
                        });
                    // The same values are copied onto the returned object, so callers see the
                    // updated state without reading it again.
                    client.DomainHostUUID = computer.Guid;
                    client.GroupID = groupID;
                    client.IsDomainOrWorkgroup = true;
                    client.Domain = domainDNSName;
                    client.Operation = OperationEnum.MODIFY;
                }
                else
                {
                    Logger.Instance.Debug("Unable to locate client \"{0}\", adding.", computer.Name);
                    client = new ClientInfo();
                    // A new client gets a fresh random key; the AD GUID is kept separately in
                    // DomainHostUUID.
                    client.x_ID = Guid.NewGuid();
                    client.HostName = computer.Name;
                    client.IsDomainOrWorkgroup = true;
                    client.Domain = domainDNSName;
                    client.DomainHostUUID = computer.Guid;
                    client.GroupID = groupID;
                    client.OS = computer.OperatingSystem;
                    client.ServicePack = computer.OperatingSystemServicePack;
                    client.x_Status = ((byte)ClientStatus.UntrustedUnknown); //主机可信状态：非可信
                    DataAccessHelper.Insert(client);
                    client.Operation = OperationEnum.ADD;
                }
                return client;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error importing computer as a client. Host Name:{0}, Domain:{1}, Error:{2}", computer.Name, domainFlatName, e);
                // A bare throw keeps the original stack trace, and inside ImportOUToClientGroup it
                // also aborts the transaction.
                throw;
            }
        }

        /// <summary>
        /// Entry point for periodic reconciliation. It starts at the group returned for a null ID
        /// and fills the ref lists and needRefresh from every AD-backed group found beneath it.
        /// </summary>
        public void SyncClientGroup(
            string domainAdminName, string domainAdminPass,
            DateTime dt, ref bool needRefresh, ref List<ClientInfo> changedClientList, ref List<ClientGroupInfo> changedGroupList)
        {
            Logger.Instance.Debug("Sync client group.");
            ClientGroupInfo rootGroup = GetClientGroupInfo(null);
            GetOUTreeToSync(domainAdminName, domainAdminPass, rootGroup, dt, ref needRefresh, ref changedClientList, ref changedGroupList);
            Logger.Instance.Debug("Sync client group complete");
        }

        /// <summary>
        /// For groups that are neither DOMAIN nor OU it only recurses into their children, so
        /// AD-backed groups nested under ordinary groups are still reached. For an AD-backed group
        /// it loads the current OU tree and hands it to CheckClientGroupAndOU, which handles that
        /// group's descendants. It returns early, after recording an error, when the tree can't be
        /// read.
        /// </summary>
        private void GetOUTreeToSync(string domainAdminName, string domainAdminPass,
            ClientGroupInfo parentGroup, DateTime dt, ref bool needRefresh, ref List<ClientInfo> changedClientList, ref List<ClientGroupInfo> changedGroupList)
        {
            if (parentGroup.ClientGroupType == "DOMAIN" || parentGroup.ClientGroupType == "OU")
            {
                OrganizationUnit ou;
                string domainName;
                ADDomain adDomain;

                if (parentGroup.ClientGroupType == "DOMAIN")
                {
                    // A DOMAIN group named after the host's own DNS or NetBIOS domain
                    // (case-insensitive) is queried directly; any other DOMAIN group is looked up
                    // as a trusted domain through the host's domain.
                    string hostDomainName = ClientHostInfo.GetDomain();
                    string netBiosDomainName = ClientHostInfo.GetNetBiosDomain();
                    string groupName = parentGroup.GroupName;
                    if (string.Compare(groupName, hostDomainName, true) == 0 ||
                        string.Compare(groupName, netBiosDomainName, true) == 0)
                    {
                        using (ADHelper adHelper = new ADHelper(groupName, domainAdminName, domainAdminPass))
                        {
                            ou = adHelper.GetOUTree(false);
                        }
                        domainName = groupName;
                    }
                    else
                    {
                        using (ADHelper adHelper = new ADHelper(hostDomainName, domainAdminName, domainAdminPass))
                        {
                            ou = adHelper.GetOUTreeByTrustedDomain(parentGroup.ID, groupName); //Trusted domain
                        }
                        domainName = groupName;
                        // For a trusted domain, a null tree is treated as an unreachable
                        // controller: the group is flagged and kept. In the other branches a null
                        // tree goes on to CheckClientGroupAndOU, which deletes the group.
                        if(ou == null)
                        {
                            string notAccessibleDCMessage = string.Format("The domain controller \"{0}\" is not accessible.", groupName);
                            Logger.Instance.Error(notAccessibleDCMessage);
                            // The row is only written when the flag is unset or carries a
                            // different message, so repeated syncs against the same failure don't
                            // rewrite it.
                            if(!parentGroup.HasError.HasValue || !parentGroup.HasError.Value || parentGroup.ErrorMessage != notAccessibleDCMessage)
                            {
                                DataAccessHelper.Update<ClientGroupInfo>(new ClientGroupInfo()
                                {
                                    ID = parentGroup.ID,
                                    HasError = false,
                                    ErrorMessage = string.Empty
                                }, group =>
                                {
                                    group.HasError = true;
                                    group.ErrorMessage = notAccessibleDCMessage;
                                });
                            }
                            return;
                        }
                    }
                }
                else  //OU
                {
                    // An OU group's domain comes from its stored full path: a Description of
                    // "ad.local\Sales\East" gives "ad.local".
                    domainName = parentGroup.Description.Split('\\')[0];

                    using (ADHelper adHelper = new ADHelper(domainName, domainAdminName, domainAdminPass))
                    {
                        ou = adHelper.GetOUTreeByOU(parentGroup.ID);
                    }
                }

                // A tree that came back with an error is recorded on the group, and the sync stops
                // there, leaving its clients and sub-groups unchanged.
                if (ou != null && ou.HasError)
                {
                    Logger.Instance.Error("Failed to get {0}' OU tree. Reason: {1}", parentGroup.GroupName, ou.ErrorDetailMessage);
                    if (!parentGroup.HasError.HasValue || !parentGroup.HasError.Value || parentGroup.ErrorMessage != ou.ErrorMessage)
                    {
                        DataAccessHelper.Update<ClientGroupInfo>(new ClientGroupInfo()
                        {
                            ID = parentGroup.ID,
                            HasError = false,
                            ErrorMessage = string.Empty
                        }, group =>
                        {
                            group.HasError = true;
                            group.ErrorMessage = ou.ErrorMessage;
                        });
                    }
                    return;
                }
                // When ou is null, adDomain keeps null names. That is harmless because
                // CheckClientGroupAndOU then only deletes the group and never uses adDomain.
                adDomain = new ADDomain();
                if (ou != null)
                {
                    adDomain.Name = domainName;
                    adDomain.FlatName = ou.FlatName;
                }

                CheckClientGroupAndOU(adDomain, domainAdminName, domainAdminPass, parentGroup, ou, dt, ref needRefresh, ref changedClientList, ref changedGroupList);
            }
            else
            {
                if (parentGroup.ChildGroupInfo != null)
                {
                    int childGroupCount = parentGroup.ChildGroupInfo.Count;
                    for (int i = 0; i < childGroupCount; i++)
                    {
                        GetOUTreeToSync(domainAdminName, domainAdminPass, parentGroup.ChildGroupInfo[i], dt, ref needRefresh, ref changedClientList, ref changedGroupList);
                    }
                }
            }
        }

        /// <summary>
        /// Reconciles one AD-backed group and its subtree against ou. If ou is null, the group is
        /// deleted and reported. Otherwise the group is renamed and its error cleared if needed,
        /// and its clients are synced. Each existing child group is then matched to a child OU by
        /// ID and is updated and recursed into, flagged, or deleted. Finally, child OUs with no
        /// matching group are imported.
        /// </summary>
        private void CheckClientGroupAndOU(ADDomain adDomain, string domainAdminName, string domainAdminPass,
            ClientGroupInfo parentGroup, OrganizationUnit ou, DateTime dt, ref bool needRefresh,ref List<ClientInfo> changedClientList, ref List<ClientGroupInfo> changedGroupList)
        {
            Logger.Instance.Debug("Sync client group {0}.", parentGroup.Description);
            if (ou == null)//if do not find ou,delete clientgroup
            {
                needRefresh = true;
                // The IDs returned are the clients affected by deleting the group; each is
                // reported with DELETE.
                IList<GuidWrapper> clientList = DeleteClientGroupInfo(parentGroup,false);
                parentGroup.Operation = OperationEnum.DELETE;
                changedGroupList.Add(parentGroup);
                if (clientList != null)
                {
                    int clientCount = clientList.Count;
                    for (int i = 0; i < clientCount; i++)
                    {
                        changedClientList.Add(new ClientInfo() { x_ID = clientList[i].ID, Operation = OperationEnum.DELETE });
                    }
                }

                Logger.Instance.Debug("Delete client group \"{0}\" succeed.", parentGroup.GroupName);
            }
            else
            {
                // ModifyClientGroupName changes only the stored row. The in-memory parentGroup
                // keeps its old name, which is why the log line below can print both names.
                if (parentGroup.GroupName != ou.Name) ///modify group name
                {
                    ModifyClientGroupName(parentGroup, ou.Name, ou.FullPath);
                    Logger.Instance.Debug("Modify group name \"{0}\" to \"{1}\" succeed.", parentGroup.GroupName, ou.Name);
                }
                // A stale error flag is cleared once the OU reads without error.
                if (parentGroup.HasError.HasValue && parentGroup.HasError.Value && !ou.HasError)
                {
                    DataAccessHelper.Update<ClientGroupInfo>(new ClientGroupInfo()
                    {
                        ID = parentGroup.ID,
                        HasError = true,
                        ErrorMessage = string.Empty
                    }, group =>
                    {
                        group.HasError = false;
                        group.ErrorMessage = null;
                    });
                }

                SyncClientInGroup(adDomain, domainAdminName, domainAdminPass, parentGroup, ou, ref needRefresh, ref changedClientList);
                int childGroupCount = parentGroup.ChildGroupInfo != null ? parentGroup.ChildGroupInfo.Count : 0;
                int ouNum = ou.Children.Count;
                OrganizationUnit ouFound = null;
                // Nested linear search: each stored child group is matched to the child OU whose
                // Guid equals the group's ID.
                for (int x = 0; x < childGroupCount; x++)
                {
                    ouFound = null;
                    for (int y = 0; y < ouNum; y++)
                    {
                        if (parentGroup.ChildGroupInfo[x].ID == ou.Children[y].Guid)
                        {
                            ouFound = ou.Children[y];
                            break;
                        }
                    }
                    if (ouFound != null)
                    {
                        if (!ouFound.HasError)
                        {
                            if (parentGroup.ChildGroupInfo[x].GroupName != ouFound.Name)
                            {
                                ModifyClientGroupName(parentGroup.ChildGroupInfo[x], ouFound.Name, ouFound.FullPath);
                                Logger.Instance.Debug("Modify group name \"{0}\" to \"{1}\" succeed.", parentGroup.ChildGroupInfo[x].GroupName, ouFound.Name);
                            }

                            if (parentGroup.ChildGroupInfo[x].HasError.HasValue && parentGroup.ChildGroupInfo[x].HasError.Value)
                            {
                                DataAccessHelper.Update<ClientGroupInfo>(new ClientGroupInfo()
                                {
                                    ID = parentGroup.ChildGroupInfo[x].ID,
                                    HasError = true,
                                    ErrorMessage = string.Empty
                                }, group =>
                                {
                                    group.HasError = false;
                                    group.ErrorMessage = null;
                                });
                            }
                            SyncClientInGroup(adDomain, domainAdminName, domainAdminPass, parentGroup.ChildGroupInfo[x], ouFound, ref needRefresh, ref changedClientList);

                            // Recursing with the matched OU handles this child's own sub-groups
                            // and sub-OUs.
                            CheckClientGroupAndOU(adDomain, domainAdminName, domainAdminPass, parentGroup.ChildGroupInfo[x], ouFound, dt, ref needRefresh, ref changedClientList, ref changedGroupList);
                        }
                        else
                        {
                            Logger.Instance.Error("OU {0} exception: {1}", ouFound.Name, ouFound.ErrorDetailMessage);
                            if (!parentGroup.ChildGroupInfo[x].HasError.HasValue || !parentGroup.ChildGroupInfo[x].HasError.Value)
                            {
                                // ouFound.Guid is used as the key here; it equals the child
                                // group's ID because that is how the two were matched.
                                DataAccessHelper.Update<ClientGroupInfo>(new ClientGroupInfo()
                                {
                                    ID = ouFound.Guid,
                                    HasError = false,
                                    ErrorMessage = string.Empty
                                }, group =>
                                {
                                    group.HasError = true;
                                    group.ErrorMessage =  ouFound.ErrorMessage;
                                });
                            }
                        }
                    }
                    else
                    {
                        // A stored child group with no matching child OU is deleted, together with
                        // its clients.
                        needRefresh = true;
                        ClientGroupInfo childGroup = parentGroup.ChildGroupInfo[x];
                        IList<GuidWrapper> clientList = DeleteClientGroupInfo(childGroup, false);
                        Logger.Instance.Debug("Delete client group \"{0}\" succeed", childGroup.GroupName);
                        childGroup.Operation = OperationEnum.DELETE;
                        changedGroupList.Add(childGroup);
                        if (clientList != null)
                        {
                            int numDelete = clientList.Count;
                            for (int k = 0; k < numDelete; k++)
                            {
                                changedClientList.Add(new ClientInfo() { x_ID = clientList[k].ID, Operation = OperationEnum.DELETE });
                            }
                        }
                    }
                }
                //do while ou.name not contains in ClientGroupInfo

                for (int y = 0; y < ouNum; y++)
                {
                    // Second pass over the child OUs: any that are not virtual roots, have no
                    // error and have no stored group with the same ID are imported.
                    // childGroupCount was taken before deletions, but a deleted group had no OU,
                    // so it can't match here.
                    if (!ou.Children[y].IsVirtualRoot && !ou.Children[y].HasError)
                    {
                        bool isFound = false;
                        for (int x = 0; x < childGroupCount; x++)
                        {
                            if (ou.Children[y].Guid == parentGroup.ChildGroupInfo[x].ID)
                            {
                                isFound = true;
                                break;
                            }
                        }
                        if (isFound == false)
                        {
                            needRefresh = true;
                            // The import runs in its own transaction and includes computers. It
                            // throws if a sibling group already uses the OU's name.
                            List<ClientInfo> addClientList = ImportOUToClientGroup(adDomain, domainAdminName, domainAdminPass, ou.Children[y], parentGroup, true, dt, ref changedGroupList);
                            changedClientList.AddRange(addClientList);
                            Logger.Instance.Debug("Add client group \"{0}\" succeed.", ou.Children[y].Name);
                        }
                    }
                }

            }

        }

        /// <summary>
        /// Makes the clients stored in clientGroup match the computers AD reports for ou. Stored
        /// clients whose DomainHostUUID is among the AD GUIDs are left as they are. The others,
        /// including clients with no UUID, are batch-deleted and reported DELETE. Computers with no
        /// stored match go through ImportComputerToClient. Example: stored A(uuid1), B(uuid2), C(no
        /// uuid) and AD computers uuid1 and uuid3 keep A, delete B and C, and import uuid3.
        /// </summary>
        private void SyncClientInGroup(ADDomain adDomain, string domainAdminName, string domainAdminPass, ClientGroupInfo clientGroup, OrganizationUnit ou, ref bool needRefresh,ref List<ClientInfo> changedClientList)
        {
            Logger.Instance.Debug("Sync computers in group {0}.", clientGroup.GroupName);
            List<ClientInfo> clients = DataAccessHelper.GetList<ClientInfo, Guid>(clientGroup.ID, LinqQueries.CompiledQuery_GetClientInfoByGroupId);
            Logger.Instance.Debug("Got list of clients: {0}", clients.Count);
            Logger.Instance.Debug(string.Format("Start getting {0} computers.", ou.Name));
            List<ADComputer> childComputerList = null;
            using (ADHelper adHelper = new ADHelper(adDomain.Name, domainAdminName, domainAdminPass))
            {
                childComputerList = adHelper.GetComputersByOU(ou, true);
            }
            int clientsCount = clients.Count;
            int childrenComputersCount = childComputerList.Count;
            Logger.Instance.Debug(string.Format("Finish getting {0} computers, number: {1}", ou.Name,childrenComputersCount));
            #region delete clients
            List<ClientInfo> removeClientList = new List<ClientInfo>();
            // Iterating backwards lets clients.RemoveAt(m) run without shifting entries that have
            // not been visited yet.
            for (int m = clientsCount - 1; m >= 0; m--)
            {
                bool isFound = false;
                for (int n = childrenComputersCount - 1; n >= 0; n--)
                {
                    if (clients[m].DomainHostUUID.HasValue)
                    {
                        if (clients[m].DomainHostUUID.Value == childComputerList[n].Guid)
                        {
                            isFound = true;
                            // Removing matched computers leaves only the unmatched ones for the
                            // import loop; the counter is reduced to keep the loop bounds in step.
                            childComputerList.RemoveAt(n);
                            childrenComputersCount--;
                            break;
                        }
                    }
                }
                if (isFound == false)
                {
                    removeClientList.Add(clients[m]);
                    changedClientList.Add(new ClientInfo() { x_ID = clients[m].x_ID, Operation = OperationEnum.DELETE });
                }
                else
                {
                    clients.RemoveAt(m);
                }
            }
            if (removeClientList.Count > 0)
            {
                needRefresh = true;
                // The format places the count ({1}) before the OU name ({0}).
                Logger.Instance.Debug(string.Format("Batch delete {1} clients in client group {0}.", ou.Name, removeClientList.Count));
                BatchDeleteClients(removeClientList.ToArray(), false);
            }
            #endregion
            #region import client or modify client
            if (childrenComputersCount > 0)
            {
                Logger.Instance.Debug(string.Format("Batch import or modify {1} clients in client group {0}.", ou.Name, childrenComputersCount));
            }
            // Each remaining computer sets needRefresh and is reported as returned: MODIFY if it
            // was found elsewhere and moved into this group, ADD if it was newly inserted.
            for (int m = 0; m < childrenComputersCount; m++)
            {
                needRefresh = true;
                // The OU's FlatName is used for the NetBIOS-name lookup, and adDomain.Name for the
                // DNS-name lookup.
                ClientInfo client = ImportComputerToClient(childComputerList[m], ou.FlatName, adDomain.Name, clientGroup.ID);
                changedClientList.Add(client);
            }
            #endregion
            Logger.Instance.Debug("Sync computers in group {0} succeed.", clientGroup.GroupName);
        }


        /// <summary>
        /// Renames a group, and also replaces its Description when newDescription is given. It
        /// throws for the two default groups, for reserved names (trimmed and case-insensitive),
        /// for a group whose path can't be resolved, and when the name belongs to another group. It
        /// returns without writing or logging when nothing would change.
        /// </summary>
        public void ModifyClientGroupName(ClientGroupInfo renameGroup, string newGroupName, string newDescription = null)
        {
            using (new ExecutionLog(string.Format("Modify client group name: {0}", newGroupName), LogLevelType.Debug))
            {
                if (renameGroup.ID == LinqQueries.AllClients ||
                    renameGroup.ID == LinqQueries.UngroupedClients)
                {
                    throw new Exception(string.Format(GlobalStrings.DefaultGroupCannotOperation_Message, "modify"));
                }
                // Only this check trims; the stored name is newGroupName exactly as passed.
                string newNameLower = newGroupName.Trim().ToLower();
                if (newNameLower == "All Clients".ToLower() ||
                    newNameLower == "Ungrouped Clients".ToLower())
                {
                    throw new Exception(GlobalStrings.GroupNameReserved_Message);
                }
                string path = GetGroupFullPath(renameGroup.ID);
                if (!string.IsNullOrEmpty(path))
                {
                    // The query, given this group's ID and the new name, returns a group that
                    // already holds the name. If that is a different group, the name is taken.
                    ClientGroupInfo sameNameGroup = DataAccessHelper.GetObject<ClientGroupInfo, Guid, string>(renameGroup.ID,
                        newGroupName, LinqQueries.CompiledQuery_GetSameGroupNameCountByID);
                    if (sameNameGroup != null)
                    {
                        if (sameNameGroup.ID != renameGroup.ID)
                        {
                            throw new Exception(string.Format(GlobalStrings.GroupNameExists_Message, newGroupName));
                        }
                        else if ((newDescription == null) ? (sameNameGroup.GroupName == newGroupName)
                            : (sameNameGroup.GroupName == newGroupName && sameNameGroup.Description == newDescription))
                        {
                            // Same group with the same name, and the same description when one was
                            // given, means there is nothing to update and no admin event is
                            // logged. Example: newDescription null and an unchanged name returns
                            // here.
                            return;
                        }
                    }
                    #region Update
                    // With no description, only GroupName is updated, so the stored full path is
                    // kept.
                    if (newDescription == null)
                    {
                        DataAccessHelper.Update<ClientGroupInfo>(new ClientGroupInfo() { ID = renameGroup.ID, GroupName = string.Empty }
                            , group => {
                                group.GroupName = newGroupName;
                            });
                    }
                    else
                    {
                        DataAccessHelper.Update<ClientGroupInfo>(new ClientGroupInfo() { ID = renameGroup.ID, GroupName = string.Empty, Description = string.Empty }
                            , group => {
                                group.GroupName = newGroupName;
                                group.Description = newDescription;
                            });
                    }
                    #endregion
                    LogAdminEvent(AdminEventCategoryEnum.Group, AdminEventEnum.Group_Update, "Modify client group [" + path + "] 's name to [" + newGroupName + "].");
                }
                else
                {
                    throw new Exception(string.Format(GlobalStrings.GroupRemoved_Message, renameGroup.GroupName));
                }
            }
        }

        /// <summary>
        /// Delete ClientGroupInfo. 
        /// </summary>
        /// <returns>return null if clientlist is 0</returns>
        public IList<GuidWrapper> DeleteClientGroupInfo(ClientGroupInfo clientGroup, bool isManuallyRemove)
        {
            // Default groups can never be deleted. When the group's path can't be resolved, a
            // manual removal throws, while a sync call only logs and returns null.
            Guid id = clientGroup.ID;
            using (new ExecutionLog(string.Format("Delete client group: {0}", clientGroup.GroupName), LogLevelType.Debug))
            {
                if (id == LinqQueries.AllClients ||
                    id == LinqQueries.UngroupedClients)
                {
                    throw new Exception(string.Format(GlobalStrings.DefaultGroupCannotOperation_Message, "delete"));
                }
                string path = GetGroupFullPath(id);
                if (!string.IsNullOrEmpty(path))
                {
                    // The delete operation returns the IDs of the affected clients; sync callers
                    // report each one as DELETE.
                    IList<GuidWrapper> clientList = DataAccessHelper.DoActionWithResult<Guid, IList<GuidWrapper>>(id,
                        LinqQueries.Operation_DeleteClientGroup);
                    LogAdminEvent(AdminEventCategoryEnum.Group, AdminEventEnum.Group_Delete, "Remove client group [" + path + "].");
                    return clientList;
                }
                else
                {
                    if (isManuallyRemove)
                    {
                        throw new Exception(string.Format(GlobalStrings.GroupRemoved_Message, clientGroup.GroupName));
                    }
                    else
                    {
                        Logger.Instance.Error(GlobalStrings.GroupNotExsits_Message, clientGroup.GroupName);
                        return null;
                    }
                }
            }
        }
        #endregion
    }
}
