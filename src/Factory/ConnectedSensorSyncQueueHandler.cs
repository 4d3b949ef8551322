/*
 * Forwards a batch of queued connected-sensor messages to a central server and records the outcome
 * on each queue row. ProcessQueuesInBulkAsync merges the JSON arrays held in each message's
 * Details into one list and posts it as a single JSON body. It then opens a MariaDB connection and
 * marks every message's row Done on a success status, or Failed with RetryCount raised by one
 * otherwise. Both updates run in one transaction, so the rows change together or not at all.
 * Errors after the body is built are caught and logged rather than rethrown.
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
    /// Queue handler for connected-sensor sync messages; the settings, HTTP client and logger set
    /// in the constructor are reused by every batch.
    /// </summary>
    public class ConnectedSensorSyncQueueHandler : IQueueHandler
    {

        /// <summary>
        /// Supplies the central server URL, the server GUID and the MariaDB connection string, all
        /// read on each batch.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient;
        private readonly IScheduler _scheduler;
        private readonly LoggingDriver _logger;   

        public ConnectedSensorSyncQueueHandler(AppSettings settings, IHttpClientFactory factory, IScheduler scheduler)
        {
            _settings = settings;
            // The named "DefaultClient" is used, so its timeout and other settings come from
            // wherever that name is registered with the factory.
            _httpClient = factory.CreateClient("DefaultClient");
            _logger = new LoggingDriver(settings);      
        }     

        /// <summary>
        /// Handles a single message only by writing its Id to the console; nothing is posted and no
        /// row changes.
        /// </summary>
        public async Task ProcessQueueAsync(MessageQueueVM messageQueueVM)
        {
            Console.WriteLine($"Processing single DeviceActivationSyncInfo for MessageId: {messageQueueVM.Id}");
            await Task.CompletedTask;
        }

        public async Task ProcessQueuesInBulkAsync(List<MessageQueueVM> messageQueueVMs)
        {
            // A null or empty list returns before any request or database work, so no row is
            // touched.
            if (messageQueueVMs == null || messageQueueVMs.Count == 0)
            {
                Console.WriteLine("No messages to process.");
                return;
            }

            // The Details of every message are sent together, and all of them are marked with the
            // same outcome.
            var results = messageQueueVMs.Select(x => x.Details).Where(x => x != null);
            // Holds the elements of every Details array; two messages whose Details hold 2 and 3
            // elements give one posted array of 5.
            List<dynamic> queueRequests = new();

            // A null Details adds nothing, so with none an empty JSON array "[]" is still posted.
            foreach (var result in results)
            {
                // Deserialize the Details property into a list of objects
                queueRequests.AddRange(JsonConvert.DeserializeObject<List<dynamic>>(result) ?? new List<dynamic>());
            }

            try
            {
                // Prepare the HTTP request
                var content = new StringContent(JsonConvert.SerializeObject(queueRequests), System.Text.Encoding.UTF8, "application/json");
                // CentralServerURL is joined straight to the path, so the setting must end with
                // '/' for the address to form.
                var serverUrl = $"{_settings.CentralServerURL}DataManagerExternal/SyncConnectedSensorAsync?ServerGuid={_settings.ServerGuid}";
                var response = await _httpClient.PostAsync(serverUrl, content);

                // Any 2xx status counts as success. Other statuses take the Failed branch, while
                // network errors or timeouts throw into the catch.
                if (response.IsSuccessStatusCode)
                {
                    // Update the status to "Done" in the database
                    using (var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB))
                    {
                        await conn.OpenAsync();
                        // Selecting TelvodexExternal here means the connection string's default
                        // database does not decide where MessageQueues is found.
                        await conn.ChangeDatabaseAsync("TelvodexExternal");
                        // All row updates share this transaction; leaving the using block without
                        // a commit rolls them back.
                        using (var transaction = await conn.BeginTransactionAsync())
                        {
                            const string query = @"
                UPDATE MessageQueues 
                SET Status = @Status, UpdatedUtcDateTime = @UpdatedUtcDateTime 
                WHERE Id = @Id;";
                            using (var cmd = new MySqlCommand(query, conn, transaction))
                            {
                                // Parameters are declared once and only their values change per
                                // row, so one command serves the whole batch.
                                cmd.Parameters.Add("@Status", MySqlDbType.VarChar);
                                cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.DateTime);
                                cmd.Parameters.Add("@Id", MySqlDbType.Int32);

                                foreach (var item in messageQueueVMs)
                                {
                                    cmd.Parameters["@Status"].Value = "Done";
                                    // Each row gets its own UtcNow, so timestamps within one batch
                                    // can differ slightly.
                                    cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;
                                    // Every message is marked, including those whose Details was
                                    // null and added nothing to the body.
                                    cmd.Parameters["@Id"].Value = item.Id;
                                    await cmd.ExecuteNonQueryAsync();
                                }

                                // Commit runs only after the last row; an exception from any
                                // update skips it and ends in the catch.
                                await transaction.CommitAsync();
                                Console.WriteLine("Successfully updated MessageQueues status to 'Done'.");
                                await _logger.LogSuccessAsync("Done ConnectedSensorSyncInfoJob ProcessQueuesInBulkAsync", JsonConvert.SerializeObject(messageQueueVMs, Formatting.Indented));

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
                            // RetryCount is raised in SQL from its stored value, so each failed
                            // batch adds one to every row in it; 2 becomes 3.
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
                                // Only the status's ReasonPhrase is logged, not the response body.
                                await _logger.LogErrorAsync("ProcessQueuesInBulkAsync", "Error processing message queue: " + response.ReasonPhrase);

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the post, the database or the success logger end here and are not
                // rethrown. If the commit was not reached, rows keep their earlier status and
                // RetryCount.
                Console.WriteLine($"Error processing bulk queue: {ex}");
                await _logger.LogErrorAsync("ProcessQueuesInBulkAsync", ex.Message);
            }

        }       

    }
}
