/*
 * Keeps an in-memory cache of the clients known to the server, loaded from the business facade on
 * a thread-pool thread the first time the class is touched and reached through the blocking
 * Current property. ClientList holds each client's record. Beside it, per-client dictionaries hold
 * the timeout interval in minutes, a pending-command flag and a pending new policy id, a
 * synchronized list holds last-seen and next-expected check-in times, and two per-group
 * dictionaries hold total and online client counts. Check-ins, status changes, adds, removes,
 * updates and group moves keep these structures and counters in step, mostly under the shared
 * syncRoot lock, and write last-seen and status changes through the facade. JudgeClientStatus
 * marks overdue clients offline in batches, and StatisticClientStatus rebuilds the group counters
 * from ClientList and stores one sample per group.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Reflection;
using System.Collections;
using System.Diagnostics;
using System.Configuration;
using System.Collections.Generic;
using System.Collections.Concurrent;
using SC.Common;
using SC.Server.Model;
using System.Data;
using SC.Server.Business;
using SC.Server.DataAccess;

namespace SC.Server.WindowsService
{
    /// <summary>
    /// Singleton: the private constructor runs only from Init, so callers must go through Current
    /// to get the one instance.
    /// </summary>
    public class ClientCache
    {
        /// <summary>
        /// Written by Init on a thread-pool thread and read by Current on other threads; volatile
        /// makes the write visible to readers once the event has let them through.
        /// </summary>
        private static volatile ClientCache instance;
        /// <summary>
        /// Static lock that serializes multi-step changes spanning several of the dictionaries,
        /// such as removing a client and decrementing its group counters together, so the counters
        /// do not drift under concurrent calls.
        /// </summary>
        private static object syncRoot = new Object();
        /// <summary>
        /// Created unsignaled, set once by Init and never reset, so after initialization every
        /// WaitOne in Current returns at once.
        /// </summary>
        private static ManualResetEvent initializationEvent = new ManualResetEvent(false);
        /// <summary>
        /// Holds any exception thrown by the constructor so that each later access to Current
        /// rethrows it instead of returning a null instance silently.
        /// </summary>
        private static ExceptionDispatchInfo initializationError;
        private const int secondsPerMinute = 60;
        private const int secondsPerHour = 3600;

        // database client id to client info
        private ConcurrentDictionary<Guid, ClientInfo> ClientList { get; set; }
        // client last seen records
        private SynchronizedCollection<ClientLastSeen> ClientLastAccessList { get; set; }
        // client id to undeploy new policy id
        private ConcurrentDictionary<Guid, Guid> UndeployClientPolicyList { get; set; }
        // client id to timeout minutes
        private ConcurrentDictionary<Guid, double> CommunicationInterval { get; set; }
        /// <summary>
        /// Client id to pending-command flag. Every cached client is seeded with false, and the
        /// flag helpers use TryUpdate, so only ids already present here can ever be flagged.
        /// </summary>
        private ConcurrentDictionary<Guid, bool> HasCommandList { get; set; }
        /// <summary>
        /// Group id to the count of clients in that group whose status is not Disable; offline
        /// clients are included. Clients without a group are counted under
        /// LinqQueries.UngroupedClients.
        /// </summary>
        private ConcurrentDictionary<Guid, int> TotalClientList { get; set; }
        /// <summary>
        /// Group id to the count of clients that are neither Disable nor Offline, so any other
        /// status, such as Scanning, counts as online here.
        /// </summary>
        private ConcurrentDictionary<Guid, int> OnlineClientList { get; set; }

        /// <summary>
        /// Created once in the constructor under the name "System" and used for every database read
        /// and write the cache makes.
        /// </summary>
        private BusinessFacade Facade { get; set; }

        public int OnlineClientCount
        {
            get
            {
                // Counts only clients whose status is exactly Online, so Scanning clients are left
                // out, unlike in OnlineClientList. The whole ClientList is enumerated on each
                // read, and GetClientInterval uses the result to pick a heartbeat tier.
                return ClientList.Values.Where(w => w.x_Status == (byte) StatusEnum.Online).Count();                
            }
        }

        /// <summary>
        /// Heartbeat tier to seconds. Init fills it before the constructor runs, because the
        /// constructor computes intervals through GetHeartbeatByClientNumber, which reads it.
        /// </summary>
        private static ConcurrentDictionary<HeartbeatIntervals, int> CurrentHeartbeatIntervals { get; set; }

        private static void LoadIntervals()
        {
            // Each member of the enum gets an entry, so every lookup in GetHeartbeatByClientNumber
            // finds its key.
            foreach (var interval in Enum.GetValues(typeof(HeartbeatIntervals)).OfType<HeartbeatIntervals>())
            {
                var localInterval = interval;
                var seconds = new Func<int>(() =>
                {
                    try
                    {
                        // The app setting is looked up under the member's name and read as whole
                        // seconds. A missing key or a value that is not an integer makes int.Parse
                        // throw, and the catch then falls back to the member's own numeric value
                        // as the seconds.
                        return int.Parse(ConfigurationManager.AppSettings[localInterval.ToString()]);
                    }
                    catch
                    {
                        return (int)localInterval;
                    }
                }).Invoke();

                // On the first run the dictionary is empty, so each member is added exactly once.
                CurrentHeartbeatIntervals.TryAdd(localInterval, seconds);
            }
        }

        // Use singleton pattern to ensure just have one client list        
        public static ClientCache Current
        {
            get
            {
                // Since we are kicking off an initialization thread when the class is
                // accessed the first time, we should be sure that the initialize method
                // has finished before the first instance call happens. WaitOne blocks until 
                // the event was signaled by calling Set on the event.
                // We are not interested in knowing if the signal came because of a
                // reset (timeout) or not. We only need to ensure that the signaling has been
                // done in a thread safe manner.
                initializationEvent.WaitOne();
                // After a failed initialization every access throws the same captured exception,
                // with its original stack trace kept by ExceptionDispatchInfo.
                if (initializationError != null)
                    initializationError.Throw();
                // Reached only after the event is set and no error was captured, so instance is
                // the object the constructor built.
                return instance;
            }
        }

        /// <summary>
        /// Runs once, before the first use of any static member, and only queues Init, so it
        /// returns at once; callers of Current block on the event until Init has finished.
        /// </summary>
        static ClientCache()
        {
            ThreadPool.QueueUserWorkItem(state => Init());
        }

        private static void Init()
        {
            // The heartbeat dictionary must be created and filled before the instance exists,
            // because the constructor's interval calculation reads it.
            CurrentHeartbeatIntervals = new ConcurrentDictionary<HeartbeatIntervals, int>();
            LoadIntervals();
            try
            {
                instance = new ClientCache();
            }
            catch (Exception ex)
            {
                // An exception escaping a thread-pool work item would be unhandled, so it is
                // captured here and handed to callers of Current instead.
                initializationError = ExceptionDispatchInfo.Capture(ex);
            }
            // Set on both paths, so threads waiting in Current are released whether construction
            // succeeded or failed.
            initializationEvent.Set();
        }

        /// <summary>
        /// Constructor updates all local client -> database policy cache
        /// Ok, ClientCache is one singleton
        /// </summary>
        private ClientCache()
        {
            try
            {
                Logger.Instance.Debug("Intializing Client Cache");

                // The facade must exist before anything below runs. ClientList is filled next and
                // before the loop because GetClientInterval reads OnlineClientCount from it.
                Facade = new BusinessFacade("System");
                // Initial client list
                ClientList = new ConcurrentDictionary<Guid, ClientInfo>(Facade.GetClientStatus());
                Logger.Instance.Debug(string.Format("Client list built. I have {0} clients", ClientList.Count));

                // Pull data from client last access
                var lastSeenResults = Facade.GetClientLastSeen();
                // Synchronized list of last-seen records; every lookup by ClientID elsewhere in
                // the class is a linear scan of it.
                ClientLastAccessList = new SynchronizedCollection<ClientLastSeen>();

                // Add item to array
                foreach (var seenInfo in lastSeenResults)
                    ClientLastAccessList.Add(seenInfo);

                // All of these side dictionaries must exist before the loop below fills them for
                // each client.
                CommunicationInterval = new ConcurrentDictionary<Guid, double>();
                HasCommandList = new ConcurrentDictionary<Guid, bool>();
                OnlineClientList = new ConcurrentDictionary<Guid, int>();
                TotalClientList = new ConcurrentDictionary<Guid, int>();
                UndeployClientPolicyList = new ConcurrentDictionary<Guid, Guid>();

                Logger.Instance.Debug("Interogate all clients to get their information and statuses");
                foreach (var item in ClientList)
                {
                    // Each client's interval is computed against the online count of the fully
                    // loaded ClientList, so all clients fall in the same heartbeat tier. This call
                    // can also reset a client with an unknown policy to the default policy in the
                    // database.
                    var clientInterval = GetClientInterval(item.Value);
                    CommunicationInterval.TryAdd(item.Key, clientInterval);
                    Logger.Instance.Trace(string.Format("{0} interval set to: {1}", item.Value.HostName, clientInterval));

                    // Add client new policies
                    if (item.Value.x_NewPolicyID != null)
                    {
                        // A client whose record already carries a new policy id starts out with
                        // that policy pending.
                        UndeployClientPolicyList.TryAdd(item.Key, item.Value.x_NewPolicyID.Value);
                    }

                    // Add has command not process client
                    HasCommandList.TryAdd(item.Key, false);

                    // Group statisitc
                    var groupID = item.Value.GroupID == null ? LinqQueries.UngroupedClients : item.Value.GroupID.Value;

                    // delete disable
                    if (item.Value.x_Status != (byte)StatusEnum.Disable)
                    {
                        // Counting rule: Disable is counted nowhere, Offline counts only toward
                        // the total, and every other status counts toward both. For example, a
                        // group holding one Online, one Offline and one Disable client ends with
                        // total 2 and online 1.
                        TotalClientList.AddOrUpdate(groupID, 1,(key, oldValue) => oldValue + 1);
                        if (item.Value.x_Status != (byte)StatusEnum.Offline)
                        {
                            OnlineClientList.AddOrUpdate(groupID, 1, (key, oldValue) => oldValue + 1);
                        }
                    }
                }
                // Runs after the loop, because SetCommandFlagToClient only flips entries already
                // seeded with false; ids returned here that are not in ClientList are ignored.
                foreach (var clientid in Facade.GetHasCommandClient())
                {
                    SetCommandFlagToClient(clientid);
                }               
            }
            catch (Exception ex)
            { 
                // Any failure propagates to Init, which stores it for Current to rethrow.
                throw ex;
            }
            finally
            {
                // In the finally block, so this line is logged even when construction fails.
                Logger.Instance.Info("Client cache constructor complete");
            }
        }

        /// <summary>
        /// Reset client to default policy
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        private PolicyInfo ResetClientToDefaultPolicy(ClientInfo client)
        {
            // Returns the default policy, or null when there is none. When one exists, both the
            // cached client and its database row are moved onto it.
            PolicyInfo policy = null;

            try
            {
                policy = PolicyCache.Current.GetDefaultPolicyInfo();
                if (policy != null)
                {
                    // Change to default policy, change database client policy id & new policy id
                    client.x_PolicyID = policy.PolicyContent.x_ID;
                    client.x_PolicyName = policy.PolicyContent.Name;
                    client.x_PolicyVersion = policy.PolicyContent.x_Version;
                    // The cached fields are changed before the database call. If that call throws,
                    // the cached change stays, the catch logs the error, and the fetched policy is
                    // still returned.
                    Facade.UpdateClientPolicy(client.x_ID, client.x_PolicyID, client.x_PolicyName, client.x_PolicyVersion);

                    Facade.LogAdminEvent(AdminEventCategoryEnum.Policy, AdminEventEnum.DefaultPolicySpecific,
                        string.Format("Policy set to default policy for client: {0}", client.HostName));
                    Logger.Instance.Info(string.Format("Policy set to default policy for client: {0}", client.HostName));
                }
                else
                {
                    // With no default policy the client is left unchanged, and null goes back to
                    // GetClientInterval, which then keeps its 5-minute default.
                    Facade.LogAdminEvent(AdminEventCategoryEnum.Policy, AdminEventEnum.NoDefaultPolicy , "There is no default policy");
                    Logger.Instance.Warn("There is no default policy");
                }
            }
            catch (Exception ex)
            {
                // Swallowed so that interval calculation can carry on with whatever policy was
                // fetched.
                Logger.Instance.Info(string.Format("Exception trying to update client to default policy, {0}", ex));
            }

            return policy;
        }

        /// <summary>
        /// Returns how many minutes may pass without a check-in before the client counts as
        /// overdue. A base value is chosen from the policy: the heartbeat tier when auto-check is
        /// on, otherwise CheckInterval seconds divided by 60 in integer division. That value is
        /// then widened: the -1 sentinel becomes 2, values of 60 or more get 10 added, and smaller
        /// ones become max(v,1)*4. Examples: 600 s gives 10 and then 40; 30 s gives 0 and then 4;
        /// 3600 s gives 60 and then 70; no policy id gives 5 and then 20. When an exception is
        /// caught, the value held at that point is multiplied by 4 instead.
        /// </summary>
        private int GetClientInterval(ClientInfo client)
        {
            if (client == null)
                throw new ArgumentNullException("client");

            // Stays at 5 when the client has no policy id or no policy can be found, which the
            // widening step turns into 20 minutes.
            var communicationInterval = 5; //five minutes , If errors occurs, set 5 minutes
            try
            {
                // Get interval from policy
                Logger.Instance.Trace(string.Format("Entering GetClientInterval for {0}", client.HostName));
                Logger.Instance.Trace(string.Format("I am currently expecting {0} clients to be online", OnlineClientCount));

                // A client without a policy id skips the policy lookup entirely and keeps the
                // default.
                if (client.x_PolicyID != null)
                {
                    var policy = PolicyCache.Current.GetPolicyByID(client.x_PolicyID.Value);
                    if (policy == null)
                    {
                        Facade.LogAdminEvent(AdminEventCategoryEnum.Policy, AdminEventEnum.NoDefaultPolicy, string.Format("An invalid or no policy for client: {0}", client.HostName));
                        Logger.Instance.Warn(string.Format("An invalid or no policy for client: {0}", client.HostName));

                        // A policy id that the policy cache does not know is replaced by the
                        // default policy, and this change is written to the database.
                        policy = ResetClientToDefaultPolicy(client);
                    }

                    if (policy != null)
                    {
                        // Reading PolicyContent.Updater here would throw if either were null, and
                        // the catch would then multiply the unchanged default, giving 20.
                        Logger.Instance.Trace(string.Format("Policy check interval: {0}", policy.PolicyContent.Updater.CheckInterval));

                        if (policy.PolicyContent.Updater.IsAutoCheck)
                        {
                            // Get heartbeat interval
                            var seconds = GetHeartbeatByClientNumber(OnlineClientCount);
                            Logger.Instance.Trace(string.Format("Autointerval seconds: {0}", seconds));
                            // A heartbeat of exactly 5 seconds is marked with -1, which the
                            // widening step maps to 2 minutes, where the division by 60 would have
                            // given 0.
                            if (seconds == 5)
                                communicationInterval = -1;
                            else
                                communicationInterval = seconds / secondsPerMinute;
                        }
                        else
                            communicationInterval = policy.PolicyContent.Updater.CheckInterval / secondsPerMinute;
                    }
                    else
                    {
                        // no default policy, always try 5 minutes
                        Facade.LogAdminEvent(AdminEventCategoryEnum.Policy, AdminEventEnum.NoDefaultPolicy, string.Format("No policy for client: {0}", client.HostName));
                        Logger.Instance.Warn(string.Format("No policy for client: {0}", client.HostName));
                    }
                }

                // Trying four times 
                if (communicationInterval == -1)
                    communicationInterval = 2;
                else if(communicationInterval >= secondsPerMinute)
                    communicationInterval += 10;
                else
                    communicationInterval = Math.Max(communicationInterval, 1) * 4;
            }
            catch (Exception ex)
            {
                // Trying four times 
                communicationInterval *= 4;
                Logger.Instance.Info(string.Format("An exception occurred while getting the client interval: {0}", ex));
            }         
            
            // Callers store this result in CommunicationInterval and add it to the current time as
            // the next expected check-in.
            Logger.Instance.Trace(string.Format("Client timeout interval {0} minutes", communicationInterval));
            return communicationInterval;
        }

        /// <summary>
        /// Maps a client count to heartbeat seconds through tiers whose upper bounds are inclusive.
        /// For example, 50 maps to the first tier and 51 to the second, zero or negative counts map
        /// to the first, and anything above 200000 falls through to the last.
        /// </summary>
        public static int GetHeartbeatByClientNumber(int clientCount)
        {
            if (clientCount <= 50)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.ZeroToFiftyIntervalSeconds];

            if (clientCount <= 100)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.FiftyOneToOneHundredIntervalSeconds];

            if (clientCount <= 500)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.OneHundredOneToFiveHundredIntervalSeconds];

            if (clientCount <= 2500)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.FiveHundredOneToTwentyFiveHundredIntervalSeconds];

            if (clientCount <= 5000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.TwentyFiveHundredOneToFiveThousandIntervalSeconds];

            if (clientCount <= 7500)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.FiveThousandOneToSeventyFiveHundredIntervalSeconds];

            if (clientCount <= 10000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.SeventyFiveHundredOneToTenThousandIntervalSeconds];

            if (clientCount <= 15000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.TenThousandOneToFifteenThousandIntervalSeconds];

            if (clientCount <= 20000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.FifteenThousandOneToTwentyThousandIntervalSeconds];

            if (clientCount <= 25000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.TwentyThousandOneToTwentyFiveThousandIntervalSeconds];

            if (clientCount <= 30000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.TwentyFiveThousandOneToThirtyThousandIntervalSeconds];

            if (clientCount <= 40000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.ThirtyThousandOneToFortyThousandIntervalSeconds];

            if (clientCount <= 50000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.FortyThousandOneToFiftyThousandIntervalSeconds];

            if (clientCount <= 60000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.FiftyThousandOneToSixtyThousandIntervalSeconds];

            if (clientCount <= 75000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.SixtyThousandOneToSeventyFiveThousandIntervalSeconds];

            if (clientCount <= 90000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.SeventyFiveThousandOneToNinetyThousandIntervalSeconds];

            if (clientCount <= 125000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.NinetyThousandOneToOneHundredTwentyFiveThousandIntervalSeconds];

            if (clientCount <= 150000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.OneHundredTwentyFiveThousandOneToOneHundredFiftyThousandIntervalSeconds];

            if (clientCount <= 175000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.OneHundredFiftyThousandOneToOneHundredSeventyFiveThousandIntervalSeconds];

            if (clientCount <= 200000)
                return CurrentHeartbeatIntervals[HeartbeatIntervals.OneHundredSeventyFiveThousandOneToTwoHundredThousandIntervalSeconds];

            return CurrentHeartbeatIntervals[HeartbeatIntervals.TwoHundredThousandOneToInfinityIntervalSeconds];
        }

        /// <summary>
        /// Rebuilds the client list, intervals, command flags, group counters and last-seen list
        /// from the database under syncRoot. Pending new policies are kept rather than reloaded,
        /// and afterwards they are pruned to ids that still exist.
        /// </summary>
        public void Reload()
        {
            lock (syncRoot)
            {
                ClientList = new ConcurrentDictionary<Guid, ClientInfo>(Facade.GetClientStatus());
                // The side dictionaries are emptied rather than replaced, and are refilled from
                // the reloaded ClientList.
                CommunicationInterval.Clear();
                HasCommandList.Clear();
                TotalClientList.Clear();
                OnlineClientList.Clear();
                foreach (var item in ClientList)
                {
                    var groupID = item.Value.GroupID == null ? LinqQueries.UngroupedClients : item.Value.GroupID.Value;

                    // The interval is recomputed per client and, as in the constructor, may reset
                    // a client with an unknown policy to the default in the database.
                    CommunicationInterval.TryAdd(item.Key, GetClientInterval(item.Value));
                    HasCommandList.TryAdd(item.Key, false);
                    if (item.Value.x_Status != (byte)StatusEnum.Disable)
                    {
                        TotalClientList.AddOrUpdate(groupID, 1, (key, oldValue) => oldValue + 1);
                        if (item.Value.x_Status != (byte)StatusEnum.Offline)
                        {
                            OnlineClientList.AddOrUpdate(groupID, 1, (key, oldValue) => oldValue + 1);                            
                        }
                    }
                }
                // Command flags are reset to false above and then set again from the database,
                // because TryUpdate only flips an existing false entry.
                foreach (var clientid in Facade.GetHasCommandClient())
                {
                    SetCommandFlagToClient(clientid);
                }
                ClientLastAccessList.Clear();
                // The emptied list is then swapped for a new one, filled from the current
                // last-seen rows.
                ClientLastAccessList = new SynchronizedCollection<ClientLastSeen>();
                foreach (var seenInfo in Facade.GetClientLastSeen())
                {
                    ClientLastAccessList.Add(seenInfo);
                }
            }

            // remove client that has been removed
            for (int i = UndeployClientPolicyList.Count - 1; i >= 0; i--)
            {
                // Walks the pending-policy keys backwards by index, each time taking a fresh key
                // snapshot. This runs after the lock is released, and entries whose client is no
                // longer in ClientList are removed.
                var temClientID = UndeployClientPolicyList.Keys.ElementAt(i);
                if (!ClientList.ContainsKey(temClientID))
                {
                    // The out value is discarded; temClientID is reused only as the required out
                    // target.
                    UndeployClientPolicyList.TryRemove(temClientID, out temClientID);
                }
            }
        }

        public void SaveClientPolicyFile()
        {
            var fileName = "ClientPolicyCache.dat";
            // The file sits in the directory of the executing assembly, under the fixed name
            // above.
            var clientPolicyFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fileName);
            // Only the pending-policy map is written; nothing else in the cache goes to this file.
            ParseObjectHelper.BinarySerializeObjectToFile(UndeployClientPolicyList, clientPolicyFile);
        }

        /// <summary>
        /// Get client counts that has installed MBAM
        /// </summary>
        /// <returns></returns>
        public int GetMBAMClientCount()
        {
            // This count and the two below come straight from the facade, not from the cache.
            return Facade.GetMBAMClientCount();
        }
        
        /// <summary>
        /// Get client counts that has installed MBAE
        /// </summary>
        /// <returns></returns>
        public int GetMBAEClientCount()
        {
            return Facade.GetMBAEClientCount();
        }

        /// <summary>
        /// Get client counts that has installed MBRW
        /// </summary>
        /// <returns></returns>
        public int GetMBRWClientCount()
        {
            return Facade.GetMBRWClientCount();
        }

        /// <summary>
        /// Get client's status from local client list
        /// </summary>
        /// <param name="clientID"></param>
        /// <returns></returns>
        public StatusEnum GetClientStatus(Guid clientID)
        {
            // Called on a client check-in, it records the time and next expected check-in. The
            // whole lookup, interval calculation and list and database update run under syncRoot,
            // so they cannot interleave with a removal or an offline sweep.
            lock (syncRoot)
            {
                if (!ClientList.ContainsKey(clientID))
                {
                    // An unknown id throws a plain Exception with the formatted not-exist message,
                    // and nothing is recorded.
                    throw new Exception(string.Format(GlobalStrings.ClientNotExist_Message, clientID.ToString()));
                }

                var serverTime = DateTime.Now;
                var thisClient = ClientList.Where(w => w.Key == clientID).FirstOrDefault().Value;
                var lastSeen = ClientLastAccessList.Where(w => w.ClientID == clientID).FirstOrDefault();

                // Recomputed on every check-in, so a policy change or a different online count
                // takes effect here. For example, an interval of 20 sets the next expected
                // check-in to now plus 20 minutes.
                int clientInterval = GetClientInterval(thisClient);
                if (lastSeen == null)
                {
                    Logger.Instance.Trace(string.Format("Adding client {0} to last access list", thisClient.HostName));
                    var newClient = new ClientLastSeen()
                                        {
                                            ClientID = clientID,
                                            LastSeen = serverTime,
                                            NextExpectedCheckIn = DateTime.Now.AddMinutes(clientInterval)
                                        };
                    // The record returned by the facade is stored, not newClient, so the cached
                    // entry matches what the database holds.
                    ClientLastAccessList.Add(Facade.AddClientLastSeen(newClient));
                }
                else
                {
                    Logger.Instance.Trace(string.Format("Updating client {0}", thisClient.HostName));
                    lastSeen.LastSeen = serverTime;
                    lastSeen.NextExpectedCheckIn = DateTime.Now.AddMinutes(clientInterval);
                    // The cached record is changed in place and then persisted.
                    Facade.UpdateClientLastSeen(lastSeen);
                }
            }

            // Read after the lock is released, from the same cached record.
            return (StatusEnum)ClientList[clientID].x_Status;
        }

        /// <summary>
        /// Get client version from local client
        /// </summary>
        /// <param name="clientID"></param>
        /// <returns></returns>
        public string GetClientVersion(Guid clientID)
        {
            if (!ClientList.ContainsKey(clientID))
            {               
                throw new Exception(string.Format(GlobalStrings.ClientNotExist_Message, clientID.ToString()));
            }

            // Falls back to ClientVersion when MbamVersion is null or empty.
            var result = ClientList[clientID].MbamVersion;

            //In special case, its MbamVersion might be null but ClientVersion != null, since client was never upgraded, 
            //so we have to add this check.
            if (string.IsNullOrEmpty(result))
                result = ClientList[clientID].ClientVersion;

            return result;
        }

        /// <summary>
        /// Get client version from local client
        /// </summary>
        /// <param name="clientID"></param>
        /// <returns></returns>
        public string GetMBAEVersion(Guid clientID)
        {
            if (!ClientList.ContainsKey(clientID))
            {
                // Unlike the other lookups, this message is built from a literal, not from
                // GlobalStrings.
                throw new Exception(string.Format("Client {0} does not exist.", clientID));
            }

            return ClientList[clientID].MbaeVersion;
        }

        /// <summary>
        /// Get client version from local client
        /// </summary>
        /// <param name="clientID"></param>
        /// <returns></returns>
        public string GetMBRWVersion(Guid clientID)
        {
            if (!ClientList.ContainsKey(clientID))
            {
                throw new Exception(string.Format("Client {0} does not exist.", clientID));
            }

            return ClientList[clientID].MbrwVersion;
        }

        /// <summary>
        /// Get client database version from local client
        /// </summary>
        /// <param name="clientID"></param>
        /// <returns></returns>
        public string GetClientDatabaseVersion(Guid clientID)
        {
            if (!ClientList.ContainsKey(clientID))
            {
                throw new Exception(string.Format(GlobalStrings.ClientNotExist_Message, clientID.ToString()));
            }
            return ClientList[clientID].DatabaseVersion;
        }

        /// <summary>
        /// Set client status
        /// </summary>
        /// <param name="clientID"></param>
        public void SetClientStatus(Guid clientID, StatusEnum status)
        {
            // The existence check runs before the lock is taken.
            if (!ClientList.ContainsKey(clientID))
            {
                throw new Exception(string.Format(GlobalStrings.ClientNotExist_Message, clientID.ToString()));
            }

            lock (syncRoot)
            {
                var client = ClientList[clientID];
                var oldStatus = (StatusEnum)client.x_Status;

                Logger.Instance.Debug(string.Format("Setting status for {0} - old: {1}, new: {2}", client.HostName, oldStatus, status));
                var groupID = client.GroupID ?? LinqQueries.UngroupedClients;
                if (oldStatus == StatusEnum.Offline && status != StatusEnum.Offline)
                {
                    //Need to recalc client interval, add client to CommunicationInterval && LastAccessList && HasCommandList
                    // Used for client come online when WCF is still running.
                    Logger.Instance.Debug(string.Format("{0} was offline and is now online, reestablish its cache", client.HostName));
                    // Offline to any other status: the client is removed and re-added so that its
                    // interval, last-seen record, command flag and group counters are rebuilt. The
                    // pending policy and command flag are saved first, because
                    // RemoveClientFromCache discards both.
                    Guid newPolicyID;
                    var hasNewPolicy = UndeployClientPolicyList.TryGetValue(clientID, out newPolicyID);
                    var hasCommand = GetCommandFlagFromClient(clientID);
                    // Removal decrements the counters using the old Offline status, so only the
                    // total drops. The status is then set before AddClientToCache, so the re-add
                    // counts the client as online, or counts it nowhere if the new status is
                    // Disable.
                    RemoveClientFromCache(clientID);
                    client.x_Status = (byte)status;
                    AddClientToCache(client);
                    if (hasNewPolicy)
                        UndeployClientPolicyList.TryAdd(clientID, newPolicyID);
                    if (hasCommand)
                        SetCommandFlagToClient(clientID);
                }
                else if (oldStatus != StatusEnum.Offline && status == StatusEnum.Offline)
                {
                    // Any status to Offline: the client is taken out of ClientList and every side
                    // structure, with counters decremented by its old status. Afterwards the id is
                    // no longer cached, so lookups such as GetClientStatus throw for it until it
                    // is added again.
                    RemoveClientFromCache(clientID);
                }

                // Any other transition, such as Online to Scanning, only changes the status byte
                // here and adjusts no counter.
                client.x_Status = (byte)status;
            }
        }

        /// <summary>
        /// Set client version
        /// </summary>
        /// <param name="clientID"></param>
        public void SetClientVersion(Guid clientID, string clientVersion)
        {
            if (!ClientList.ContainsKey(clientID))
            {
                throw new Exception(string.Format(GlobalStrings.ClientNotExist_Message, clientID.ToString()));
            }

            // For client enter MBAE 1.5 phase, we have to set Client version and MBAM version.
            ClientList[clientID].ClientVersion = clientVersion;
            // Both fields get the same value, so GetClientVersion returns it whichever field it
            // reads.
            ClientList[clientID].MbamVersion = clientVersion;
        }

        /// <summary>
        /// Set client version
        /// </summary>
        /// <param name="clientID"></param>
        public void SetMBAEVersion(Guid clientID, string mbaeVersion)
        {
            if (!ClientList.ContainsKey(clientID))
            {
                throw new Exception(string.Format(GlobalStrings.ClientNotExist_Message, clientID.ToString()));
            }

            ClientList[clientID].MbaeVersion = mbaeVersion;
        }

        /// <summary>
        /// Set client version
        /// </summary>
        /// <param name="clientID"></param>
        public void SetMBRWVersion(Guid clientID, string mbrwVersion)
        {
            if (!ClientList.ContainsKey(clientID))
            {
                throw new Exception(string.Format(GlobalStrings.ClientNotExist_Message, clientID.ToString()));
            }

            ClientList[clientID].MbrwVersion = mbrwVersion;
        }

        /// <summary>
        /// Set client database version
        /// </summary>
        /// <param name="clientID"></param>
        public void SetClientDatabaseVersion(Guid clientID, string dbVersion)
        {
            if (!ClientList.ContainsKey(clientID))
            {
                throw new Exception(string.Format(GlobalStrings.ClientNotExist_Message, clientID.ToString()));
            }
            ClientList[clientID].DatabaseVersion = dbVersion;
        }

        /// <summary>
        /// Add client to cache
        /// </summary>
        /// <param name="client"></param>
        public void AddClientToCache(ClientInfo client)
        {
            // Add new client to ClientList, GroupID wouldn't be null
            Logger.Instance.Debug(string.Format("About to add client {0} to the cache", client.HostName));
            // An id already in the cache is only logged and left untouched. The check runs before
            // the lock is taken.
            if (!ClientList.ContainsKey(client.x_ID))
            {
                lock (syncRoot)
                {
                    // Computed before the client is added, so the online count used for the
                    // heartbeat tier does not yet include this client.
                    var clientInterval = GetClientInterval(client);

                    Logger.Instance.Debug("Try add to client list");
                    ClientList.TryAdd(client.x_ID, client);
                    Logger.Instance.Debug(string.Format("Assign interval of {0}", clientInterval));
                    CommunicationInterval.TryAdd(client.x_ID, clientInterval);
                    // A new client starts with no pending command.
                    HasCommandList.TryAdd(client.x_ID, false);

                    // Add client last access
                    Logger.Instance.Debug("Give last access time of now");
                    var newClient = new ClientLastSeen()
                                        {
                                            ClientID = client.x_ID,
                                            LastSeen = DateTime.Now,
                                            NextExpectedCheckIn = DateTime.Now.AddMinutes(clientInterval)
                                        };
                    // Every add writes a new last-seen row and caches the record the facade
                    // returns.
                    ClientLastAccessList.Add(Facade.AddClientLastSeen(newClient));

                    // Add client to group
                    var groupID = client.GroupID ?? LinqQueries.UngroupedClients;

                    // delete disable
                    if (client.x_Status != (byte)StatusEnum.Disable)
                    {
                        // The same counting rule as the constructor: Disable counted nowhere,
                        // Offline only in the total, any other status in both.
                        Logger.Instance.Debug("Add to total client");
                        TotalClientList.AddOrUpdate(groupID, 1, (key, oldValue) => oldValue + 1);
                        if (client.x_Status != (byte)StatusEnum.Offline)
                        {
                            OnlineClientList.AddOrUpdate(groupID, 1, (key, oldValue) => oldValue + 1);
                        }
                    }
                }
            }
            else
            {
                Logger.Instance.Debug(string.Format("{0} already exists in the Client cache", client.HostName));
            }
        }

        /// <summary>
        /// Remove from last seen
        /// </summary>
        /// <param name="clientId"></param>
        private void RemoveFromLastSeen(Guid clientId)
        {
            // C# lock is reentrant for the same thread, so callers that already hold syncRoot,
            // such as RemoveClientFromCache, can call this.
            lock (syncRoot)
            {
                Logger.Instance.Debug(string.Format("About to remove {0} from the last seen cache", clientId.ToString()));
                var lastSeen = ClientLastAccessList.Where(w => w.ClientID == clientId).FirstOrDefault();
                if (null != lastSeen)
                {
                    Logger.Instance.Debug(string.Format("Removing {0} from last seen cache", lastSeen.ClientID));
                    ClientLastAccessList.Remove(lastSeen);
                    Logger.Instance.Debug(string.Format("Removing {0} from last seen database", lastSeen.ClientID));
                    // The database row is deleted only when a cached record was found.
                    Facade.DeleteClientLastSeen(lastSeen.ClientID);
                }
            }
        }

        /// <summary>
        /// Remove client from cache
        /// </summary>
        /// <param name="clientID"></param>
        public void RemoveClientFromCache(Guid clientID)
        {
            // Removes the client from every structure, including its pending new policy, which is
            // not kept anywhere else.
            lock (syncRoot)
            {
                ClientInfo temClient;
                ClientList.TryRemove(clientID, out temClient);
                Guid temGuid;
                UndeployClientPolicyList.TryRemove(clientID, out temGuid);
                bool tmpBool;
                double tmpdouble;
                CommunicationInterval.TryRemove(clientID, out tmpdouble);
                Logger.Instance.Debug(string.Format("Removing {0} from the cache", clientID));
                try
                {
                    // A failure to remove the last-seen record is logged, and the command flag and
                    // counters are still updated below.
                    RemoveFromLastSeen(clientID);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(string.Format("Unable to remove {0} from last seen {1}", clientID, ex));
                }
                
                HasCommandList.TryRemove(clientID, out tmpBool);

                // Remove client in group
                if (temClient != null)
                {
                    var groupID = temClient.GroupID ?? LinqQueries.UngroupedClients;
                    // A counter is decremented only when its key exists and is above zero, so it
                    // never goes negative. The online decrement sits inside the total branch, so
                    // it is skipped whenever the total condition fails.
                    if (temClient.x_Status != (byte)StatusEnum.Disable && TotalClientList.ContainsKey(groupID) && TotalClientList[groupID] > 0)
                    {
                        TotalClientList[groupID]--;

                        if (temClient.x_Status != (byte)StatusEnum.Offline && OnlineClientList.ContainsKey(groupID) && OnlineClientList[groupID] > 0)
                        {
                            OnlineClientList[groupID]--;
                        }
                    }
                }            
            }
        }

        /// <summary>
        /// Update client in cache
        /// </summary>
        /// <param name="client"></param>
        public void UpdateClientInCache(ClientInfo client)
        {
            // Replaces the cached record with the given one and moves the group counters by
            // comparing the old and new status and group. It does nothing when the id is not
            // cached.
            lock (syncRoot)
            {
                ClientInfo oldValue;
                if (ClientList.TryGetValue(client.x_ID, out oldValue))
                {
                    ClientList[client.x_ID] = client;

                    // Update group count
                    var oldStatus = (StatusEnum)oldValue.x_Status;
                    var newStatus = (StatusEnum)client.x_Status;
                    // Both the old and new GroupID must be non-null here; .Value on a null
                    // nullable throws InvalidOperationException.
                    var oldGroupID = oldValue.GroupID.Value;
                    var newGroupID = client.GroupID.Value;

                    // Same group: counters change only when a status crosses Disable or Offline.
                    // For example, Offline to Online adds 1 to online, and Online to Disable
                    // subtracts 1 from the total, leaving the online count as it was.
                    if (newGroupID == oldGroupID)
                    {
                        if (oldStatus == StatusEnum.Disable && newStatus != StatusEnum.Disable)
                        {
                            TotalClientList.AddOrUpdate(newGroupID, 1, (key, oldValue1) => oldValue1 + 1);
                        }
                        else if (oldStatus != StatusEnum.Disable && newStatus == StatusEnum.Disable && TotalClientList.ContainsKey(oldGroupID) && TotalClientList[oldGroupID] > 0)
                        {
                            TotalClientList[oldGroupID]--;
                        }
                        if (oldStatus == StatusEnum.Offline && newStatus != StatusEnum.Offline)
                        {
                            OnlineClientList.AddOrUpdate(newGroupID, 1, (key, oldValue1) => oldValue1 + 1);
                        }
                        else if (oldStatus != StatusEnum.Offline && newStatus == StatusEnum.Offline && OnlineClientList.ContainsKey(oldGroupID) && OnlineClientList[oldGroupID] > 0)
                        {
                            OnlineClientList[oldGroupID]--;
                        }
                    }
                    else
                    {
                        // Group changed: the client leaves the old group's counters according to
                        // its old status and joins the new group's according to its new status.
                        // For example, Online in group A changed to Offline in group B gives A
                        // total -1, A online -1 and B total +1.
                        if (oldStatus != StatusEnum.Disable && TotalClientList.ContainsKey(oldGroupID) && TotalClientList[oldGroupID] > 0)
                        {
                            TotalClientList[oldGroupID]--;
                        }
                        if (newStatus != StatusEnum.Disable )
                        {
                            TotalClientList.AddOrUpdate(newGroupID, 1, (key, oldValue1) => oldValue1 + 1);
                        }
                        if (oldStatus != StatusEnum.Offline && OnlineClientList.ContainsKey(oldGroupID) && OnlineClientList[oldGroupID] > 0)
                        {
                            OnlineClientList[oldGroupID]--;
                        }
                        if (newStatus != StatusEnum.Offline)
                        {
                            OnlineClientList.AddOrUpdate(newGroupID, 1, (key, oldValue1) => oldValue1 + 1);
                        }
                    }

                    // Update client last access
                    Logger.Instance.Debug(string.Format("Updating last seen for {0}", client.HostName));
                    // The last-seen time and interval are refreshed only when a last-seen record
                    // exists; otherwise only the counters and the record itself change.
                    var clientLastSeen = ClientLastAccessList.Where(w => w.ClientID == client.x_ID).FirstOrDefault();
                    if (null != clientLastSeen)
                    {
                        var clientInterval = GetClientInterval(client);
                        clientLastSeen.LastSeen = DateTime.Now;
                        clientLastSeen.NextExpectedCheckIn = DateTime.Now.AddMinutes(clientInterval);
                        // Stored alongside the new expected check-in, so both reflect the updated
                        // policy.
                        CommunicationInterval.AddOrUpdate(client.x_ID, clientInterval, (key, oldvalue) => clientInterval);

                        Facade.UpdateClientLastSeen(clientLastSeen);
                    }
                }
            }
        }

        /// <summary>
        /// Marks as offline the clients whose expected check-in has passed, at most 5000 per call.
        /// </summary>
        public void JudgeClientStatus()
        {
            // judege dead of client
            ClientLastSeen[] clientOnlines;
            lock (syncRoot)
            {
                // Snapshot taken under the lock: last-seen records joined to cached clients,
                // keeping those neither Disable nor Offline whose NextExpectedCheckIn is earlier
                // than now. Comparing with a null nullable DateTime yields false, so records
                // without an expected check-in are never selected.
                clientOnlines = ClientLastAccessList.Join(ClientList,
                    last => last.ClientID, 
                    clients => clients.Value.x_ID,
                    (last, clients) => new { last = last, clients = clients})
                    .Where(a => (a.clients.Value.x_Status != (byte)StatusEnum.Disable) && (a.clients.Value.x_Status != (byte)StatusEnum.Offline) &&
                        (DateTime.Now > a.last.NextExpectedCheckIn )).Select(a => a.last).ToArray();
            }

            var targetRange = clientOnlines.Count();
            Logger.Instance.Debug(string.Format("I have {0} clients that have timed out, removing from cache", targetRange));
            // Caps the batch at 5000. The rest stay overdue and are picked up on later calls.
            if (targetRange > 5000)
                targetRange = 5000;

            for (int i = 0; i < targetRange; i++)
            {
                var thisId = clientOnlines[i].ClientID;
                ClientInfo thisClient = null;
                // The client may have been removed after the snapshot. Then only a warning is
                // logged, the database update below still runs, and ClientList[thisId] throws into
                // the catch.
                if (ClientList.Any(w => w.Key == thisId))
                {
                    thisClient = ClientList.Where(w => w.Key == thisId).FirstOrDefault().Value;
                    // Some client is not registered, and we don't need to care it, hit 'Reset Last Seen' 
                    if(thisClient.x_Status == (byte) StatusEnum.Disable)
                    {
                        Logger.Instance.Debug(string.Format("{0} is not registered and will be skipped from offlining", thisClient.HostName));
                        continue;
                    }
                    Logger.Instance.Debug(string.Format("{0} has timed out and will be removed from the cache", thisClient.HostName));
                }
                else
                {
                    Logger.Instance.Warn(string.Format("Unable to locate {0} in the client cache, it may have already", thisId)
                        + "been removed");
                }

                try
                {
                    // The database is updated first, then the cached status and the online
                    // counter. The total is left alone because offline clients still count in it,
                    // and the client stays in ClientList.
                    Facade.UpdateClientStatus(thisId, StatusEnum.Offline);
                    ClientList[thisId].x_Status = (byte)StatusEnum.Offline;
                    var thisGroupID = ClientList[thisId].GroupID ?? LinqQueries.UngroupedClients;
                    lock (syncRoot)
                    {
                        if (OnlineClientList.ContainsKey(thisGroupID) && OnlineClientList[thisGroupID] > 0)
                        {
                            OnlineClientList[thisGroupID]--;
                        }
                    }

                    Logger.Instance.Debug(string.Format("{0} is now set to offline in the database", thisClient.HostName ?? thisId.ToString()));
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(string.Format("Unable to update client {0} in database {1}", thisId, ex));
                }

                if(thisClient != null)
                {
                    try
                    {
                        // Deleting the last-seen record keeps this client out of later sweeps; its
                        // next check-in through GetClientStatus creates a new record.
                        RemoveFromLastSeen(thisId);
                        Logger.Instance.Debug(string.Format("Removing {0} from the cache", thisClient));
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(string.Format("Unable to remove {0} from the cache {1}", thisId, ex));
                    }
                }
            }
        }

        /// <summary>
        /// An alternative sweep that reads ClientList without the lock and treats a client as timed
        /// out when now is past last seen plus its interval, or past its expected check-in.
        /// Timed-out clients are removed from the cache entirely. It expects every online client to
        /// have both a last-seen record and an interval entry.
        /// </summary>
        public void OLD_JudgeClientStatus()
        {
            Logger.Instance.Debug("Entering JudgeClientStatus");

            var onlineClientList = ClientList.Where(client => (client.Value.x_Status != (byte)StatusEnum.Offline && client.Value.x_Status != (byte)StatusEnum.Disable))
                .Select(client => new { ClientID = client.Value.x_ID, HostName = client.Value.HostName })
                .ToList();

            Logger.Instance.Debug(string.Format("I have located {0} clients that are showing online", onlineClientList.Count));
            Logger.Instance.Debug(string.Format("The access list is showing {0}", ClientLastAccessList.Count));
            DateTime lastTime;
            bool offlineed;
            double communicationInterval;
            var timeNow = DateTime.Now;

            Logger.Instance.Debug("Check for client timeouts");
            // i holds the fixed client count and j is the index walking the snapshot list.
            for (int i = onlineClientList.Count, j = 0; j < i; j++)
            {
                var currentClient = onlineClientList[j];
                var lastSeen = ClientLastAccessList.Where(w => w.ClientID == currentClient.ClientID).FirstOrDefault();
                offlineed = false;
                communicationInterval = CommunicationInterval[currentClient.ClientID];

                Logger.Instance.Debug(string.Format("*** Iteration {0} of {1} - {2} has an interval of {3} ***", 
                    j, i, currentClient.HostName, communicationInterval));

                var lastSeenTime = lastSeen.LastSeen;

                lastTime = lastSeen.LastSeen;

                Logger.Instance.Debug(string.Format("Last access time: {0}", lastTime));
                Logger.Instance.Debug(string.Format("Auto timeout time: {0}", lastTime.AddMinutes(communicationInterval)));
                Logger.Instance.Debug(string.Format("I expect to see this end point at: {0}", lastSeen.NextExpectedCheckIn));

                // Use both LastSeenTime and policy interval to check
                if (timeNow > lastTime.AddMinutes(communicationInterval) || ( lastSeen.NextExpectedCheckIn.HasValue && timeNow > lastSeen.NextExpectedCheckIn.Value))
                {
                    // Logged once a client is judged timed out, before the flag is set.
                    Logger.Instance.Info(string.Format("Client [{0}] last access time: {1}, interval: {2}", currentClient.HostName, lastTime, communicationInterval));
                    offlineed = true;
                } else {
                    Logger.Instance.Info("Client has not met its check in time of " + string.Format("\"{0}\" and is not expected to have checked in at this time", lastSeen.NextExpectedCheckIn));
                }

                if (offlineed)
                {
                    Logger.Instance.Debug(string.Format("{0} has timed out, update database", currentClient.HostName));
                    // Unlike JudgeClientStatus, this removes the client and all its side entries
                    // instead of keeping it cached as Offline.
                    Facade.UpdateClientStatus(currentClient.ClientID, StatusEnum.Offline);
                    RemoveClientFromCache(currentClient.ClientID);
                }
                Logger.Instance.Debug(string.Format("*** Iteration {0} is complete ***", j));
            }
        }

        /// <summary>
        /// Get offline, online and scanning statistic data per group
        /// </summary>
        public void StatisticClientStatus(DateTime dt)
        {
            // Recomputes the per-group counters from ClientList, overwriting the incrementally
            // kept values, and stores one statistics sample per database group.
            int totalNumber;
            int onlineNumber;
            // The database group list drives both pruning and the per-group samples. Counts are
            // grouped by GroupID and matched to these ids through Guid.ToString.
            var groupIDList = Facade.GetClientGroupIDList();

            // need add offline client
            var offlinedClientStatistics = ClientList.Where(client => client.Value.x_Status == (byte)StatusEnum.Offline).
                                     GroupBy(client => client.Value.GroupID).
                                     Select(g => new SimpleStatisticInfo { Name = g.Key.ToString(), Number = g.Count() }).ToList();
            var onlinedClientStatistics = ClientList.Where(client => client.Value.x_Status == (byte)StatusEnum.Online).
                                     GroupBy(client => client.Value.GroupID).
                                     Select(g => new SimpleStatisticInfo { Name = g.Key.ToString(), Number = g.Count() }).ToList();
            var scanClientStatistics = ClientList.Where(client => client.Value.x_Status == (byte)StatusEnum.Scanning).
                                     GroupBy(client => client.Value.GroupID).
                                     Select(g => new SimpleStatisticInfo { Name = g.Key.ToString(), Number = g.Count() }).ToList();

            var clientStatusStatistics = new List<ClientStatusStatisticsInfo>();

            // Keys are copied into a list first, so entries can be removed while looping. Counters
            // for groups no longer in the database are dropped.
            var todeletes = new List<Guid>();
            todeletes.AddRange(TotalClientList.Keys);
            foreach(var key in todeletes)
            {
                if (!groupIDList.Contains(key))
                {
                    lock (syncRoot)
                    {
                        TotalClientList.TryRemove(key, out totalNumber);
                        OnlineClientList.TryRemove(key, out onlineNumber);
                    }
                }
            }

            foreach (var groupID in groupIDList)
            {
                // online and total count
                var online = onlinedClientStatistics.Find(inf => inf.Name == groupID.ToString());
                var off = offlinedClientStatistics.Find(inf => inf.Name == groupID.ToString());
                var scan = scanClientStatistics.Find(inf => inf.Name == groupID.ToString());
                var scanNumber = scan == null ? 0 : scan.Number;
                var offlineNumber = off == null ? 0 : off.Number;
                // Scanning clients count as online, and the total is offline plus online, so
                // Disable and any other status count nowhere. For example, 3 Online, 1 Scanning
                // and 2 Offline give online 4 and total 6.
                onlineNumber = (online == null ? 0 : online.Number) + scanNumber;
                totalNumber = offlineNumber + onlineNumber;
                
                lock (syncRoot)
                {
                    // add or update
                    TotalClientList.AddOrUpdate(groupID, totalNumber, (key, oldValue) => totalNumber);
                    OnlineClientList.AddOrUpdate(groupID, onlineNumber, (key, oldValue) => onlineNumber);
                }

                // Add it to database
                clientStatusStatistics.Add(new ClientStatusStatisticsInfo
                {
                    SampleTime = dt,
                    OfflineClientNumber = offlineNumber,
                    OnlineClientNumber = onlineNumber,
                    ScanningClientNumber = scanNumber,
                    GroupID = groupID
                });
            }

            // One row per database group, each stamped with the same sample time dt.
            Facade.AddClientStatusStatistics(clientStatusStatistics, dt);
        }

        /// <summary>
        /// Get client count
        /// </summary>
        public int ClientCount
        {
            // Counts every cached client, whatever its status.
            get { return ClientList.Count; }
        }

        /// <summary>
        /// Get MBAM client count
        /// </summary>
        /// <param name="grouplist"></param>
        /// <returns></returns>
        public int GetMBAMClientCountByGroup(List<Guid> groupList)
        {
            // Counts clients in the listed groups that have either version string set. Every
            // matching client must have a non-null GroupID, since .Value is read.
            return ClientList.Where(client => (!string.IsNullOrEmpty(client.Value.ClientVersion) || !string.IsNullOrEmpty(client.Value.MbamVersion)) && groupList.Contains(client.Value.GroupID.Value)).Count();
        }

        /// <summary>
        /// Get MBAE client count
        /// </summary>
        /// <param name="grouplist"></param>
        /// <returns></returns>
        public int GetMBAEClientCountByGroup(List<Guid> groupList)
        {
            return ClientList.Where(client => !string.IsNullOrEmpty(client.Value.MbaeVersion) && groupList.Contains(client.Value.GroupID.Value)).Count();
        }

        /// <summary>
        /// Get online client count
        /// </summary>
        /// <param name="grouplist"></param>
        /// <returns></returns>
        public int GetOnlineClientCountByGroup(List<Guid> groupList)
        {
            // Sums the maintained online counters for the listed groups instead of scanning
            // clients, so Scanning clients are included here.
            return OnlineClientList.Where(statistic => groupList.Contains(statistic.Key)).Select(inf => inf.Value).Sum();
        }

        /// <summary>
        /// Get all online client count
        /// </summary>
        /// <returns></returns>
        public int GetAllOnlineClientCount()
        {
            // Sums the online counters over all groups.
            return OnlineClientList.Select(statistic => statistic).Select(inf => inf.Value).Sum();
        }

        /// <summary>
        /// Get total client count
        /// </summary>
        /// <param name="grouplist"></param>
        /// <returns></returns>
        public int GetTotalClientCountByGroup(List<Guid> groupList)
        {
            // Sums the total counters for the listed groups, which include offline clients but not
            // disabled ones.
            return TotalClientList.Where(statistic => groupList.Contains(statistic.Key)).Select(inf => inf.Value).Sum();
        }

        /// <summary>
        /// Get client total counts that have been assigned new policies
        /// </summary>
        /// <returns></returns>
        public int GetUnDeployClientCount(Guid parentID, bool isContainsChilds)
        {
            // Counts clients in the group, and optionally its child groups, that have a pending
            // new policy, plus non-disabled clients there that have no policy at all. Pending
            // entries for clients no longer cached are pruned along the way.
            var recordCount = 0;
            var groupIDList = Facade.GetChildGroupByGroupID(parentID, isContainsChilds);
            
            // The lock has no braces, so it covers just the for statement below. It serializes
            // with RemoveUndeployClientPolicy, which locks the same dictionary object.
            lock(UndeployClientPolicyList)
                for (int i = UndeployClientPolicyList.Count - 1; i >= 0; i--)
            {
                var temClientID = UndeployClientPolicyList.ElementAt(i).Key;
                ClientInfo temClientInfo;
                ClientList.TryGetValue(temClientID,out temClientInfo);
                if (temClientInfo == null)
                {
                    // A pending entry whose client has left ClientList is removed instead of
                    // counted.
                    UndeployClientPolicyList.TryRemove(temClientID, out temClientID);
                }
                else if (groupIDList.Contains(temClientInfo.GroupID.Value))
                {
                    recordCount++;
                }
            }

            byte excludeStatus = (byte)StatusEnum.Disable;
            var noPolicyCount = ClientList.Where(client => { 
                if(client.Value.x_Status != excludeStatus)
                {
                    // Equivalent to: the client has no policy id and its group is in the list.
                    return !(client.Value.x_PolicyID != null || !groupIDList.Contains(client.Value.GroupID.Value)); 
                }
                return false;                    
            })
            .Select(client => client.Key).Count();

            // For example, 2 pending entries in the groups plus 3 policy-less clients there gives
            // 5.
            return recordCount + noPolicyCount;
        }

        /// <summary>
        /// Get client new policy
        /// </summary>
        /// <param name="clientID"></param>
        /// <returns></returns>
        public Guid? GetClientNewPolicyID(Guid clientID)
        {
            // Null means no pending policy for this id, including ids that are not cached at all.
            return UndeployClientPolicyList.ContainsKey(clientID) ? UndeployClientPolicyList[clientID] : (Guid?)null;
        }

        /// <summary>
        /// Set client policy id and new policy id
        /// </summary>
        /// <param name="clientID"></param>
        public void SetClientPolicyID(Guid clientID, PolicyInfo policyInfo)
        {
            if (!ClientList.ContainsKey(clientID))
            {
                throw new Exception(string.Format(GlobalStrings.ClientNotExist_Message, clientID.ToString()));
            }
            // The client takes on the policy's id, name and version, its pending entry is cleared,
            // and its interval is recomputed for the new policy.
            ClientList[clientID].x_PolicyID = policyInfo.PolicyContent.x_ID;
            ClientList[clientID].x_PolicyName = policyInfo.PolicyContent.Name;
            ClientList[clientID].x_PolicyVersion = policyInfo.PolicyContent.x_Version;
            Guid temGuid;
            UndeployClientPolicyList.TryRemove(clientID, out temGuid);

            // Reset client interval
            SetClientCommInterval(clientID);
        }

        public void RemoveUndeployClientPolicy(Guid policyID)
        {
            lock (UndeployClientPolicyList)
            {
                // Walks backwards by index, removing each pending entry that points at the given
                // policy.
                for (int i = UndeployClientPolicyList.Count - 1; i >= 0; i--)
                {
                    var tempKvp = UndeployClientPolicyList.ElementAt(i);
                    if (tempKvp.Value == policyID)
                    {
                        Guid temGuid;
                        UndeployClientPolicyList.TryRemove(tempKvp.Key, out temGuid);
                    }
                }
            }
            
        }

        public void SetClientCommInterval(Guid clientID)
        {
            // Throws KeyNotFoundException when the id is not in ClientList; otherwise the indexer
            // adds or replaces the interval.
            CommunicationInterval[clientID] = GetClientInterval(ClientList[clientID]);
        }

        /// <summary>
        /// When new policy is created, set all controversial client's new client policy to this policy id
        /// </summary>
        /// <param name="clientIDs"></param>
        public void ResetClientPolicyID(IList<Guid> clientIDs, Guid policyID, int policyVersion, bool isOverWrite)
        {
            // Filters the caller's list in place down to the clients that should receive the
            // policy, writes those to the database, and then records them as pending. A null or
            // empty list returns at once.
            if (clientIDs == null)
            {
                return;
            }
            var count = clientIDs.Count;

            if (count <= 0)
            {
                return;
            }

            // Remove client that doesn't match client New Policy rule
            for (int i = count - 1; i >= 0; i--)
            {
                var thisClientID = clientIDs[i];
                // Iterating backwards lets RemoveAt drop a rejected id without shifting the
                // entries still to be checked.
                if (!DeployPolicyToClient(thisClientID, policyID, policyVersion, isOverWrite))
                {
                    clientIDs.RemoveAt(i);
                }
            }

            count = clientIDs.Count;
            if (count <= 0)
            {
                return;
            }
            // Client ID to DataBase
            new BusinessFacade("System").UpdateClientNewPolicy(isOverWrite, clientIDs, policyID);
            // Reached only after the database update, so the cache is changed only when that call
            // returns normally.
            for (int i = 0; i < count; i++)
            {
                // Overwrites any older pending policy for the client.
                UndeployClientPolicyList.AddOrUpdate(clientIDs[i], policyID, (key, oldValue) => policyID);
            }
        }

        /// <summary>
        /// Get client by ID from local client
        /// </summary>
        /// <param name="clientID"></param>
        /// <returns></returns>
        public ClientInfo GetClientByID(Guid clientID)
        {
            if (!ClientList.ContainsKey(clientID))
            {
                throw new Exception(string.Format(GlobalStrings.ClientNotExist_Message, clientID.ToString()));
            }            
            // Returns the cached object itself, so changes the caller makes to it change the
            // cache.
            return ClientList[clientID];            
        }

        /// <summary>
        /// Get Client by Id from local client
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="clientInfo"></param>
        /// <returns></returns>
        public bool GetClientByID(Guid clientID, out ClientInfo clientInfo)
        {
            bool exist = ClientList.ContainsKey(clientID);
            // Does not throw; an unknown id yields false and a null client.
            clientInfo = exist ? ClientList[clientID] : null;
            return exist;
        }

        /// <summary>
        /// Get all clients from local client list
        /// </summary>
        /// <returns></returns>
        public List<ClientInfo> GetAllClient()
        {
            // A new list holding the cached client objects themselves.
            return ClientList.Values.ToList();
        }

        /// <summary>
        /// Get client counts that have special policy
        /// </summary>
        /// <returns></returns>
        public int GetClientCountByPolicyID(Guid policyID)
        {
            // Comparing a nullable id with a Guid is false when the id is null, so clients without
            // a policy never match.
            return ClientList.Where(client => client.Value.x_PolicyID == policyID).Select(client => client.Key).Count();
        }

        /// <summary>
        /// Get client counts that have been assigned new policies
        /// </summary>
        /// <returns></returns>
        public int GetUnDeployClientCountByPolicyID(Guid policyID)
        {
            return UndeployClientPolicyList.Where(client => client.Value == policyID).Select(client => client.Key).Count();
        }

        /// <summary>
        /// 是否把老板本的策略覆盖成一个新的策略 ,传过来的policy id & versionID 
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="policyID"></param>
        public bool DeployPolicyToClient(Guid clientID, Guid policyID, int policyVersion, bool isOverWrite)
        {
            // Decides whether the policy should be deployed. An unknown client gets false. A
            // client whose pending policy is already this one gets false, and one with a different
            // pending policy gets isOverWrite. With nothing pending, it gets false only if it
            // already runs this exact policy id and version, and true otherwise. For example, the
            // same id at version 2 against policyVersion 3 gives true.
            bool isDeploy = false;
            if (!ClientList.ContainsKey(clientID))
            {
                return isDeploy;
            }

            if (UndeployClientPolicyList.ContainsKey(clientID))
            {
                // if has new policy, and new policy is the same policy, we needn't overwrite it.
                if (UndeployClientPolicyList[clientID] == policyID)
                {
                    return isDeploy;
                }
                if (isOverWrite)
                {
                    isDeploy = true;
                }
            }
            else
            {
                // Short-circuit means x_PolicyVersion.Value is read only when the ids match, and
                // it throws if that version is null.
                if (ClientList[clientID].x_PolicyID == policyID && ClientList[clientID].x_PolicyVersion.Value == policyVersion)
                {
                    return isDeploy;
                }
                isDeploy = true;
            }

            return isDeploy;
        }

        /// <summary>
        /// When client move to new group, we should reset client list and statistic list
        /// </summary>
        /// <param name="client"></param>
        public void MoveClientToGroup(ClientInfo client, Guid newGroupID)
        {
            ClientInfo temClient;
            if (ClientList.TryGetValue(client.x_ID, out temClient ))
            {
                // Status and old group come from the cached record, not the argument, whose only
                // use is its id; the cached GroupID must be non-null.
                var oldGroupID = temClient.GroupID.Value;
                var tmpStatus = (StatusEnum)temClient.x_Status;
                lock (syncRoot)
                {
                    if (tmpStatus != StatusEnum.Disable)
                    {
                        // The old group is decremented only when its counters exist and are
                        // positive, and the online decrement is nested inside the total check.
                        if (TotalClientList.ContainsKey(oldGroupID) && TotalClientList[oldGroupID] > 0)
                        {
                            TotalClientList[oldGroupID]--;
                            if (tmpStatus != StatusEnum.Offline)
                            {
                                if (OnlineClientList.ContainsKey(oldGroupID) && OnlineClientList[oldGroupID] > 0)
                                {
                                    OnlineClientList[oldGroupID]--;
                                }
                            }
                        }                        
                    }

                    if (tmpStatus != StatusEnum.Disable)
                    {
                        // The new group is counted by the same rule: Disable nowhere, Offline only
                        // in the total.
                        TotalClientList.AddOrUpdate(newGroupID, 1, (key, oldValue) => oldValue + 1);
                        if (tmpStatus != StatusEnum.Offline)
                            OnlineClientList.AddOrUpdate(newGroupID, 1, (key, oldValue) => oldValue + 1);
                    }
                    // The group is changed last, on the cached object, after the counters have
                    // been moved.
                    GetClientByID(client.x_ID).GroupID = newGroupID;
                }
            }
        }

        /// <summary>
        /// When client move to new group, we should reset client list and statistic list
        /// </summary>
        /// <param name="clientList"></param>
        public void MoveClientsToGroup(List<ClientInfo> clientList, Guid newGroupID)
        {
            foreach (var client in clientList)
            {
                // Each client is moved on its own; ids not in the cache are skipped by
                // MoveClientToGroup.
                MoveClientToGroup(client, newGroupID);
            }
        }

        /// <summary>
        /// Get client list by policy
        /// </summary>
        /// <param name="policyID"></param>
        /// <returns></returns>
        public List<ClientInfo> GetClientByPolicy(Guid policyID)
        {
            return ClientList.Where(client => client.Value.x_PolicyID == policyID)
                             .Select(client => client.Value)
                             .ToList();
        }

        /// <summary>
        /// Whether a client is in local client list
        /// </summary>
        /// <param name="clientID"></param>
        /// <returns></returns>
        public bool ClientExists(Guid clientID)
        {
            return ClientList.ContainsKey(clientID);
        }

        public void SetCommandFlagToClient(Guid clientID)
        {
            // Compare-and-swap from false to true: it does nothing for ids missing from
            // HasCommandList or already flagged.
            HasCommandList.TryUpdate(clientID, true, false);
        }

        public void UnsetCommandFlagToClient(Guid clientID)
        {
            // Clears the flag only if it is currently true; missing ids are ignored.
            HasCommandList.TryUpdate(clientID, false, true);
        }

        public bool GetCommandFlagFromClient(Guid clientID)
        {
            var hasCommand = false;
            // An unknown id leaves the out value false, so it reports no command.
            HasCommandList.TryGetValue(clientID, out hasCommand);
            return hasCommand;
        }
    }
}
