using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using SuperbugV2.Driver;

namespace SuperbugV2.Scheduler
{
    public class QuartzScheduler
    {
        private readonly IServiceProvider _serviceProvider;

        public QuartzScheduler(IServiceProvider serviceProvider) // Accept IServiceProvider
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Starts the Quartz scheduler and schedules the queue job and the seven drivers to first
        /// run 10 s from now, then repeat forever, each at its configured interval in seconds.
        /// </summary>
        public async Task Start(AppSettings appSettings)
        {
            var schedulerFactory = new StdSchedulerFactory();
            var scheduler = await schedulerFactory.GetScheduler();

            // Set custom job factory to inject services into jobs
            scheduler.JobFactory = new QuartzJobFactory(_serviceProvider);

            await scheduler.Start();

            // Define Queue Driver Job
            var queueDriverJobDetail = JobBuilder.Create<QueueDriver>()
                .WithIdentity("QueueDriverJob")
                .Build();

            // Check if the job is already running
            var runningJobs = await scheduler.GetCurrentlyExecutingJobs();
            // Only jobs running in this scheduler instance are seen. A running job causes an early
            // return, so the trigger is not scheduled again.
            bool isJobRunning = runningJobs.Any(job => job.JobDetail.Key.Name == "QueueDriverJob");

            if (isJobRunning)
            {
                Console.WriteLine("QueueDriver job is already running.");
                return;
            }

            var queueDriverTrigger = TriggerBuilder.Create()
                .WithIdentity("QueueDriverTrigger")
                .StartAt(DateTimeOffset.Now.AddSeconds(10))
                .WithSimpleSchedule(x =>
                {
                    x.WithIntervalInSeconds(appSettings.QuartzTime.QueueDriverJob)
                     .RepeatForever();
                })
                .Build();

            // Scheduling again under the same job and trigger names in a scheduler that already
            // holds them throws an ObjectAlreadyExistsException.
            await scheduler.ScheduleJob(queueDriverJobDetail, queueDriverTrigger);

            // Each driver is scheduled the same way, at its own interval.
            await ScheduleDriver<CompanySyncInfoDriver>(scheduler, appSettings.QuartzTime.CompanySyncInfoDriverJob);
            await ScheduleDriver<BranchSyncInfoDriver>(scheduler, appSettings.QuartzTime.BranchSyncInfoDriverJob);
            await ScheduleDriver<ConnectedSensorSyncInfoDriver>(scheduler, appSettings.QuartzTime.ConnectedSensorSyncInfoDriverJob);
            await ScheduleDriver<DeviceActivationSyncInfoDriver>(scheduler, appSettings.QuartzTime.DeviceActivationSyncInfoDriverJob);
            await ScheduleDriver<JobConfigurationSyncInfoDriver>(scheduler, appSettings.QuartzTime.JobConfigurationSyncInfoDriverJob);
            await ScheduleDriver<CentralJobConfigurationSyncInfoDriver>(scheduler, appSettings.QuartzTime.CentralJobConfigurationSyncInfoDriverJob);
            await ScheduleDriver<SuperbugVersioningSyncInfoDriver>(scheduler, appSettings.QuartzTime.SuperbugVersioningSyncInfoDriverJob);
        }

        /// <summary>
        /// Schedules the driver as job "{name}Job" with trigger "{name}Trigger", first 10 s from
        /// now, then forever at the given interval in seconds.
        /// </summary>
        private static async Task ScheduleDriver<T>(IScheduler scheduler, int intervalSeconds) where T : IJob
        {
            string name = typeof(T).Name;
            var jobDetail = JobBuilder.Create<T>()
                .WithIdentity(name + "Job")
                .Build();

            var trigger = TriggerBuilder.Create()
                .WithIdentity(name + "Trigger")
                .StartAt(DateTimeOffset.Now.AddSeconds(10))
                .WithSimpleSchedule(x =>
                {
                    x.WithIntervalInSeconds(intervalSeconds)
                     .RepeatForever();
                })
                .Build();

            await scheduler.ScheduleJob(jobDetail, trigger);
        }
    }

}
