/*
 * Maps a MessageQueues Type to a handler by exact, case-sensitive string match. Each call builds a
 * new handler and passes it the same settings, HTTP client factory and scheduler.
 */
using Quartz;

namespace SuperbugV2.Factory
{
    /// <summary>
    /// Gives the handler for a MessageQueues Type, or null for a Type that no handler takes (such
    /// as SuperbugVersioningSyncInfo, which its own driver reads).
    /// </summary>
    public class QueueHandlerFactory
    {
        private readonly AppSettings _settings;
        private readonly IHttpClientFactory _factory;
        /// <summary>
        /// The scheduler is not used here; it is only passed on to every handler.
        /// </summary>
        private readonly IScheduler _scheduler;

        public QueueHandlerFactory(AppSettings settings, IHttpClientFactory factory, IScheduler scheduler)
        {
            _settings = settings;
            _factory = factory;
            _scheduler = scheduler;
        }

        /// <summary>
        /// A null or unknown type falls to the discard arm and returns null without throwing, so
        /// callers must check for null.
        /// </summary>
        public IQueueHandler GetHandler(string type)
        {
            return type switch
            {
                "CompanySyncInfo" => new CompanySyncQueueHandler(_settings, _factory, _scheduler),
                "BranchSyncInfo" => new BranchSyncQueueHandler(_settings, _factory, _scheduler),
                "ConnectedSensorSyncInfo" => new ConnectedSensorSyncQueueHandler(_settings, _factory, _scheduler),
                "DeviceActivationSyncInfo" => new DeviceActivationSyncQueueHandler(_settings, _factory, _scheduler),
                "JobConfigurationSyncInfo" => new JobConfigurationSyncQueueHandler(_settings, _factory, _scheduler),
                "PageAccessSyncInfo" => new PageAccessSyncQueueHandler(_settings, _factory, _scheduler),
                "V9CompanyCreationSyncInfo" => new V9CompanyCreationSyncQueueHandler(_settings, _factory, _scheduler),
                _ => null
            };
        }
    }
}
