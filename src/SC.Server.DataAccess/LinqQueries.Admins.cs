/*
 * Holds lookups for administrators and miscellaneous XML records as static delegates that take the
 * context to run against, so callers decide the context's lifetime. Results that need a model
 * object go through Materialize, which runs the filtered query in the database and then builds
 * each object in memory, because an arbitrary constructor or XElement.Parse cannot become SQL.
 * MiscContent reads the XML text of one MiscInfo row and deserializes it with ModelXml.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using SC.Server.Model;

namespace SC.Server.DataAccess
{
    public static partial class LinqQueries
    {
        /// <summary>Runs the query, then builds each result in memory.</summary>
        internal static IQueryable<T> Materialize<TSource, T>(IQueryable<TSource> query, Func<TSource, T> build)
        {
            // Operators before AsEnumerable run as SQL and build runs per row afterwards;
            // AsQueryable only wraps the in-memory sequence, so further operators on the result
            // run in memory. Nothing executes until the caller enumerates, and each enumeration
            // queries again.
            return query.AsEnumerable().Select(build).AsQueryable();
        }

        private static IQueryable<T> MiscContent<T>(ScDataContext ctx, Guid id) where T : class
        {
            // Null or empty Content is filtered in SQL so XElement.Parse never sees it; a missing
            // id yields an empty sequence, while malformed XML throws during enumeration.
            return Materialize(ctx.Set<MiscInfo>().Where(m => m.ID == id && m.Content != null && m.Content != ""),
                m => ModelXml.FromXElement<T>(XElement.Parse(m.Content)));
        }

        /// <summary>
        /// Returns 0 when no admin has this exact user name.
        /// </summary>
        public static readonly Func<ScDataContext, string, int> CompiledQuery_GetSameAdminNameCountAtInsert =
            (ctx, userName) => ctx.Set<AdminEntity>().Count(a => a.UserName == userName);

        /// <summary>
        /// Counts admins that match any of the three conditions, so one admin matching both the id
        /// and a name is counted once, not twice.
        /// </summary>
        public static readonly Func<ScDataContext, Guid, string, string, int> CompiledQuery_GetSameDomainAccountCountAtInsert =
            (ctx, id, userName, otherName) => ctx.Set<AdminEntity>().Count(a => a.ID == id || a.UserName == userName || a.UserName == otherName);

        public static readonly Func<ScDataContext, Guid, IQueryable<AdminEntity>> CompiledQuery_GetAdminEntityById =
            (ctx, id) => ctx.Set<AdminEntity>().Where(a => a.ID == id);

        /// <summary>
        /// The id filter stays in SQL and AdminInfo is built afterwards; an unknown id gives an
        /// empty sequence.
        /// </summary>
        public static readonly Func<ScDataContext, Guid, IQueryable<AdminInfo>> CompiledQuery_GetAdminInfoById =
            (ctx, id) => Materialize(ctx.Set<AdminEntity>().Where(a => a.ID == id), a => new AdminInfo(a));

        public static readonly Func<ScDataContext, string, IQueryable<AdminInfo>> CompiledQuery_GetAdminEntityByUserName =
            (ctx, userName) => Materialize(ctx.Set<AdminEntity>().Where(a => a.UserName == userName), a => new AdminInfo(a));

        /// <summary>
        /// ids.Contains becomes a membership test on the server; an empty array yields no admins.
        /// </summary>
        public static readonly Func<ScDataContext, Guid[], IQueryable<AdminInfo>> CompiledQuery_GetAdminInfoByGroupID =
            (ctx, ids) => Materialize(ctx.Set<AdminEntity>().Where(a => ids.Contains(a.ID)), a => new AdminInfo(a));

        /// <summary>
        /// Sorting by UserName happens in SQL, before the rows are turned into AdminInfo.
        /// </summary>
        public static readonly Func<ScDataContext, IQueryable<AdminInfo>> CompiledQuery_GetAllAdminEntitys =
            ctx => Materialize(ctx.Set<AdminEntity>().OrderBy(a => a.UserName), a => new AdminInfo(a));

        public static readonly Func<ScDataContext, Guid, IQueryable<MiscInfo>> CompiledQuery_GetMiscInfoById =
            (ctx, id) => ctx.Set<MiscInfo>().Where(m => m.ID == id);

        public static readonly Func<ScDataContext, Guid, IQueryable<SignatureConfigInfo>> CompiledQuery_GetSignatureConfigInfoById =
            (ctx, id) => MiscContent<SignatureConfigInfo>(ctx, id);

        public static readonly Func<ScDataContext, Guid, IQueryable<Notification>> CompiledQuery_GetNotificationInfo =
            (ctx, id) => MiscContent<Notification>(ctx, id);
    }
}
