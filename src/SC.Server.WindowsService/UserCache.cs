using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using SC.Server.Model;
using SC.Server.Business;

namespace SC.Server.WindowsService
{
    /// <summary>
    /// Process-wide cache, per user, of the client groups that user manages and of the user's group
    /// role. Get it through Current. Entries load from the database on first use and reload once
    /// they are more than an hour old.
    /// </summary>
    public class UserCache
    {
        private static volatile UserCache instance;

        private BusinessFacade businessFacade;

        private static object syncRoot = new Object();

        // Dictionary(userId, list of managed groupIds)
        ConcurrentDictionary<Guid, List<Guid>> managedGroupList = 
            new ConcurrentDictionary<Guid, List<Guid>>();

        /// <summary>
        /// Holds when each entry was loaded or reloaded, not when it was last read. Reads never
        /// touch it, so the hourly reload counts from the load.
        /// </summary>
        ConcurrentDictionary<Guid, DateTime> lastAccessTime = 
            new ConcurrentDictionary<Guid, DateTime>();

        /// <summary>
        /// Cached group role per user. isAllGroupsRole reads only this and never goes to the
        /// database.
        /// </summary>
        ConcurrentDictionary<Guid, GroupRoleEnum> userGroupRoleList =
            new ConcurrentDictionary<Guid, GroupRoleEnum>();

        /// <summary>
        /// Add and remove build a new list instead of changing this one. A list a caller already
        /// got from AllGroupIDList keeps its old contents and is never modified while it is being
        /// enumerated.
        /// </summary>
        List<Guid> _allGroupIDList = new List<Guid>();
        public List<Guid> AllGroupIDList
        {
            get { return _allGroupIDList; }
        }

        ClientGroup allClientsGroup = new ClientGroup("00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1");

        /// <summary>
        /// Runs once, inside Current's lock. If loading the group ID list throws, instance stays
        /// null and the next access to Current tries again.
        /// </summary>
        private UserCache()
        {
            try
            {
                businessFacade = new BusinessFacade("System");
                _allGroupIDList = businessFacade.GetClientGroupIDList();
              
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Database calls run outside the lock. Two threads missing on the same user may both load
        /// it; only the first TryAdd is stored, but each thread returns the list it loaded itself.
        /// </summary>
        public List<Guid> GetBufferredClientGroupID(Guid userID, List<Guid> groupIDs)
        {
            try
            {
                List<Guid> groupList;
                // The role and group list are loaded together, so the three dictionaries gain or
                // lose a user as a unit.
                if (!managedGroupList.TryGetValue(userID, out groupList))
                {
                    //get from DB
                    GroupRoleEnum role = businessFacade.GetGroupRoleByID(userID, groupIDs);
                    groupList = businessFacade.GetAllAccessGroups(userID, groupIDs);

                    lock (syncRoot) //lock here first time querying ensures thread safety across 2 added key
                    {
                        //set the new cached value and last access
                        managedGroupList.TryAdd(userID, groupList);
                        lastAccessTime.TryAdd(userID, DateTime.Now);
                        userGroupRoleList.TryAdd(userID, role);
                    }

                    return groupList;
                }

                //else
                DateTime lastAccess;
                // If no time is stored, lastAccess is DateTime.MinValue. That counts as expired
                // and triggers a reload.
                lastAccessTime.TryGetValue(userID, out lastAccess);

                GroupRoleEnum prevRole;
                userGroupRoleList.TryGetValue(userID, out prevRole);

                //by checking last access, we can force cache refresh every 1 hour to avoid stale cache
                if (lastAccess.AddHours(1) < DateTime.Now)
                {
                    List<Guid> prevGroupList = groupList;
                    GroupRoleEnum role = businessFacade.GetGroupRoleByID(userID, groupIDs);
                    groupList = businessFacade.GetAllAccessGroups(userID, groupIDs);

                    // TryUpdate only writes when the stored value is still the one read above. For
                    // the list this is a reference comparison. If another thread reloaded first,
                    // these updates do nothing and this call returns its own fresh list.
                    lock (syncRoot) //lock here first time querying ensures thread safety across 2 added key
                    {
                        //set the new cached value and last access
                        managedGroupList.TryUpdate(userID, groupList, prevGroupList);
                        lastAccessTime.TryUpdate(userID, DateTime.Now, lastAccess);
                        userGroupRoleList.TryUpdate(userID, role, prevRole);
                    }

                    return groupList;
                }

                if (groupList != null)
                    return groupList;
                else //in case we cant get from durrent cache and can't load from DB
                    return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //called when new user is created
        public void SetUserGroups(AdminInfo user)
        {
            // Taken before the database calls, so the hour is counted from just before the load.
            DateTime dt = DateTime.Now;
            //getting proper role, even thou we don't need it, we streamline the code so that we always 
            //get permitted group as once call, i.e. eliminate conditional DB calls
            GroupRoleEnum groupRole = businessFacade.GetGroupRoleByID(user.x_ID, user.Groups);
            List<Guid> groupList = businessFacade.GetAllAccessGroups(user.x_ID, user.Groups);    
            //lock here reduces cache hit though ensure thread safety
            lock (syncRoot) //lock here first time querying ensures thread safety across 2 added key
            {
                // AddOrUpdate overwrites whatever is cached. The cached role is user.GroupRole,
                // not the role just read from the database.
                managedGroupList.AddOrUpdate(user.x_ID, groupList, (key, oldValue) => groupList);
                lastAccessTime.AddOrUpdate(user.x_ID, dt, (key, oldValue) => dt);
                userGroupRoleList.AddOrUpdate(user.x_ID, user.GroupRole, (key, oldValue) => user.GroupRole);
            }
        }

        /// <summary>
        /// Users not yet cached are skipped; they load on their next lookup. A cached entry is
        /// replaced only if no other thread changed it since it was read here.
        /// </summary>
        public void UpdateUserGroups(AdminInfo user, List<Guid> managedClientGroupID)
        {

            List<Guid> prevGroupList;
            managedGroupList.TryGetValue(user.x_ID, out prevGroupList);
            DateTime lastAccess;
            lastAccessTime.TryGetValue(user.x_ID, out lastAccess);

            GroupRoleEnum prevRole;
            userGroupRoleList.TryGetValue(user.x_ID, out prevRole);
            if (prevGroupList != null)
            {
                //lock here reduces cache hit though ensure thread safety
                lock (syncRoot) //lock here first time querying ensures thread safety across 2 added key
                {
                    //set the new cached value and last access
                    managedGroupList.TryUpdate(user.x_ID, managedClientGroupID, prevGroupList);
                    lastAccessTime.TryUpdate(user.x_ID, DateTime.Now, lastAccess);
                    userGroupRoleList.TryUpdate(user.x_ID, user.GroupRole, prevRole);
                }
            }

        }

        public void DeleteUser(Guid userID)
        {
            lock (syncRoot) //lock here first time querying ensures thread safety across 2 added key
            {
                //set the new cached value and last access
                List<Guid> prevGroupList;
                managedGroupList.TryRemove(userID, out prevGroupList);
                DateTime lastAccess;
                lastAccessTime.TryRemove(userID, out lastAccess);
                GroupRoleEnum role;
                userGroupRoleList.TryRemove(userID, out role);
            }
        }

        public void BatchDeleteUser(List<AdminInfo> userList)
        {
            List<Guid> prevGroupList;
            DateTime lastAccess;
            GroupRoleEnum role;
            // The lock is taken per user, so other threads may run between users of a large batch.
            foreach (AdminInfo user in userList)
            {
                lock (syncRoot) //lock here first time querying ensures thread safety across 2 added key
                {
                    //set the new cached value and last access
                    managedGroupList.TryRemove(user.x_ID, out prevGroupList);
                    lastAccessTime.TryRemove(user.x_ID, out lastAccess);
                    userGroupRoleList.TryRemove(user.x_ID, out role);
                }
            }
        }

        public void DeleteGroups(List<Guid> deletedGroupIDList)
        {
            foreach (Guid dGroupID in deletedGroupIDList)
            {
                DeleteGroup(dGroupID);
            }
        }

        /// <summary>
        /// Edits each cached list in place. Lists already handed out by GetBufferredClientGroupID
        /// also lose the group.
        /// </summary>
        public void DeleteGroup(Guid groupID)
        {
            // Remove this group for all the cached users
            foreach (List<Guid> groupIDList in managedGroupList.Values)
            {
                lock (syncRoot)
                {
                    if (groupIDList.Contains(groupID))
                    {
                        groupIDList.Remove(groupID);
                    }
                }
            }

            //remove from all id
            lock (syncRoot)
                _allGroupIDList = _allGroupIDList.Where(id => id != groupID).ToList();
        }

        /// <summary>
        /// A new group is visible only to users who already manage its parent.
        /// </summary>
        public void AddGroup(Guid groupID, Guid parentID)
        {
            // Check whether added group is subgroup of a managed group for each user
            foreach (List<Guid> groupIDList in managedGroupList.Values)
            {
                lock (syncRoot)
                {
                    if (groupIDList.Contains(parentID))
                    {
                        groupIDList.Add(groupID);
                    }
                }
            }

            //add to all id
            lock (syncRoot)
                _allGroupIDList = new List<Guid>(_allGroupIDList) { groupID };
        }

        /// <summary>
        /// Only the moved group's own ID is adjusted, according to whether the user manages its old
        /// parent (PID) and its new parent. If the user manages both or neither, that user's list
        /// is left as it is.
        /// </summary>
        public void MoveGroup(ClientGroupInfo currentGroup, ClientGroupInfo targetGroup)
        {
            // Check whether moved group is subgroup of a managed group for each user
            foreach (List<Guid> groupIDList in managedGroupList.Values)
            {
                lock (syncRoot)
                {
                    Boolean isParentExist = groupIDList.Contains(currentGroup.PID);
                    Boolean isTargetParentExist = groupIDList.Contains(targetGroup.ID);

                    if (isParentExist != isTargetParentExist)
                    {
                        if (isParentExist && !isTargetParentExist)
                        {
                            groupIDList.Remove(currentGroup.ID);
                        }
                        else if (!isParentExist & isTargetParentExist)
                        {
                            groupIDList.Add(currentGroup.ID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses only the cache, so an uncached user always gets false.
        /// </summary>
        public Boolean CanAccessGroup(Guid userID, Guid groupPID)
        {
            List<Guid> groupList;
            managedGroupList.TryGetValue(userID, out groupList);
            return groupList != null && groupList.Contains(groupPID);
        }

        public Boolean isAllGroupsRole(Guid userID)
        {
            GroupRoleEnum role;

            if (userGroupRoleList.TryGetValue(userID, out role) &&
                role == GroupRoleEnum.Administrator)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Double-checked lock. The field is volatile, so a thread that sees a non-null instance
        /// also sees it fully constructed.
        /// </summary>
        public static UserCache Current
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new UserCache();
                        }
                    }
                }

                return instance;
            }
        }

        public void ClearUserCache()
        {
            lock (syncRoot)
            {
                managedGroupList.Clear();
                lastAccessTime.Clear();
                userGroupRoleList.Clear();
            }

            // Reloaded after the lock is released, so other cache calls are not blocked while the
            // database is read.
            _allGroupIDList = businessFacade.GetClientGroupIDList();
        }
    }
}
