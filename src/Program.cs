using Quartz;
using Quartz.Impl;
using SuperbugV2;
using SuperbugV2.Driver;
using SuperbugV2.Factory;
using SuperbugV2.Scheduler;

// Reads appsettings.json beside the program, registers what the jobs take, schedules them and
// runs until stopped.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
var appSettings = builder.Configuration.Get<AppSettings>();
builder.Services.AddSuperbugV2(appSettings);

var host = builder.Build();
await new QuartzScheduler(host.Services).Start(appSettings);
await host.RunAsync();

namespace SuperbugV2
{
    public static class SuperbugV2Services
    {
        /// <summary>
        /// Registers the settings, the named HttpClient "DefaultClient", the plain HttpClient of
        /// BranchSyncInfoDriver, the scheduler, the queue handler factory and every job.
        /// </summary>
        public static IServiceCollection AddSuperbugV2(this IServiceCollection services, AppSettings appSettings)
        {
            services.AddSingleton(appSettings);
            services.AddHttpClient("DefaultClient");
            services.AddSingleton<IScheduler>(_ => new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult());
            services.AddSingleton<QueueHandlerFactory>();
            services.AddTransient<QueueDriver>();
            services.AddTransient<CompanySyncInfoDriver>();
            services.AddHttpClient<BranchSyncInfoDriver>();
            services.AddTransient<ConnectedSensorSyncInfoDriver>();
            services.AddTransient<DeviceActivationSyncInfoDriver>();
            services.AddTransient<JobConfigurationSyncInfoDriver>();
            services.AddTransient<CentralJobConfigurationSyncInfoDriver>();
            services.AddTransient<SuperbugVersioningSyncInfoDriver>();
            return services;
        }
    }
}
