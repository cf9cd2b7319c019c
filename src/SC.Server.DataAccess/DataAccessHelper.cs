/*
 * Gives the server one entry point to its SQLite database through EF Core. Nearly every public
 * method opens a fresh ScDataContext from the lazily read ConnectionString, runs a caller-supplied
 * query or action against it, and disposes the context before returning. Results are therefore
 * materialized first and come back detached. Writes go through Save, which runs the caller's
 * action and then a single SaveChanges on the same context. CreateDatabase builds the schema and
 * seeds it on first use, and the raw SQL helpers (ExecuteQuery, ExecuteNonQuery, TestConnection)
 * can target any connection string passed in.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using SC.Server.Model;

namespace SC.Server.DataAccess
{
    public static partial class DataAccessHelper
    {
        /// <summary>The schema version CreateDatabase writes into the database version row of TBL_Misc.</summary>
        public const string DatabaseVersion = "1.0";

        /// <summary>
        /// Backing field for ConnectionString; null means the configuration has not been read yet,
        /// or a caller has reset it.
        /// </summary>
        private static string connectionString;

        public static string ConnectionString
        {
            get
            {
                // Assigning null through the setter makes the next read go back to the
                // configuration file, so a test can point the helper at another database and later
                // restore the configured one.
                if (connectionString == null)
                {
                    // If the configuration has no entry with this name, the indexer returns null
                    // and this read throws NullReferenceException.
                    connectionString = ConfigurationManager.ConnectionStrings["ScConnectionString"].ConnectionString;
                }
                return connectionString;
            }
            set { connectionString = value; }
        }

        /// <summary>Raised on each object GetObject/GetFirstObject returns (the licensing rows check their hash here).</summary>
        static partial void OnObjectLoaded(object entity);

        /// <summary>
        /// Each call builds a new context, and callers own it and dispose it. No context or tracked
        /// entity is shared between calls.
        /// </summary>
        internal static ScDataContext NewContext()
        {
            return new ScDataContext(ConnectionString);
        }

        /// <summary>Creates the schema and the rows the code expects when the database has no tables yet.</summary>
        public static void CreateDatabase()
        {
            using (ScDataContext ctx = NewContext())
            {
                // EnsureCreated returns true only when it created the schema, so an existing
                // database is never seeded again and the seed rows are written exactly once.
                if (ctx.Database.EnsureCreated())
                {
                    Seed(ctx);
                }
            }
        }

        /// <summary>
        /// Every seed row is only staged on the context, and the single SaveChanges at the end
        /// writes them together in one transaction.
        /// </summary>
        private static void Seed(ScDataContext ctx)
        {
            ctx.Add(new ClientGroupInfo { ID = LinqQueries.AllClients, PID = Guid.Empty, GroupName = "All Clients", Order = 1 });
            // The PID links form the group tree: "All Clients" has Guid.Empty as parent and is the
            // root, and "Ungrouped Clients" hangs under it.
            ctx.Add(new ClientGroupInfo { ID = LinqQueries.UngroupedClients, PID = LinqQueries.AllClients, GroupName = "Ungrouped Clients", Order = 1 });
            // The version row carries DatabaseVersion, so a database created by this code reports
            // that constant.
            ctx.Add(new MiscInfo { ID = new Guid("266d75cd-f8b8-4f17-8eaa-b953923308a9"), ObjectName = "DatabaseVersion", Content = DatabaseVersion });
            ctx.Add(new MiscInfo { ID = new Guid("5e0e8047-5a7d-4f1b-a3a4-c797d6fa41cf"), ObjectName = "MEEServer", Content = string.Empty });
            ctx.Add(new MiscInfo { ID = new Guid("6fb392b8-a314-434a-bc67-1b8808dfc945"), ObjectName = "ComputerScanTask", Content = string.Empty });
            // Unlike the neighbouring rows, the DefaultPolicy row's Content is left unset rather
            // than an empty string.
            ctx.Add(new MiscInfo { ID = new Guid("a901d8df-ba91-4df9-8ad3-effed22e7a8f"), ObjectName = "DefaultPolicy" });
            ctx.Add(new MiscInfo { ID = new Guid("53047940-f81c-4512-8db2-b2bea0671e8d"), ObjectName = "DomainAdmin", Content = string.Empty });
            ctx.Add(new SignatureConfigInfo().ConvertToMiscInfo());
            // The initial administrator gets a fresh id on each database creation, and its
            // password is stored only as a salted BCrypt hash.
            ctx.Add(new AdminInfo
            {
                x_ID = Guid.NewGuid(),
                UserName = "Admin",
                FullName = "Admin",
                Password = SC.Common.Hash.BCryptWithSalt("Admin"),
                IsEnabled = true,
                Permission = -1L,
                Role = AdminRoleEnum.SuperAdmin,
                GroupRole = GroupRoleEnum.Administrator
            }.ConvertToAdminEntity());
            ctx.SaveChanges();
        }

        #region select

        /// <summary>
        /// Shared by the single-object readers. FirstOrDefault fetches at most one row, and
        /// OnObjectLoaded runs only for a non-null result. If no partial implementation exists, the
        /// compiler removes that call.
        /// </summary>
        private static T First<T>(IQueryable<T> query)
        {
            T result = query.FirstOrDefault();
            if (result != null)
            {
                OnObjectLoaded(result);
            }
            return result;
        }

        /// <summary>
        /// Each GetObject overload passes its arguments to the query delegate along with the
        /// context, then returns the first row or default(T) when the query matches nothing.
        /// </summary>
        public static T GetObject<T>(Guid a, Func<ScDataContext, Guid, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return First(query(ctx, a)); }
        }

        public static T GetObject<T>(DateTime a, Guid b, bool c, Func<ScDataContext, DateTime, Guid, bool, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return First(query(ctx, a, b, c)); }
        }

        public static T GetObject<T, P1>(P1 a, Func<ScDataContext, P1, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return First(query(ctx, a)); }
        }

        public static T GetObject<T, P1, P2>(P1 a, P2 b, Func<ScDataContext, P1, P2, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return First(query(ctx, a, b)); }
        }

        public static T GetObject<T, P1, P2, P3>(P1 a, P2 b, P3 c, Func<ScDataContext, P1, P2, P3, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return First(query(ctx, a, b, c)); }
        }

        /// <summary>
        /// Same body as GetObject&lt;T, P1&gt;; both end in First.
        /// </summary>
        public static T GetFirstObject<T, P1>(P1 a, Func<ScDataContext, P1, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return First(query(ctx, a)); }
        }

        /// <summary>
        /// ToList runs inside the using block because an IQueryable enumerated after the context is
        /// disposed would throw.
        /// </summary>
        public static List<T> GetList<T>(Func<ScDataContext, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx).ToList(); }
        }

        public static List<T> GetList<T>(int a, Func<ScDataContext, int, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a).ToList(); }
        }

        public static List<T> GetList<T>(Guid a, bool b, Func<ScDataContext, Guid, bool, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a, b).ToList(); }
        }

        public static List<T> GetList<T>(DateTime a, int b, Func<ScDataContext, DateTime, int, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a, b).ToList(); }
        }

        public static List<T> GetList<T>(DateTime a, Guid b, bool c, Func<ScDataContext, DateTime, Guid, bool, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a, b, c).ToList(); }
        }

        public static List<T> GetList<T>(DateTime a, DateTime b, Guid c, bool d, Func<ScDataContext, DateTime, DateTime, Guid, bool, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a, b, c, d).ToList(); }
        }

        /// <summary>
        /// Take is composed onto the caller's query, so the limit is sent to SQL. The rows kept are
        /// the first top rows in whatever order the query defines.
        /// </summary>
        public static List<T> GetTopList<T>(int top, DateTime a, DateTime b, Guid c, bool d, Func<ScDataContext, DateTime, DateTime, Guid, bool, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a, b, c, d).Take(top).ToList(); }
        }

        public static List<T> GetList<T, P1>(P1 a, Func<ScDataContext, P1, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a).ToList(); }
        }

        public static List<T> GetList<T, P1, P2>(P1 a, P2 b, Func<ScDataContext, P1, P2, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a, b).ToList(); }
        }

        public static List<T> GetList<T, P1, P2, P3, P4, P5>(P1 a, P2 b, P3 c, P4 d, P5 e, Func<ScDataContext, P1, P2, P3, P4, P5, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a, b, c, d, e).ToList(); }
        }

        public static List<T> GetList<T, P1, P2, P3, P4, P5, P6>(P1 a, P2 b, P3 c, P4 d, P5 e, P6 f, Func<ScDataContext, P1, P2, P3, P4, P5, P6, IQueryable<T>> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a, b, c, d, e, f).ToList(); }
        }

        /// <summary>
        /// The delegate must execute the count itself (e.g. Count()), since the int it returns is
        /// read before the context is disposed.
        /// </summary>
        public static int GetCount(Func<ScDataContext, int> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx); }
        }

        public static int GetCount<P1>(P1 a, Func<ScDataContext, P1, int> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a); }
        }

        /// <summary>
        /// Nullable variant for aggregates such as Sum or Max that yield null over no rows.
        /// </summary>
        public static int? GetCount<P1>(P1 a, Func<ScDataContext, P1, int?> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a); }
        }

        public static int GetCount<P1, P2>(P1 a, P2 b, Func<ScDataContext, P1, P2, int> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a, b); }
        }

        public static int GetCount<P1, P2, P3>(P1 a, P2 b, P3 c, Func<ScDataContext, P1, P2, P3, int> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a, b, c); }
        }

        public static int GetCount<P1, P2, P3, P4>(P1 a, P2 b, P3 c, P4 d, Func<ScDataContext, P1, P2, P3, P4, int> query)
        {
            using (ScDataContext ctx = NewContext()) { return query(ctx, a, b, c, d); }
        }

        /// <summary>
        /// The filter is an Expression, so EF translates it to SQL instead of filtering in memory.
        /// </summary>
        public static IEnumerable<ClientSecurityLogInfo> GetClientSecurityLogInfo(Expression<Func<ClientSecurityLogInfo, bool>> where)
        {
            using (ScDataContext ctx = NewContext()) { return ctx.Set<ClientSecurityLogInfo>().Where(where).ToList(); }
        }

        public static IList<ClientLastSeen> GetClientLastSeen()
        {
            using (ScDataContext ctx = NewContext()) { return ctx.Set<ClientLastSeen>().ToList(); }
        }

        #endregion

        #region write

        /// <summary>
        /// Every write path funnels here. Whatever the action stages is committed by one
        /// SaveChanges, and if that call throws, nothing staged is written.
        /// </summary>
        private static void Save(Action<ScDataContext> action)
        {
            using (ScDataContext ctx = NewContext())
            {
                action(ctx);
                ctx.SaveChanges();
            }
        }

        public static void Insert<T>(T entity) where T : class
        {
            // Setting the entry state marks only this entity as Added. Related entities reachable
            // through navigations are not attached by this line.
            Save(ctx => ctx.Entry(entity).State = EntityState.Added);
        }

        /// <summary>
        /// All entities are written by one SaveChanges. An empty sequence results in SaveChanges
        /// with nothing to write.
        /// </summary>
        public static void InsertBatch<T>(IEnumerable<T> entities) where T : class
        {
            Save(ctx =>
            {
                foreach (T entity in entities)
                {
                    ctx.Entry(entity).State = EntityState.Added;
                }
            });
        }

        public static void Update<T>(T entity) where T : class
        {
            // Modified marks every property, so every column is overwritten with the entity's
            // values, nulls included.
            Save(ctx => ctx.Entry(entity).State = EntityState.Modified);
        }

        /// <summary>Writes only the columns <paramref name="action"/> changes on <paramref name="original"/> (its other values are never written).</summary>
        public static void Update<T>(T original, Action<T> action) where T : class
        {
            UpdateList(new List<T> { original }, action);
        }

        /// <summary>
        /// Example: a row loaded with Status 1 and an action setting Status = 2 produces an UPDATE
        /// of the Status column alone.
        /// </summary>
        public static void UpdateList<T>(List<T> originals, Action<T> action) where T : class
        {
            Save(ctx =>
            {
                foreach (T original in originals)
                {
                    // Attaching as Unchanged snapshots the current values before the action runs.
                    // If the action ran first, the snapshot would already hold the new values and
                    // no change would be detected. Two objects with the same key make EF refuse
                    // the second attach.
                    ctx.Entry(original).State = EntityState.Unchanged;
                    action(original);
                }
                // Compares each attached object with its snapshot and marks only the differing
                // properties as modified before Save calls SaveChanges.
                ctx.ChangeTracker.DetectChanges();
            });
        }

        public static void UpdateBatch<T, P1>(P1 a, Func<ScDataContext, P1, IQueryable<T>> query, Expression<Func<T, T>> setter) where T : class
        {
            // The setter must be a member-initializer lambda such as r => new T { A = r.A + 1 }.
            // Any other body makes the cast on the next line throw InvalidCastException, and every
            // binding must be a property.
            Func<T, T> build = setter.Compile();
            List<PropertyInfo> properties = ((MemberInitExpression)setter.Body).Bindings.Select(b => (PropertyInfo)b.Member).ToList();
            Save(ctx =>
            {
                // Rows are loaded and enumerated in the same context, so changes to them are
                // tracked and written by Save's SaveChanges.
                foreach (T row in query(ctx, a).ToList())
                {
                    T values = build(row);
                    foreach (PropertyInfo property in properties)
                    {
                        // Only the properties named in the initializer are copied back onto the
                        // tracked row. A property the initializer leaves out keeps its loaded
                        // value instead of the default that build gave it.
                        property.SetValue(row, property.GetValue(values));
                    }
                }
            });
        }

        /// <summary>Updates every column of the row <paramref name="find"/> returns with the entity's values (the entity gets the row's key), or inserts the entity.</summary>
        public static void InsertOrUpdate<T, P1>(T entity, Func<ScDataContext, P1, IQueryable<T>> find, P1 key) where T : class
        {
            Save(ctx =>
            {
                // Only the first match of find is updated. When find returns nothing, the caller's
                // entity is inserted as given.
                T existing = find(ctx, key).FirstOrDefault();
                if (existing == null)
                {
                    ctx.Entry(entity).State = EntityState.Added;
                    return;
                }
                foreach (PropertyEntry property in ctx.Entry(existing).Properties)
                {
                    PropertyInfo info = property.Metadata.PropertyInfo;
                    // Shadow properties have no CLR property to read or write, so they keep their
                    // stored values.
                    if (info == null)
                    {
                        continue;
                    }
                    if (property.Metadata.IsPrimaryKey())
                    {
                        // The key flows the other way, from the stored row into the caller's
                        // entity, so the key is never overwritten and the caller ends up holding
                        // the row's id.
                        info.SetValue(entity, property.CurrentValue);
                    }
                    else
                    {
                        // Non-key values are taken from the caller's entity whether or not they
                        // are null.
                        property.CurrentValue = info.GetValue(entity);
                    }
                }
            });
        }

        public static void InsertOrUpdateSyslogConfiguration(SyslogConfiguration configuration)
        {
            // Passes Guid.Empty as the lookup argument of the compiled syslog query.
            InsertOrUpdate(configuration, LinqQueries.CompiledQuery_GetSyslogConfiguration, Guid.Empty);
        }

        public static ClientLastSeen AddClientLastSeen(ClientLastSeen lastSeen)
        {
            Insert(lastSeen);
            return lastSeen;
        }

        public static ClientLastSeen UpdateClientLastSeen(ClientLastSeen lastSeen)
        {
            Update(lastSeen);
            return lastSeen;
        }

        public static void DeleteClientLastSeen(Guid clientId)
        {
            // Goes through Delete, so it removes every ClientLastSeen row with this ClientID, and
            // no rows when there is none.
            Delete<ClientLastSeen>(l => l.ClientID == clientId);
        }

        public static void Delete<T>(Expression<Func<T, bool>> where) where T : class
        {
            // ExecuteDelete sends one DELETE statement directly. It loads no entities, bypasses
            // the change tracker and SaveChanges, and the affected-row count is discarded.
            using (ScDataContext ctx = NewContext()) { ctx.Set<T>().Where(where).ExecuteDelete(); }
        }

        public static void DeleteAll<T>() where T : class
        {
            using (ScDataContext ctx = NewContext()) { ctx.Set<T>().ExecuteDelete(); }
        }

        /// <summary>Deletes at most batchSize rows of a mapped table whose date column is before olderThan; returns the rows deleted.</summary>
        public static int BatchDelete(int batchSize, string tableName, string dateColumn, DateTime olderThan)
        {
            using (ScDataContext ctx = NewContext())
            {
                // The names are matched case-insensitively against the EF model, so only tables
                // and columns the model maps are accepted.
                IEntityType entityType = ctx.Model.GetEntityTypes().FirstOrDefault(e => string.Equals(e.GetTableName(), tableName, StringComparison.OrdinalIgnoreCase));
                IProperty column = entityType == null ? null : entityType.GetProperties().FirstOrDefault(p => string.Equals(p.GetColumnName(), dateColumn, StringComparison.OrdinalIgnoreCase));
                if (column == null)
                {
                    throw new ArgumentException(string.Format("Unknown table or column: {0}.{1}", tableName, dateColumn));
                }
                // The SQL uses the model's own names, not the caller's strings. The doubled braces
                // survive string.Format as {0} and {1}, which ExecuteSqlRaw binds as parameters.
                // The rowid subquery is needed because SQLite's DELETE has no LIMIT in default
                // builds.
                string sql = string.Format("DELETE FROM \"{0}\" WHERE rowid IN (SELECT rowid FROM \"{0}\" WHERE \"{1}\" < {{0}} LIMIT {{1}})", entityType.GetTableName(), column.GetColumnName());
                // Example: with 500 stale rows and batchSize 200, the calls return 200, 200, 100,
                // then 0.
                return ctx.Database.ExecuteSqlRaw(sql, olderThan, batchSize);
            }
        }

        #endregion

        #region operations

        public static void DoAction(Action<ScDataContext> operation)
        {
            // The operation and its SaveChanges share one context.
            Save(operation);
        }

        public static void DoAction<P1>(P1 a, Action<ScDataContext, P1> operation)
        {
            Save(ctx => operation(ctx, a));
        }

        public static void DoAction<P1, P2>(P1 a, P2 b, Action<ScDataContext, P1, P2> operation)
        {
            Save(ctx => operation(ctx, a, b));
        }

        public static void DoAction<P1, P2, P3>(P1 a, P2 b, P3 c, Action<ScDataContext, P1, P2, P3> operation)
        {
            Save(ctx => operation(ctx, a, b, c));
        }

        public static void DoAction<P1, P2, P3, P4, P5>(P1 a, P2 b, P3 c, P4 d, P5 e, Action<ScDataContext, P1, P2, P3, P4, P5> operation)
        {
            Save(ctx => operation(ctx, a, b, c, d, e));
        }

        public static TR DoActionWithResult<TR>(Func<ScDataContext, TR> function)
        {
            TR result = default(TR);
            // The closure assigns result during Save, so a value is returned only after
            // SaveChanges succeeds. If SaveChanges throws, the exception propagates.
            Save(ctx => result = function(ctx));
            return result;
        }

        public static TR DoActionWithResult<P1, TR>(P1 a, Func<ScDataContext, P1, TR> function)
        {
            // The overloads with arguments wrap them into a closure and reuse the single-argument
            // form.
            return DoActionWithResult(ctx => function(ctx, a));
        }

        public static TR DoActionWithResult<P1, P2, TR>(P1 a, P2 b, Func<ScDataContext, P1, P2, TR> function)
        {
            return DoActionWithResult(ctx => function(ctx, a, b));
        }

        #endregion

        #region raw SQL and database

        /// <summary>Runs sql ({n} are parameters) against the database of connectionString; the first row as T, or null.</summary>
        public static T ExecuteQuery<T>(string connectionString, string sql, params object[] args) where T : class
        {
            using (ScDataContext ctx = new ScDataContext(connectionString))
            {
                // AsEnumerable makes FirstOrDefault run on the client, so the raw SQL is sent as
                // written instead of being composed into a subquery. T must be an entity type in
                // the ScDataContext model.
                return ctx.Set<T>().FromSqlRaw(sql, args).AsNoTracking().AsEnumerable().FirstOrDefault();
            }
        }

        public static int ExecuteNonQuery(string connectionString, string sql, params object[] args)
        {
            using (ScDataContext ctx = new ScDataContext(connectionString))
            {
                // Returns the rows affected, as reported by ExecuteSqlRaw.
                return ctx.Database.ExecuteSqlRaw(sql, args);
            }
        }

        /// <summary>0: the query found a row; 3: the database file does not exist; 4: no matching row or table; 5: any other failure.
        /// (1 and 2, server address and login, have no SQLite counterpart.)</summary>
        public static int TestConnection<T>(string connectionString, string sql, params object[] args) where T : class
        {
            try
            {
                // A malformed connection string throws here and ends in the generic catch with
                // code 5.
                SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder(connectionString);
                // An in-memory database has no file to check. For file databases, a relative
                // DataSource is resolved against the process's current directory.
                if (builder.Mode != SqliteOpenMode.Memory && !System.IO.File.Exists(builder.DataSource))
                {
                    return 3;
                }
                // The query decides success: code 0 needs at least one row.
                return ExecuteQuery<T>(connectionString, sql, args) != null ? 0 : 4;
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 1)
            {
                // SQLITE_ERROR: no such table or column, a database without the Security schema.
                return 4;
            }
            catch (Exception)
            {
                // Any failure other than SQLite error code 1 lands here, including I/O and
                // permission errors.
                return 5;
            }
        }

        /// <summary>Express is the local database attached from a file (AttachDbFilename), the sign DetachDatabase and
        /// GetServerSystemStatus branch on. A SQLite connection string never has it, so SQLite takes the not-Express branch.</summary>
        public static bool IsExpressEdition()
        {
            return ConnectionString.IndexOf("AttachDbFilename", StringComparison.OrdinalIgnoreCase) > -1;
        }

        /// <summary>Size of the database in bytes.</summary>
        public static long GetDatabaseSize()
        {
            using (SqliteConnection connection = new SqliteConnection(ConnectionString))
            {
                connection.Open();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // The size is the page count times the page size; e.g. 1000 pages of 4096
                    // bytes give 4,096,000.
                    command.CommandText = "SELECT page_count * page_size FROM pragma_page_count(), pragma_page_size()";
                    // SQLite returns this integer product as a long, which the cast unboxes.
                    return (long)command.ExecuteScalar();
                }
            }
        }

        #endregion
    }
}
