/*
 * Admin-log queries. FilterAdminLogs builds the shared filter, GetAdminLogCountByCondition counts
 * the matches in the database, and GetAdminLogListByCondition loads the matches, sorts them and
 * cuts out one page. Each public call opens and disposes its own data context.
 */
using System.Collections.Generic;
using System.Linq;
using SC.Server.Model;

namespace SC.Server.DataAccess
{
    public static partial class AdvancedQueries
    {
        /// <summary>
        /// Each set field adds one Where clause, so conditions combine with AND. Null or empty
        /// fields, and a null filter, add none; both time bounds are inclusive.
        /// </summary>
        private static IQueryable<AdminLogInfo> FilterAdminLogs(ScDataContext ctx, AdminLogSearchFilter filter)
        {
            IQueryable<AdminLogInfo> logs = ctx.Set<AdminLogInfo>();
            if (filter == null)
            {
                return logs;
            }
            if (!string.IsNullOrEmpty(filter.AdminUser))
            {
                logs = logs.Where(l => l.AdminUser == filter.AdminUser);
            }
            if (!string.IsNullOrEmpty(filter.EventCategory))
            {
                logs = logs.Where(l => l.EventCategory == filter.EventCategory);
            }
            if (filter.StartTime.HasValue)
            {
                logs = logs.Where(l => l.Time >= filter.StartTime.Value);
            }
            if (filter.EndTime.HasValue)
            {
                logs = logs.Where(l => l.Time <= filter.EndTime.Value);
            }
            return logs;
        }

        /// <summary>Page indexPage (from 1) of pageRows rows, sorted by sortBy ("Column" or "Column DESC"), or newest first when sortBy is null.</summary>
        public static List<AdminLogInfo> GetAdminLogListByCondition(AdminLogSearchFilter filter, string sortBy, int indexPage, int pageRows)
        {
            using (ScDataContext ctx = DataAccessHelper.NewContext())
            {
                // ToList runs the query before the context is disposed; sorting and paging then
                // happen in memory over every matching row.
                List<AdminLogInfo> logs = FilterAdminLogs(ctx, filter).OrderByDescending(l => l.ID).ToList();
                if (sortBy == null)
                {
                    return Page(logs, indexPage, pageRows);
                }
                // Runs of spaces are ignored and any words after the second are unused. "Time
                // DESC" sorts Time descending, "AdminUser" sorts ascending, and an empty string
                // passes a null column.
                string[] order = sortBy.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                bool descend = order.Length > 1 && string.Equals(order[1], "DESC", System.StringComparison.OrdinalIgnoreCase);
                return Page(Sort(logs, order.Length > 0 ? order[0] : null, descend, "Time"), indexPage, pageRows);
            }
        }

        public static int GetAdminLogCountByCondition(AdminLogSearchFilter filter)
        {
            using (ScDataContext ctx = DataAccessHelper.NewContext())
            {
                return FilterAdminLogs(ctx, filter).Count();
            }
        }
    }
}
