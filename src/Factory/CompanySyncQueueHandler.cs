/*
 * Sends queued company-sync messages as one batch to the central server's SyncCompanyInfo endpoint
 * and writes each message's outcome back to MessageQueues in MariaDB. The steps match the branch
 * handler, with a different endpoint and different log text. ProcessQueuesInBulkAsync concatenates
 * the arrays in the messages' Details and posts them with ServerGuid in the query. It then updates
 * every message in one transaction: Done after a success status, or Failed with RetryCount
 * incremented otherwise. ProcessQueueAsync sends nothing; it only prints the id.
 */
using System.Text;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Quartz;
using SuperbugV2.Driver;
using SuperbugV2.ViewModel;

namespace SuperbugV2.Factory
{
    public class CompanySyncQueueHandler : IQueueHandler
    {
        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient;
        private readonly IScheduler _scheduler;
        private readonly LoggingDriver _logger;

        public CompanySyncQueueHandler(AppSettings settings, IHttpClientFactory factory, IScheduler scheduler)
        {
            _settings = settings;
            _httpClient = factory.CreateClient("DefaultClient");
            _scheduler = scheduler;
            _logger = new LoggingDriver(settings);
        }

        public async Task ProcessQueueAsync(MessageQueueVM messageQueueVM)
        {
            Console.WriteLine($"Processing single CompanySyncInfo for MessageId: {messageQueueVM.Id}");
            await Task.CompletedTask;
        }

        /// <summary>
        /// A null or empty list returns at once, with no HTTP call and no database access.
        /// </summary>
        public async Task ProcessQueuesInBulkAsync(List<MessageQueueVM> messageQueueVMs)
        {
            if (messageQueueVMs == null || messageQueueVMs.Count == 0)
            {
                Console.WriteLine("No messages to process.");
                return;
            }

            // Extract Details and deserialize into a list
            var detailsList = messageQueueVMs.Select(x => x.Details).Where(x => x != null);

            // Three messages whose Details are [1], null and [2,3] yield [1,2,3]. A Details that
            // fails to parse as a JSON array throws here, outside the try, and leaves all rows
            // untouched.
            List<object> companySyncInfoList = new List<object>();
            // The body joins the Details of every message; a null Details adds nothing, so a batch
            // with none posts an empty JSON array.
            foreach (var details in detailsList) companySyncInfoList.AddRange(JsonConvert.DeserializeObject<List<object>>(details) ?? new List<object>());

            try
            {
                var jsonContent = new StringContent(JsonConvert.SerializeObject(companySyncInfoList), Encoding.UTF8,
                    "application/json");
                string apiUrl = _settings.CentralServerURL + "DataManagerExternal/SyncCompanyInfo" +
                                $"?ServerGuid={_settings.ServerGuid}";
                // Success is judged only by the status code; the response body is not read.
                var response = await _httpClient.PostAsync(apiUrl, jsonContent);

                if (response.IsSuccessStatusCode)
                {
                    await using var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
                    {
                        await conn.OpenAsync();
                        await conn.ChangeDatabaseAsync("TelvodexExternal");
                        
                        // The per-message updates share this transaction, so at commit either
                        // every row becomes Done, or, if an update throws, none do and the catch
                        // logs the error.
                        await using var transaction = await conn.BeginTransactionAsync();

                        string updateQuery = @"
                UPDATE MessageQueues 
                SET Status = @Status, UpdatedUtcDateTime = @UpdatedUtcDateTime 
                WHERE Id = @Id;";

                        await using var cmd = new MySqlCommand(updateQuery, conn, transaction);

                        cmd.Parameters.Add("@Status", MySqlDbType.VarChar);
                        cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.Datetime);
                        cmd.Parameters.Add("@Id", MySqlDbType.Int32);

                        // Every message in the batch is marked, including those whose Details was
                        // null and added nothing to the body.
                        foreach (var vm in messageQueueVMs)
                        {
                            cmd.Parameters["@Status"].Value = "Done";
                            cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;
                            cmd.Parameters["@Id"].Value = vm.Id;
                            await cmd.ExecuteNonQueryAsync();
                        }

                        await transaction.CommitAsync();
                        Console.WriteLine("Successfully updated MessageQueues status to 'Done'.");
                        // The success log carries the full batch, serialized with indentation, as
                        // its detail.
                        await _logger.LogSuccessAsync("Done CompanySyncInfoJob ProcessQueuesInBulkAsync",
                            JsonConvert.SerializeObject(messageQueueVMs, Formatting.Indented));
                        return;
                    }
                }

                // This path runs only for a non-success status; an exception skips it, so
                // RetryCount grows only on an HTTP-level failure.
                await using var connUd = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
                {
                    await connUd.OpenAsync();
                    await connUd.ChangeDatabaseAsync("TelvodexExternal");
                    
                    await using var transaction = await connUd.BeginTransactionAsync();

                    string failedUpdateQuery = @"
                UPDATE MessageQueues 
                SET Status = @Status, RetryCount = RetryCount + 1, UpdatedUtcDateTime = @UpdatedUtcDateTime 
                WHERE Id = @Id;";

                    await using var cmd = new MySqlCommand(failedUpdateQuery, connUd, transaction);

                    cmd.Parameters.Add("@Status", MySqlDbType.VarChar);
                    cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.Datetime);
                    cmd.Parameters.Add("@Id", MySqlDbType.Int32);

                    foreach (var vm in messageQueueVMs)
                    {
                        // For example, a message with RetryCount 2 that fails again is stored with
                        // RetryCount 3 and status Failed.
                        cmd.Parameters["@Status"].Value = "Failed";
                        cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;
                        cmd.Parameters["@Id"].Value = vm.Id;
                        await cmd.ExecuteNonQueryAsync();
                    }

                    await transaction.CommitAsync();
                    Console.WriteLine("MessageQueues status updated to 'Failed' and RetryCount incremented.");
                    await _logger.LogErrorAsync("ProcessQueuesInBulkAsync",
                        "Error processing message queue: " + response.ReasonPhrase);
                }
            }
            catch (Exception e)
            {
                // The console gets the full exception text, while the logger receives only its
                // message.
                Console.WriteLine($"Error processing bulk queue: {e}");
                await _logger.LogErrorAsync("ProcessQueuesInBulkAsync", e.Message);
            }
        }
    }
}
