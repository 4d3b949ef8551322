using Quartz;
using Quartz.Spi;

namespace SuperbugV2.Scheduler
{
    /// <summary>
    /// Builds each job from the service provider, so a job gets its settings, HTTP clients and
    /// scheduler through its constructor.
    /// </summary>
    public class QuartzJobFactory : IJobFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public QuartzJobFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            return (IJob)_serviceProvider.GetRequiredService(bundle.JobDetail.JobType);
        }

        public void ReturnJob(IJob job)
        {
            (job as IDisposable)?.Dispose();
        }
    }
}
