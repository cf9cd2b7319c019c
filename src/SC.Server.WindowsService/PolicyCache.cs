/*
 * Keeps an in-memory map of deployment policies keyed by policy ID, loaded from the business layer
 * on first use of the singleton, and decides which policy each client should receive. Add, remove
 * and reload replace the whole dictionary under syncRoot, and lookups read the current field
 * without locking. FilterClient tests one client against a policy's inclusion and exclusion rules,
 * and the matching methods walk enabled policies in ascending Priority, falling back to the
 * default policy. RequestPolicyByClientID combines these checks with ClientCache state, and
 * UpdateClientPolicy records the chosen policy in both ClientCache and the database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using SC.Server.Model;
using SC.Server.Business;
using SC.Common;
using SC.Server.DataAccess;

namespace SC.Server.WindowsService
{
    public class PolicyCache
    {
        /// <summary>
        /// Marked volatile so the unlocked null test in Current sees a fully constructed instance
        /// published by another thread.
        /// </summary>
        private static volatile PolicyCache instance;

        /// <summary>
        /// Keyed by PolicyContent.x_ID. Add, remove and reload swap in a new dictionary instead of
        /// editing this one, so a reader still holding the old reference keeps a complete instance.
        /// </summary>
        private Dictionary<Guid, PolicyInfo> policyList;

        /// <summary>
        /// Null means no default, and the matching methods then return null when nothing matches.
        /// </summary>
        private Guid? defaultPolicy;

        private BusinessFacade businessFacade;

        private PolicyCache()
        {
            try
            {
                businessFacade = new BusinessFacade("System");

                // Get policy list
                PolicyCollection policyCollection = businessFacade.GetPolicyList();

                // ToDictionary throws ArgumentException if two policies share an x_ID. Because the
                // exception leaves the constructor, Current leaves instance null and retries on
                // the next access.
                policyList = policyCollection.PolicyInfoList.ToDictionary(policy => policy.PolicyContent.x_ID);
                defaultPolicy = policyCollection.DefaultPolicy;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        public void Reload()
        {
            try
            {
                // Get policy list
                PolicyCollection policyCollection = businessFacade.GetPolicyList();

                // The database read happens before the lock, so the lock covers only the reference
                // swap. The default policy ID is assigned after the lock is released.
                lock (syncRoot)
                    policyList = policyCollection.PolicyInfoList.ToDictionary(policy => policy.PolicyContent.x_ID);
                defaultPolicy = policyCollection.DefaultPolicy;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// This one static lock guards both singleton creation and every dictionary swap.
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, and the
        /// inner test stops two threads that both saw null from each building one.
        /// </summary>
        public static PolicyCache Current
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new PolicyCache();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// A duplicate ID is ignored without error, so an existing entry is never overwritten here.
        /// </summary>
        public void AddPolicyToCache(PolicyInfo policy)
        {
            lock (syncRoot)
                if (!policyList.ContainsKey(policy.PolicyContent.x_ID))
                {
                    policyList = new Dictionary<Guid, PolicyInfo>(policyList) { { policy.PolicyContent.x_ID, policy } };
                }
        }

        public void ModifyPolicyInCache(PolicyContentInfo policy)
        {
            // Mutates the cached PolicyInfo in place and throws KeyNotFoundException if the ID is
            // not cached. isFilter false then pushes the new version only to clients already
            // assigned this policy.
            policyList[policy.x_ID].PolicyContent = policy;
            DeployPolicyToClient(policy.x_ID, policy.x_Version, false);
        }


        public void SetPolicyDeployment(Guid policyID, int policyVersion, PolicyDeploymentInfo deploymentInfo)
        {
            // Passes isFilter true, so the new deployment rules are evaluated against every known
            // client rather than only those already on the policy.
            policyList[policyID].PolicyDeployment = deploymentInfo;
            DeployPolicyToClient(policyID, policyVersion, true);
        }

        /// <summary>
        /// With isFilter true, the candidates are all clients that pass FilterClient for this
        /// policy; with false, they are the clients ClientCache lists under policyID.
        /// </summary>
        public void DeployPolicyToClient(Guid policyID, int policyVersion, Boolean isFilter)
        {
            List<ClientInfo> clientList = null;
            if (isFilter)
            {
                clientList = FilterClient(ClientCache.Current.GetAllClient(), policyList[policyID]);
            }
            else
            {
                clientList = ClientCache.Current.GetClientByPolicy(policyID);
            }

            // Exclude offline client
            Int32 count = clientList.Count;
            List<Guid> clientIDList = new List<Guid>();
            // Walks backwards, so clientIDList comes out in reverse order of clientList. A client
            // counts as online only if ClientVersion is non-null, and the rest are skipped.
            for (Int32 index = count - 1; index >= 0; index--)
            {
                if (clientList[index].ClientVersion != null)
                {
                    clientIDList.Add(clientList[index].x_ID);
                }
            }

            ClientCache.Current.ResetClientPolicyID(clientIDList, policyID, policyVersion, isFilter);
        }

        public void RemovePolicyFromCache(Guid policyID)
        {
            // Removing an unknown ID just rebuilds an identical copy.
            lock (syncRoot)
                policyList = policyList.Where(policy => policy.Key != policyID).ToDictionary(policy => policy.Key, policy => policy.Value);
        }

        public void SetDefaultPolicy(Guid policyID)
        {
            // Nothing here checks that policyID is present in policyList.
            defaultPolicy = policyID;
        }

        public void UnSetDefaultPolicy()
        {
            defaultPolicy = null;
        }

        public PolicyInfo GetDefaultPolicyInfo()
        {
            PolicyInfo defaultPolicyInfo = null;

            if (defaultPolicy != null)
            {
                // Throws KeyNotFoundException if the default ID is no longer in policyList.
                defaultPolicyInfo = policyList[defaultPolicy.Value];
            }

            return defaultPolicyInfo;
        }

        private PolicyInfo FindMatchPolicyByClient(ClientInfo client)
        {
            PolicyInfo matchPolicy = null;
            // OrderBy is ascending and stable, so the smallest Priority number is tried first, and
            // ties keep dictionary enumeration order.
            foreach (PolicyInfo policyInfo in policyList.Values.OrderBy(p => p.PolicyContent.Priority))
            {
                if (policyInfo.PolicyContent.IsEnabled && FilterClient(client, policyInfo))
                {
                    matchPolicy = policyInfo;
                    break;
                }
            }

            if (matchPolicy == null && defaultPolicy != null)
            {
                // The fallback returns the default even when the default is disabled, and it
                // throws if the default ID has left the cache.
                matchPolicy = policyList[defaultPolicy.Value];
            }

            return matchPolicy;
        }

        public PolicyInfo FindMatchPolicyForNewClient(ClientInfo client)
        {
            PolicyInfo matchPolicy = null;
            foreach (PolicyInfo policyInfo in policyList.Values.OrderBy(p => p.PolicyContent.Priority))
            {
                // Same search as FindMatchPolicyByClient, but it also requires the deployment to
                // be flagged IsToNewClient.
                if (policyInfo.PolicyContent.IsEnabled && policyInfo.PolicyDeployment.IsToNewClient && FilterClient(client, policyInfo))
                {
                    matchPolicy = policyInfo;
                    break;
                }
            }

            if (matchPolicy == null && defaultPolicy != null)
            {
                matchPolicy = policyList[defaultPolicy.Value];
            }

            return matchPolicy;
        }

        public PolicyInfo GetPolicyByID(Guid policyID)
        {
            if (policyList.ContainsKey(policyID))
            {
                return policyList[policyID];
            }
            else
            {
                return null;
            }
        }


        // Check whether client matches policy
        private Boolean FilterClient(ClientInfo client, PolicyInfo policy)
        {
            // Three-state result: null means no rule decided, true means included, false means
            // excluded. Only a later exclusion can turn true back into false.
            Boolean? isMatch = null;

            if (policy.PolicyDeployment.IsAllClients)
            {
                isMatch = true;
            }

            // The inclusion list is consulted only when IsAllClients has not already decided the
            // match.
            if (isMatch == null && policy.PolicyDeployment.ClientList != null && policy.PolicyDeployment.ClientList.Count > 0)
            {
                foreach (DeploymentClientInfo deploymentClient in policy.PolicyDeployment.ClientList)
                {
                    switch (deploymentClient.ClientType)
                    {
                        case DeploymentClientEnum.IPRange:
                            // Check IPRange
                            if (!String.IsNullOrEmpty(client.IPAddress) && Utility.CompareIP(deploymentClient.BaseName, client.IPAddress) >= 0 && Utility.CompareIP(client.IPAddress, deploymentClient.ExtensionName) >= 0)
                            {
                                isMatch = true;
                            }
                            break;
                        case DeploymentClientEnum.IP:
                            // Check IP
                            if (client.IPAddress == deploymentClient.BaseName && client.SubnetMask == deploymentClient.ExtensionName)
                            {
                                isMatch = true;
                            }
                            break;
                        case DeploymentClientEnum.Hostname:
                            // Check Hostname
                            string hostName = deploymentClient.BaseName.Replace("*", ".*");
                            hostName = hostName.Replace("?", ".");
                            hostName = "^" + hostName + "$";
                            if (Regex.IsMatch(client.HostName, hostName, RegexOptions.IgnoreCase))
                            {
                                isMatch = true;
                            }
                            break;
                        case DeploymentClientEnum.Domain:
                            // Check Domain
                            string domain = deploymentClient.BaseName.Replace("*", ".*");
                            domain = domain.Replace("?", ".");
                            domain = "^" + domain + "$";
                            if (Regex.IsMatch(client.Domain, domain, RegexOptions.IgnoreCase))
                            {
                                isMatch = true;
                            }
                            break;
                        case DeploymentClientEnum.Group:
                            // Check Group
                            Guid groupPID;
                            if (Guid.TryParse(deploymentClient.BaseName, out groupPID))
                            {
                                // An entry whose ID equals LinqQueries.AllClients matches every
                                // client, with or without a group.
                                if ((client.GroupID != null && groupPID == client.GroupID) || groupPID == LinqQueries.AllClients)
                                {
                                    isMatch = true;
                                }
                            }
                            break;
                    }
                    // Stops at the first inclusion hit.
                    if (isMatch != null && (Boolean)isMatch)
                    {
                        break;
                    }
                }
            }

            // Check ExclusionClientList
            if (policy.PolicyDeployment.ExclusionClientList != null && policy.PolicyDeployment.ExclusionClientList.Count > 0)
            {
                foreach (DeploymentClientInfo deploymentClient in policy.PolicyDeployment.ExclusionClientList)
                {
                    switch (deploymentClient.ClientType)
                    {
                        case DeploymentClientEnum.IPRange:
                            // Check IPRange
                            if (!String.IsNullOrEmpty(client.IPAddress) && Utility.CompareIP(deploymentClient.BaseName, client.IPAddress) >= 0 && Utility.CompareIP(client.IPAddress, deploymentClient.ExtensionName) >= 0)
                            {
                                isMatch = false;
                            }
                            break;
                        case DeploymentClientEnum.IP:
                            // Check IP
                            if (client.IPAddress == deploymentClient.BaseName && client.SubnetMask == deploymentClient.ExtensionName)
                            {
                                isMatch = false;
                            }
                            break;
                        case DeploymentClientEnum.Hostname:
                            // Check Hostname
                            string hostName = deploymentClient.BaseName.Replace("*", ".*");
                            hostName = hostName.Replace("?", ".");
                            hostName = "^" + hostName + "$";
                            if (Regex.IsMatch(client.HostName, hostName, RegexOptions.IgnoreCase))
                            {
                                isMatch = false;
                            }
                            break;
                        case DeploymentClientEnum.Domain:
                            // Check Domain
                            string domain = deploymentClient.BaseName.Replace("*", ".*");
                            domain = domain.Replace("?", ".");
                            domain = "^" + domain + "$";
                            if (Regex.IsMatch(client.Domain, domain, RegexOptions.IgnoreCase))
                            {
                                isMatch = false;
                            }
                            break;
                        case DeploymentClientEnum.Group:
                            // Check Group
                            Guid groupPID;
                            if (Guid.TryParse(deploymentClient.BaseName, out groupPID))
                            {
                                if ((client.GroupID != null && groupPID == client.GroupID) || groupPID == LinqQueries.AllClients)
                                {
                                    isMatch = false;
                                }
                            }
                            break;
                    }
                    // Stops at the first exclusion hit.
                    if (isMatch != null && !(Boolean)isMatch)
                    {
                        break;
                    }
                }
            }

            // Undecided (null) is treated as not matching.
            if (isMatch != null)
            {
                return (Boolean)isMatch;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps input order, and the caller's list is left unmodified.
        /// </summary>
        public List<ClientInfo> FilterClient(List<ClientInfo> list, PolicyInfo policy)
        {
            List<ClientInfo> newList = new List<ClientInfo>();
            Int32 length = list.Count;
            for (Int32 index = 0; index < length; index++)
            {
                if (FilterClient(list[index], policy))
                {
                    newList.Add(list[index]);
                }
            }
            return newList;
        }

        public Int32 GetPolicyCount()
        {
            return policyList.Count;
        }

        public Int32 GetMaxPolicyPriority()
        {
            // Starts at 0, so an empty cache or all-negative priorities both return 0.
            Int32 maxPriority = 0;
            for (Int32 index = 0, count = policyList.Count; index < count; index++)
            {
                Int32 priority = policyList[policyList.Keys.ElementAt(index)].PolicyContent.Priority;
                if (priority > maxPriority) maxPriority = priority;
            }

            return maxPriority;
        }

        public PolicyInfo RequestPolicyByClientID(Guid clientID)
        {
            Logger.Instance.Trace(String.Format("Getting policy for {0}", ClientCache.Current.GetClientByID(clientID).HostName));

            PolicyInfo returnPolicy = null;
            // Firstly check whether new policy is receieved
            Guid? policyID = ClientCache.Current.GetClientNewPolicyID(clientID);
            // Stage one: a pending new policy ID that is still cached takes precedence. If that
            // policy is disabled, the best match is substituted before it is recorded.
            if (policyID != null && policyList.ContainsKey(policyID.Value))
            {
                returnPolicy = policyList[policyID.Value];
                if (!returnPolicy.PolicyContent.IsEnabled)
                {
                    // Find a match policy
                    ClientInfo client = ClientCache.Current.GetClientByID(clientID);
                    returnPolicy = FindMatchPolicyByClient(client);
                }
                Logger.Instance.Debug("Updating client policy");
                UpdateClientPolicy(clientID, returnPolicy);
                return returnPolicy;
            }

            // Secondly check whether policy is removed
            ClientInfo clientInfo = ClientCache.Current.GetClientByID(clientID);
            // Stage two: a null or no-longer-cached current policy ID means the client is
            // re-matched from scratch.
            Guid? curPolicyID = clientInfo.x_PolicyID;
            if (curPolicyID == null || !policyList.ContainsKey(curPolicyID.Value))
            {
                Logger.Instance.Debug("Policy has been removed, find a match policy to client");
                returnPolicy = FindMatchPolicyByClient(clientInfo);
                UpdateClientPolicy(clientID, returnPolicy);
                return returnPolicy;
            }

            // Thirdly check whether current policy has been disabled
            returnPolicy = policyList[curPolicyID.Value];
            if (!returnPolicy.PolicyContent.IsEnabled)
            {
                Logger.Instance.Debug("Current policy is disabled, find a match policy to client");
                returnPolicy = FindMatchPolicyByClient(clientInfo);
                UpdateClientPolicy(clientID, returnPolicy);
                return returnPolicy;
            }

            // Finally check whether need to update current policy
            Int32? curPolicyVersion = clientInfo.x_PolicyVersion;
            Int32 latestPolicyVersion = returnPolicy.PolicyContent.x_Version;
            // Lifted comparison: a null curPolicyVersion makes this false, so no update happens.
            // For example, stored version 3 against latest 5 triggers an update, while 5 against 5
            // does not.
            if (curPolicyVersion < latestPolicyVersion)
            {
                Logger.Instance.Debug("Current policy version is low, so need to update");
                UpdateClientPolicy(clientID, returnPolicy);
            }

            return returnPolicy;
        }

        /// <summary>
        /// A null policyInfo, such as when no policy matched and there is no default, leaves both
        /// the cache and the database untouched.
        /// </summary>
        public void UpdateClientPolicy(Guid clientID, PolicyInfo policyInfo)
        {
            if (policyInfo != null)
            {
                Logger.Instance.Debug("Morgan comment: \"Need to first remove the cache, or sometimes the same policy and new policy\"");
                // The ClientCache entry is updated before the database write.
                ClientCache.Current.SetClientPolicyID(clientID, policyInfo);
                Logger.Instance.Debug("Set client policy");
                businessFacade.UpdateClientPolicy(clientID, policyInfo.PolicyContent.x_ID, policyInfo.PolicyContent.Name, policyInfo.PolicyContent.x_Version);
                Logger.Instance.Debug("Policy updated");
            }
        }

        /// <summary>
        /// Names are compared with ==, which is case-sensitive. When isAddNew is false, the
        /// policy's own entry is skipped, so a policy may keep its own name.
        /// </summary>
        public Boolean HasSamePolicyName(string policyName, Guid policyID, bool isAddNew)
        {
            for (int i = 0; i < policyList.Count; i++)
            {
                if (isAddNew)
                {
                    if (policyList[policyList.Keys.ElementAt(i)].PolicyContent.Name == policyName)
                    {
                        return true;
                    }
                }
                else
                {
                    if (policyList[policyList.Keys.ElementAt(i)].PolicyContent.Name == policyName
                        && policyList[policyList.Keys.ElementAt(i)].PolicyContent.x_ID != policyID)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public Boolean IsDefaultPolicy(Guid policyID)
        {
            return defaultPolicy != null && policyID == defaultPolicy.Value;
        }

        public Boolean CanDeletePoicy(Guid policyID)
        {
            // Deletable only when no client currently holds this policy and none is waiting to
            // receive it.
            return ClientCache.Current.GetClientCountByPolicyID(policyID) == 0 && ClientCache.Current.GetUnDeployClientCountByPolicyID(policyID) == 0;
        }

        public IList<Guid> GetPolicyIDList()
        {
            // Returns a copy of the keys, so later cache swaps do not change the caller's list.
            return policyList.Keys.ToList();
        }
    }
}
