using SuperbugV2.ViewModel;

namespace SuperbugV2.Factory
{
    /// <summary>
    /// A handler for one MessageQueues Type. QueueDriver calls ProcessQueueAsync for a row, then
    /// ProcessQueuesInBulkAsync with the rows to send or apply and mark.
    /// </summary>
    public interface IQueueHandler
    {
        Task ProcessQueueAsync(MessageQueueVM messageQueueVM);

        Task ProcessQueuesInBulkAsync(List<MessageQueueVM> messageQueueVMs);
    }
}
