using Quartz.Impl;
using SuperbugV2;
using SuperbugV2.Driver;
using SuperbugV2.Factory;
using SuperbugV2.Scheduler;

// Reads appsettings.json beside the program, registers what the jobs take, schedules them and
// runs until stopped.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
var appSettings = builder.Configuration.Get<AppSettings>();

builder.Services.AddSingleton(appSettings);
builder.Services.AddHttpClient("DefaultClient");
builder.Services.AddSingleton(await new StdSchedulerFactory().GetScheduler());
builder.Services.AddSingleton<QueueHandlerFactory>();
builder.Services.AddTransient<QueueDriver>();
builder.Services.AddTransient<CompanySyncInfoDriver>();
builder.Services.AddHttpClient<BranchSyncInfoDriver>();
builder.Services.AddTransient<ConnectedSensorSyncInfoDriver>();
builder.Services.AddTransient<DeviceActivationSyncInfoDriver>();
builder.Services.AddTransient<JobConfigurationSyncInfoDriver>();
builder.Services.AddTransient<CentralJobConfigurationSyncInfoDriver>();
builder.Services.AddTransient<SuperbugVersioningSyncInfoDriver>();

var host = builder.Build();
await new QuartzScheduler(host.Services).Start(appSettings);
await host.RunAsync();
