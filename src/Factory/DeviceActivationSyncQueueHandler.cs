/*
 * Sends a batch of queued device-activation messages to a central server and records the result on
 * each MessageQueues row. ProcessQueuesInBulkAsync merges the JSON arrays in every message's
 * Details into one request body and posts it once. On a success status it marks all rows Done
 * inside one transaction; on any other status it marks them Failed and adds one to RetryCount,
 * also in one transaction. Exceptions from the post or the database are caught and logged, so the
 * caller never sees them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Quartz;
using SuperbugV2.Driver;
using SuperbugV2.ViewModel;

namespace SuperbugV2.Factory
{
    /// <summary>
    /// Queue handler for device-activation sync messages; the constructor sets up the shared
    /// settings, HTTP client and logger.
    /// </summary>
    public class DeviceActivationSyncQueueHandler : IQueueHandler
    {

        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };
        private readonly IScheduler _scheduler;
        private readonly LoggingDriver _logger;   

        public DeviceActivationSyncQueueHandler(AppSettings settings, IHttpClientFactory factory, IScheduler scheduler)
        {
            _settings = settings;
            // The factory's "DefaultClient" is the client every batch posts through.
            _httpClient = factory.CreateClient("DefaultClient");
            _scheduler = scheduler;
            _logger = new LoggingDriver(settings);     
        }     

        /// <summary>
        /// Single-message handling only prints the Id; no request is made and no status is written.
        /// </summary>
        public async Task ProcessQueueAsync(MessageQueueVM messageQueueVM)
        {
            Console.WriteLine($"Processing single DeviceActivationSyncInfo for MessageId: {messageQueueVM.Id}");
            await Task.CompletedTask;
        }

        public async Task ProcessQueuesInBulkAsync(List<MessageQueueVM> messageQueueVMs)
        {
            // Null or empty input ends the call at once, with no request and no database
            // connection.
            if (messageQueueVMs == null || messageQueueVMs.Count == 0)
            {
                Console.WriteLine("No messages to process.");
                return;
            }

            // The Details of every message become one request body; all rows are updated as one
            // batch.
            var results = messageQueueVMs.Select(x => x.Details).Where(x => x != null);
            // Collects elements across all messages; Details of 1 and 4 elements yield a 5-element
            // body.
            List<dynamic> queueRequests = new();

            // A null Details adds nothing; with none the list stays empty and "[]" is posted.
            foreach (var result in results)
            {
                // Deserialize the Details property into a list of objects
                queueRequests.AddRange(JsonConvert.DeserializeObject<List<dynamic>>(result) ?? new List<dynamic>());
            }

            try
            {
                // Prepare the HTTP request
                var content = new StringContent(JsonConvert.SerializeObject(queueRequests), System.Text.Encoding.UTF8, "application/json");
                // The path is appended to CentralServerURL with no separator, so that setting has
                // to end with '/'.
                var serverUrl = $"{_settings.CentralServerURL}DataManagerExternal/SyncDeviceActivationAsync?ServerGuid={_settings.ServerGuid}";
                // ConfigureAwait(true) resumes on the captured context, the same as the other
                // awaits here. A timeout or connection failure throws into the catch below.
                var response = await _httpClient.PostAsync(serverUrl, content).ConfigureAwait(true);

                // Statuses outside 2xx, such as 500, go to the Failed branch rather than throwing.
                if (response.IsSuccessStatusCode)
                {
                    // Update the status to "Done" in the database
                    using (var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB))
                    {
                        await conn.OpenAsync();
                        // The database is chosen explicitly, so the connection string's default
                        // database does not matter.
                        await conn.ChangeDatabaseAsync("TelvodexExternal");
                        // Disposing the transaction without a commit rolls back every update made
                        // so far in the batch.
                        using (var transaction = await conn.BeginTransactionAsync())
                        {
                            const string query = @"
                UPDATE MessageQueues 
                SET Status = @Status, UpdatedUtcDateTime = @UpdatedUtcDateTime 
                WHERE Id = @Id;";
                            using (var cmd = new MySqlCommand(query, conn, transaction))
                            {
                                // One command with fixed parameters is reused; only the values are
                                // reset for each row.
                                cmd.Parameters.Add("@Status", MySqlDbType.VarChar);
                                cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.DateTime);
                                cmd.Parameters.Add("@Id", MySqlDbType.Int32);

                                foreach (var item in messageQueueVMs)
                                {
                                    cmd.Parameters["@Status"].Value = "Done";
                                    cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;
                                    // Rows are matched by Id alone, so an Id with no row updates
                                    // nothing and raises no error.
                                    cmd.Parameters["@Id"].Value = item.Id;
                                    await cmd.ExecuteNonQueryAsync();
                                }

                                // The commit follows the last update, so either all rows become
                                // Done or none do.
                                await transaction.CommitAsync();
                                Console.WriteLine("Successfully updated MessageQueues status to 'Done'.");
                                await _logger.LogSuccessAsync("Done DeviceActivationSyncInfoJob ProcessQueuesInBulkAsync", JsonConvert.SerializeObject(messageQueueVMs, Formatting.Indented));

                            }
                        }
                    }
                }
                else
                {
                    // Update the status to "Failed" and increment RetryCount in the database
                    using (var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB))
                    {
                        await conn.OpenAsync();
                        await conn.ChangeDatabaseAsync("TelvodexExternal");
                        using (var transaction = await conn.BeginTransactionAsync())
                        {
                            const string query = @"
                UPDATE MessageQueues 
                SET Status = @Status, RetryCount = RetryCount + 1, UpdatedUtcDateTime = @UpdatedUtcDateTime 
                WHERE Id = @Id;";
                            using (var cmd = new MySqlCommand(query, conn, transaction))
                            {
                                cmd.Parameters.Add("@Status", MySqlDbType.VarChar);
                                cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.DateTime);
                                cmd.Parameters.Add("@Id", MySqlDbType.Int32);

                                foreach (var item in messageQueueVMs)
                                {
                                    cmd.Parameters["@Status"].Value = "Failed";
                                    cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;
                                    cmd.Parameters["@Id"].Value = item.Id;
                                    await cmd.ExecuteNonQueryAsync();
                                }

                                await transaction.CommitAsync();
                                Console.WriteLine("MessageQueues status updated to 'Failed' and RetryCount incremented.");
                                // The log records the HTTP reason phrase only, not the response
                                // body.
                                await _logger.LogErrorAsync("ProcessQueuesInBulkAsync", "Error processing message queue: " + response.ReasonPhrase);

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error here leaves rows uncommitted and unchanged, and is swallowed after
                // logging.
                Console.WriteLine($"Error processing bulk queue: {ex}");
                await _logger.LogErrorAsync("ProcessQueuesInBulkAsync", ex.Message);
            }

        }       

    }
}
