/*
 * Answers the client and log queries behind the server's lists and counters; each public method
 * opens its own data context and disposes it before returning. Filters are built on IQueryable so
 * most criteria run in the database, while the subnet test, sorting by a named column and paging
 * run in memory after the rows are loaded. FilterClients feeds both the client list and the status
 * counts. SecurityLogsOfGroup narrows by group and client before FilterSecurityLogs applies time
 * and product, and it feeds both the security log page and its count, so a list and its count use
 * the same criteria.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using SC.Common;
using SC.Server.Model;

namespace SC.Server.DataAccess
{
    public static partial class AdvancedQueries
    {
        #region helpers

        /// <summary>Sorts by the property named sortBy (case-insensitive), or by defaultColumn when it names none.</summary>
        internal static IEnumerable<T> Sort<T>(IEnumerable<T> rows, string sortBy, bool descend, string defaultColumn)
        {
            // IgnoreCase lets a caller's column name such as hostname match HostName; a null or
            // unknown sortBy falls back to defaultColumn.
            BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            PropertyInfo property = (sortBy == null ? null : typeof(T).GetProperty(sortBy, flags)) ?? typeof(T).GetProperty(defaultColumn, flags);
            // Comparer<object>.Default compares the boxed values through their IComparable, with
            // nulls sorting first.
            return descend ? rows.OrderByDescending(r => property.GetValue(r), Comparer<object>.Default) : rows.OrderBy(r => property.GetValue(r), Comparer<object>.Default);
        }

        /// <summary>Page number (from 1) of pageRows rows; all rows when pageRows is not positive.</summary>
        internal static List<T> Page<T>(IEnumerable<T> rows, int indexPage, int pageRows)
        {
            // An indexPage below 1 counts as page 1; page 3 of 20 rows skips 40 and takes 20.
            return pageRows > 0 ? rows.Skip((Math.Max(indexPage, 1) - 1) * pageRows).Take(pageRows).ToList() : rows.ToList();
        }

        private static bool InSubnet(string ip, IPAndSubnetMask subnet)
        {
            IPAddress address;
            // Only four-byte IPv4 addresses can match; a null, unparsable or IPv6 address falls
            // outside every subnet.
            if (ip == null || !IPAddress.TryParse(ip.Trim(), out address) || address.GetAddressBytes().Length != 4)
            {
                return false;
            }
            uint mask = Utility.ToNumber(subnet.SubnetMask);
            // Both addresses are masked the same way and compared, so only the bits the mask keeps
            // decide the match.
            return (Utility.ToNumber(ip) & mask) == (Utility.ToNumber(subnet.IP) & mask);
        }

        /// <summary>The clients matching every non-empty field of the filter; a group other than "All Clients" includes its sub-groups when isAllGroups.</summary>
        private static List<ClientInfo> FilterClients(ScDataContext ctx, ClientSearchFilter filter, int criteriaCount, bool isAllGroups)
        {
            IQueryable<ClientInfo> clients = ctx.Set<ClientInfo>();
            // No criteria, or no filter, returns every client without looking at any field.
            if (criteriaCount == 0 || filter == null)
            {
                return clients.ToList();
            }
            // All Clients means no group filter; any other group replaces the base query with that
            // group's clients, including its sub-groups' clients when isAllGroups is set.
            if (filter.GroupID.HasValue && filter.GroupID.Value != LinqQueries.AllClients)
            {
                clients = LinqQueries.ClientsOfGroup(ctx, filter.GroupID.Value, isAllGroups);
            }
            if (!string.IsNullOrEmpty(filter.HostName))
            {
                // Text fields match as substrings through SQL LIKE, so a host name filter of web
                // matches web01 and myweb.
                clients = clients.Where(c => EF.Functions.Like(c.HostName, "%" + filter.HostName + "%"));
            }
            if (!string.IsNullOrEmpty(filter.Domain))
            {
                clients = clients.Where(c => EF.Functions.Like(c.Domain, "%" + filter.Domain + "%"));
            }
            if (!string.IsNullOrEmpty(filter.IP))
            {
                clients = clients.Where(c => EF.Functions.Like(c.IPAddress, "%" + filter.IP + "%"));
            }
            if (!string.IsNullOrEmpty(filter.MacAddress))
            {
                clients = clients.Where(c => EF.Functions.Like(c.MacAddress, "%" + filter.MacAddress + "%"));
            }
            if (!string.IsNullOrEmpty(filter.DatabaseVersion))
            {
                // The database version must match exactly, unlike the substring fields above.
                clients = clients.Where(c => c.DatabaseVersion == filter.DatabaseVersion);
            }
            if (filter.ID.HasValue)
            {
                clients = clients.Where(c => c.x_ID == filter.ID.Value);
            }
            if (filter.NoScanTime.HasValue)
            {
                // NoScanTime counts days: 7 keeps clients never scanned or last scanned more than
                // seven days before now.
                DateTime since = DateTime.Now.AddDays(-filter.NoScanTime.Value);
                clients = clients.Where(c => c.x_LastScanTime == null || c.x_LastScanTime < since);
            }
            if (filter.PolicyID.HasValue)
            {
                clients = clients.Where(c => c.x_PolicyID == filter.PolicyID.Value);
            }
            if (filter.IsNewPolicy.HasValue)
            {
                // True keeps clients that have a new policy assigned, and false keeps those
                // without one.
                clients = clients.Where(c => (c.x_NewPolicyID != null) == filter.IsNewPolicy.Value);
            }
            if (filter.Status.HasValue)
            {
                clients = clients.Where(c => c.x_Status == filter.Status.Value);
            }
            // The query runs here; the subnet test calls InSubnet, which the database cannot run,
            // so it filters the loaded rows.
            List<ClientInfo> result = clients.ToList();
            return filter.IPAndSubnetMask == null ? result : result.Where(c => InSubnet(c.IPAddress, filter.IPAndSubnetMask)).ToList();
        }

        private static IQueryable<ClientSecurityLogInfo> FilterSecurityLogs(IQueryable<ClientSecurityLogInfo> logs, ClientSecurityLogSearchFilter filter, string licenseType)
        {
            if (filter.StartTime.HasValue)
            {
                logs = logs.Where(l => l.Time >= filter.StartTime.Value);
            }
            if (filter.EndTime.HasValue)
            {
                logs = logs.Where(l => l.Time <= filter.EndTime.Value);
            }
            if (!string.IsNullOrEmpty(licenseType))
            {
                // licenseType lists the licensed products (MBAM, MBAE, MBRW); a log without a source is an MBAM one.
                List<string> products = licenseType.ToUpperInvariant().Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // Entries are upper-cased and split on commas, semicolons, bars or spaces: "mbam,
                // mbae" gives MBAM and MBAE.
                bool mbam = products.Contains("MBAM");
                // Source is upper-cased before comparison, so stored values match whatever their
                // case.
                logs = logs.Where(l => products.Contains(l.Source.ToUpper()) || (mbam && (l.Source == null || l.Source == "")));
            }
            return logs;
        }

        private static IQueryable<ClientSecurityLogInfo> SecurityLogsOfGroup(ScDataContext ctx, ClientSecurityLogSearchFilter filter, string licenseType, bool isAllGroups)
        {
            IQueryable<ClientSecurityLogInfo> logs = ctx.Set<ClientSecurityLogInfo>();
            if (filter.GroupID.HasValue && filter.GroupID.Value != LinqQueries.AllClients)
            {
                // The group's client IDs are loaded first, and the log query then matches ClientID
                // against that list.
                List<Guid> clients = LinqQueries.ClientsOfGroup(ctx, filter.GroupID.Value, isAllGroups).Select(c => c.x_ID).ToList();
                logs = logs.Where(l => clients.Contains(l.ClientID));
            }
            if (filter.ClientID.HasValue)
            {
                // Narrows further to one client, within the group when both are given.
                logs = logs.Where(l => l.ClientID == filter.ClientID.Value);
            }
            return FilterSecurityLogs(logs, filter, licenseType);
        }

        #endregion

        public static void RemoveClient(Guid clientID)
        {
            using (ScDataContext ctx = DataAccessHelper.NewContext())
            {
                // Passes a one-item list to the deletion path that also serves several clients at
                // once.
                LinqQueries.DeleteClients(ctx, new List<Guid> { clientID });
            }
        }

        /// <summary>Sorted by sortBy (host name when null); the rows numbered indexPage to pageRows (from 1), all rows when pageRows is not positive.</summary>
        public static List<ClientInfo> GetClientListByCondition(ClientSearchFilter filter, int criteriaCount, string sortBy, bool descend, int indexPage, int pageRows, bool isAllGroups)
        {
            using (ScDataContext ctx = DataAccessHelper.NewContext())
            {
                // Sorting happens in memory, after FilterClients has loaded the matching rows.
                IEnumerable<ClientInfo> clients = Sort(FilterClients(ctx, filter, criteriaCount, isAllGroups), sortBy, descend, "HostName");
                int first = Math.Max(indexPage, 1);
                // Here indexPage and pageRows act as the first and last row numbers, not a page
                // and a size: 11 and 20 skip 10 rows and take 10, giving rows 11 to 20; a last row
                // below the first takes nothing.
                return pageRows > 0 ? clients.Skip(first - 1).Take(Math.Max(pageRows - first + 1, 0)).ToList() : clients.ToList();
            }
        }

        public static ClientStatusStatisticInfo GetClientCountByCondition(ClientSearchFilter filter, int criteriaCount, bool isAllGroups)
        {
            using (ScDataContext ctx = DataAccessHelper.NewContext())
            {
                List<ClientInfo> clients = FilterClients(ctx, filter, criteriaCount, isAllGroups);
                return new ClientStatusStatisticInfo
                {
                    OnlineClientCount = clients.Count(c => c.x_Status == (byte)StatusEnum.Online),
                    OfflineClientCount = clients.Count(c => c.x_Status == (byte)StatusEnum.Offline && !LinqQueries.IsUnregistered(c)),
                    ScanningClientCount = clients.Count(c => c.x_Status == (byte)StatusEnum.Scanning),
                    UnRegisteredClientCount = clients.Count(LinqQueries.IsUnregistered)
                };
            }
        }

        public static List<ClientSystemLogInfo> GetClientSystemLogListByCondition(ClientSystemLogSearchFilter filter, Guid clientID)
        {
            using (ScDataContext ctx = DataAccessHelper.NewContext())
            {
                IQueryable<ClientSystemLogInfo> logs = ctx.Set<ClientSystemLogInfo>().Where(l => l.ClientID == clientID);
                // A null filter leaves every log of the client, newest first.
                if (filter != null && filter.LogType.HasValue)
                {
                    logs = logs.Where(l => l.LogType == filter.LogType.Value);
                }
                if (filter != null && filter.StartTime.HasValue)
                {
                    logs = logs.Where(l => l.Time >= filter.StartTime.Value);
                }
                if (filter != null && filter.EndTime.HasValue)
                {
                    logs = logs.Where(l => l.Time <= filter.EndTime.Value);
                }
                return logs.OrderByDescending(l => l.Time).ToList();
            }
        }

        /// <summary>The security logs of filter.ClientID, newest first, of the products licenseType lists.</summary>
        public static List<ClientSecurityLogInfo> GetClientSecurityLogListByCondition(ClientSecurityLogSearchFilter filter, string licenseType)
        {
            using (ScDataContext ctx = DataAccessHelper.NewContext())
            {
                // Only the client's own logs are read; the group fields of the filter play no part
                // here, unlike in the paged list.
                return FilterSecurityLogs(ctx.Set<ClientSecurityLogInfo>().Where(l => l.ClientID == filter.ClientID), filter, licenseType)
                    .OrderByDescending(l => l.Time).ToList();
            }
        }

        public static List<ClientSecurityLogInfo> GetSecurityLogListByCondition(ClientSecurityLogSearchFilter filter, string sortBy, bool descend, int indexPage, int pageRows, string licenseType, bool isAllGroups)
        {
            using (ScDataContext ctx = DataAccessHelper.NewContext())
            {
                // A null sortBy sorts by Time and forces descending order, giving newest first;
                // every matching log is loaded before Sort and Page run.
                return Page(Sort(SecurityLogsOfGroup(ctx, filter, licenseType, isAllGroups).ToList(), sortBy, sortBy == null || descend, "Time"), indexPage, pageRows);
            }
        }

        public static int GetSecurityLogCountByCondition(ClientSecurityLogSearchFilter filter, string enableType, bool isAllGroups)
        {
            using (ScDataContext ctx = DataAccessHelper.NewContext())
            {
                // enableType serves as the product list, and Count runs in the database, so no
                // rows are loaded.
                return SecurityLogsOfGroup(ctx, filter, enableType, isAllGroups).Count();
            }
        }
    }
}
