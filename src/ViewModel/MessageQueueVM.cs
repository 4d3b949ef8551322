namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// One row of TelvodexExternal.MessageQueues as the queue handlers receive it.
    /// </summary>
    public class MessageQueueVM
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string Details { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public DateTime CreatedUtcDateTime { get; set; }
    }
}
