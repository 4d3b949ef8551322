/*
 * Reads the MessageQueues rows that are waiting and hands each one to the handler that the factory
 * gives for its Type. The whole list is read and the connection closed before any handler runs.
 * Each row then gets a per-row call followed by a bulk call with a one-item list. An error on one
 * row is logged under its Type and Id, and the loop goes on; an error while reading the queue ends
 * the run and is logged under "QueueDriver".
 */
using MySql.Data.MySqlClient;
using Quartz;
using SuperbugV2.Factory;
using SuperbugV2.ViewModel;

namespace SuperbugV2.Driver
{
    /// <summary>
    /// Quartz job that hands each waiting MessageQueues row to the handler of its Type: rows in
    /// status New, and Failed rows with RetryCount under 3, oldest first. The handlers mark the
    /// rows; rows of a Type with no handler stay as they are.
    /// </summary>
    [DisallowConcurrentExecution]
    public class QueueDriver : IJob
    {
        private readonly AppSettings _settings;
        private readonly QueueHandlerFactory _handlerFactory;
        private readonly LoggingDriver _logger;

        public QueueDriver(AppSettings settings, QueueHandlerFactory handlerFactory)
        {
            _settings = settings;
            _handlerFactory = handlerFactory;
            // QueueDriver is registered as transient and built per run by the job factory, so each
            // run gets its own logger.
            _logger = new LoggingDriver(settings);
        }

        /// <summary>
        /// Each row goes to its handler on its own, so a row that throws is logged and the rest
        /// still run.
        /// </summary>
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                // Because the list is complete before any handler runs, rows that a handler marks
                // during this run are only seen again on a later run.
                var messageQueueVMs = await GetWaitingMessagesAsync();

                foreach (var messageQueueVM in messageQueueVMs)
                {
                    // The factory builds a new handler object for every row, even for rows of the
                    // same Type.
                    var handler = _handlerFactory.GetHandler(messageQueueVM.Type);
                    // A null handler leaves the row untouched, so a New row of an unhandled Type
                    // is read again on every run.
                    if (handler == null)
                    {
                        continue;
                    }

                    try
                    {
                        await handler.ProcessQueueAsync(messageQueueVM);
                        // The bulk call only ever sees this one row, after the per-row call for it
                        // has finished.
                        await handler.ProcessQueuesInBulkAsync(new List<MessageQueueVM> { messageQueueVM });
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error processing MessageId {messageQueueVM.Id}: {ex}");
                        // Only the message goes to the log; the full exception, with its stack
                        // trace, goes to the console.
                        await _logger.LogErrorAsync($"QueueDriver {messageQueueVM.Type} {messageQueueVM.Id}", ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error running queue job: {ex}");
                await _logger.LogErrorAsync("QueueDriver", ex.Message);
            }
        }

        private async Task<List<MessageQueueVM>> GetWaitingMessagesAsync()
        {
            var messageQueueVMs = new List<MessageQueueVM>();

            using var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
            await conn.OpenAsync();
            // Switching to TelvodexExternal lets the query name MessageQueues without a database
            // prefix.
            await conn.ChangeDatabaseAsync("TelvodexExternal");

            // A Failed row is retried while RetryCount is under 3: at 2 it is picked, at 3 it is
            // left. Id breaks ties between rows created at the same time.
            string query = @"
                SELECT Id, Type, Details, Status, Message, CreatedUtcDateTime
                FROM MessageQueues
                WHERE Status = @New OR (Status = @Failed AND RetryCount < @MaxRetry)
                ORDER BY CreatedUtcDateTime, Id;";

            using var cmd = new MySqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@New", "New");
            cmd.Parameters.AddWithValue("@Failed", "Failed");
            cmd.Parameters.AddWithValue("@MaxRetry", 3);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Only Details and Message are checked for NULL; the other columns are read as
                // non-null.
                messageQueueVMs.Add(new MessageQueueVM
                {
                    Id = reader.GetInt32(0),
                    Type = reader.GetString(1),
                    Details = reader.IsDBNull(2) ? null : reader.GetString(2),
                    Status = reader.GetString(3),
                    Message = reader.IsDBNull(4) ? null : reader.GetString(4),
                    CreatedUtcDateTime = reader.GetDateTime(5)
                });
            }

            return messageQueueVMs;
        }
    }
}
