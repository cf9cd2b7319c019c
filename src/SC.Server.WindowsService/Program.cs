/*
 * Runs the security server as a console process that stays up until it receives SIGINT or SIGTERM.
 * Main calls Start, which checks the database version, sets up licensing, touches the client and
 * user caches, configures syslog and schedules four periodic jobs through Every. Stop relies on
 * Start having run, because it disposes the licenseManager assigned there. Every wraps each job so
 * that an exception is logged rather than lost on a thread-pool thread, and adds its timer to a
 * list that Stop drains before saving the client policy file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Threading;
using SC.Common;
using SC.Common.Syslog;
using SC.Server.Business;
using SC.Server.Business.Licensing;
using SC.Server.DataAccess;
using SC.Server.Model;

namespace SC.Server.WindowsService
{
    /// <summary>
    /// The service: creates the caches, licensing and the periodic work, then runs until stopped.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Holding the timers here keeps them referenced, so they are not collected while running,
        /// and lets Stop dispose each one.
        /// </summary>
        private readonly List<Timer> timers = new List<Timer>();
        private LicenseManager licenseManager;

        public static void Main(string[] args)
        {
            Program service = new Program();
            ManualResetEvent stopped = new ManualResetEvent(false);
            // Setting Cancel suppresses the default termination, so Main can go on to call Stop;
            // the handler itself only releases the wait below.
            Action<PosixSignalContext> onSignal = context => { context.Cancel = true; stopped.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
            {
                service.Start();
                stopped.WaitOne();
            }
            service.Stop();
        }

        public void Start()
        {
            Logger.Instance.Info("Security server starting.");
            DataAccessHelper.CreateDatabase();
            BusinessFacade facade = new BusinessFacade("System");
            if (!facade.ValidateDatabaseVersion(DataAccessHelper.DatabaseVersion))
            {
                // Startup fails here, before licensing is set up and before any timer is
                // scheduled.
                throw new InvalidOperationException("The database version does not match the service.");
            }

            licenseManager = LicenseManager.CreateObject();
            licenseManager.SetUpInitialLicensingData();
            licenseManager.BeginCheckTimerWork();

            ClientCache clientCache = ClientCache.Current;
            UserCache userCache = UserCache.Current;
            facade.ResetRemoteInstallClientStatus();
            SyslogConfiguration syslog = facade.GetSyslogConfiguration();
            SysLogger.Instance.Configure(syslog.Facility, syslog.Severity, syslog.ApplicationName, syslog.Protocol, syslog.Port, syslog.ServerAddress, syslog.Enabled, syslog.PayloadFormat);

            Every(TimeSpan.FromMinutes(1), () => ClientCache.Current.JudgeClientStatus());
            Every(TimeSpan.FromHours(1), () => ClientCache.Current.StatisticClientStatus(Truncate(DateTime.Now, TimeSpan.FromHours(1))));
            Every(TimeSpan.FromDays(1), DailyWork);
            // The interval comes from the database in minutes; a period of zero makes
            // System.Threading.Timer fire only once.
            Every(TimeSpan.FromMinutes(facade.GetCheckOUInterval()), SyncClientGroups);
            Logger.Instance.Info("Security server started.");
        }

        public void Stop()
        {
            Logger.Instance.Info("Security server stopping.");
            foreach (Timer timer in timers)
            {
                using (ManualResetEvent done = new ManualResetEvent(false))
                {
                    // Dispose(WaitHandle) signals only after queued callbacks have finished, so no
                    // job is still running when the policy file is saved.
                    timer.Dispose(done);
                    done.WaitOne();
                }
            }
            ClientCache.Current.SaveClientPolicyFile();
            licenseManager.Dispose();
            Logger.Instance.Info("Security server stopped.");
        }

        private void Every(TimeSpan period, Action work)
        {
            // A due time of zero runs each job once at startup and then every period; callbacks
            // run on the thread pool and can overlap if a job outlasts its period.
            timers.Add(new Timer(state =>
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(e, "Periodic work failed: {0}", e);
                }
            }, null, TimeSpan.Zero, period));
        }

        /// <summary>
        /// Subtracting the remainder rounds down to the unit; 14:37:25 with one hour gives
        /// 14:00:00. The result's Kind is Unspecified.
        /// </summary>
        private static DateTime Truncate(DateTime dt, TimeSpan unit)
        {
            return new DateTime(dt.Ticks - dt.Ticks % unit.Ticks);
        }

        private static void DailyWork()
        {
            BusinessFacade facade = new BusinessFacade("System");
            facade.DoClientStatistic(DateTime.Today);
            facade.CreateEmptyThreatStatistics();
            facade.CreateEmptyExploitsStatistics();
            // A missing setting reaches Convert.ToInt32 as null, which yields 0 days.
            facade.DatabaseCleanup(Convert.ToInt32(ConfigurationManager.AppSettings["LogsAndReportsExpiredDays"]),
                Convert.ToInt32(ConfigurationManager.AppSettings["SystemLogsExpiredDays"]));
        }

        private static void SyncClientGroups()
        {
            BusinessFacade facade = new BusinessFacade("System");
            string adminName, password;
            facade.GetDomainAdmin(out adminName, out password);
            // Without a configured domain admin there is nothing to sync against, so the job does
            // nothing.
            if (string.IsNullOrEmpty(adminName))
            {
                return;
            }
            bool needRefresh = false;
            List<ClientInfo> changedClients = new List<ClientInfo>();
            List<ClientGroupInfo> changedGroups = new List<ClientGroupInfo>();
            facade.SyncClientGroup(adminName, password, DateTime.Now, ref needRefresh, ref changedClients, ref changedGroups);
            if (needRefresh)
            {
                ClientCache.Current.Reload();
                UserCache.Current.ClearUserCache();
            }
        }
    }
}
