/*
 * Drains a batch of queued job-configuration messages. Each message's Details holds a JSON list of
 * jobs, each job carries a list of threshold settings, and each job goes by its Action to one of
 * two workers. Create, Update and Delete write per-entity threshold rows in the client MariaDB;
 * Enable and Disable add or remove the entity in data-scaling rules in a SQL Server Rules table,
 * or create a rule through an HTTP API. Both workers retry up to MaxRetry, waiting per
 * RetryAutoRecovery, and report each job's status to a central endpoint through
 * CSCUpdateJobStatusAsync. Each worker appends a JobId/Success entry to a shared list, and that
 * list decides whether every message in the batch is marked Done or Failed in one transaction.
 */
using System.Data.SqlClient;
using System.Text;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Quartz;
using SuperbugV2.Driver;
using SuperbugV2.Enum;
using SuperbugV2.ViewModel;

namespace SuperbugV2.Factory
{
    /// <summary>
    /// All per-batch state lives in locals of the methods below; the fields only hold services set
    /// once in the constructor.
    /// </summary>
    public class JobConfigurationSyncQueueHandler : IQueueHandler
    {
        /// <summary>
        /// Supplies the connection strings, ServerGuid, and the base URLs for the rule API and the
        /// job-status endpoint.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// One client shared by rule creation and status reporting; each request passes a full URL
        /// built from a base URL in settings.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IScheduler _scheduler;
        /// <summary>
        /// Receives success and error entries alongside the console output.
        /// </summary>
        private readonly LoggingDriver _logger;

        public JobConfigurationSyncQueueHandler(AppSettings settings, IHttpClientFactory factory, IScheduler scheduler)
        {
            _settings = settings;
            // The client comes from the factory under the name DefaultClient, so any handlers or
            // defaults registered for that name apply to every HTTP call made below.
            _httpClient = factory.CreateClient("DefaultClient");
            _scheduler = scheduler;
            _logger = new LoggingDriver(settings);
        }

        /// <summary>
        /// Only writes the message id to the console and returns; no job is deserialized or run
        /// here, as the job work lives in ProcessQueuesInBulkAsync.
        /// </summary>
        public async Task ProcessQueueAsync(MessageQueueVM messageQueueVM)
        {
            // Process a single JobConfigurationSyncInfo item
            Console.WriteLine($"Processing single JobConfigurationSyncInfo for MessageId: {messageQueueVM.Id}");

            // Awaiting a completed task keeps the async signature without doing any asynchronous
            // work.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Runs every job from every message in order, one at a time, then settles the status of
        /// all messages together: Done when each job that reached a worker succeeded, otherwise
        /// Failed with RetryCount incremented. Work a worker has already committed stays committed
        /// when the batch is marked Failed, since the workers write through their own connections.
        /// </summary>
        public async Task ProcessQueuesInBulkAsync(List<MessageQueueVM>? messageQueueVMs)
        {
            // Process multiple JobConfigurationSyncInfo items in one go (e.g., via API or bulk DB insert)
            if (messageQueueVMs == null || messageQueueVMs.Count == 0)
            {
                // A null or empty batch returns before any database or HTTP call.
                Console.WriteLine("No messages to process.");
                return;
            }

            // Take the payloads of every message
            var jsonPayloads = messageQueueVMs.Select(x => x.Details).Where(x => x != null).ToList();
            // When no message carries Details, the whole block below is skipped and the messages
            // keep their current status in MessageQueues.
            string serverGuid = "";
            List<ScalingThresholdJobVM> jobList = new List<ScalingThresholdJobVM>();
            bool allJobsSuccess = false;
            if (jsonPayloads.Any())
            {
                // Deserialize the payloads into ScalingThresholdJobVM
                serverGuid = _settings.ServerGuid;
                // The jobs of every payload are joined; a JSON "null" payload adds none.
                jobList = jsonPayloads.SelectMany(x => JsonConvert.DeserializeObject<List<ScalingThresholdJobVM>>(x) ?? new List<ScalingThresholdJobVM>()).ToList();
                // Shared result list: each worker call appends one {JobId, Success} entry and
                // returns the same list, so after the loop it holds one entry per job whose Action
                // matched a case.
                List<Dictionary<string, object>> jobIds = new List<Dictionary<string, object>>();
                if (jobList != null)
                {
                    // Jobs that arrive without PayloadVm but with a Payload string get it parsed
                    // here, before any threshold record is built; a PayloadVm already present is
                    // kept as it is.
                    foreach (var job in jobList)
                    {
                        if (job.PayloadVm == null && !string.IsNullOrEmpty(job.Payload))
                        {
                            // Payload must be a JSON array of ScalingThresholdVM; malformed JSON
                            // throws here, outside any try in this method, so the exception
                            // reaches the caller before any job runs.
                            job.PayloadVm = JsonConvert.DeserializeObject<List<ScalingThresholdVM>>(job.Payload);
                        }
                    }

                    // Process each ScalingThresholdJobVM in the list
                    if (serverGuid != null && jobList != null)
                    {
                        // Jobs run strictly one after another; each awaits its worker, including
                        // any retry delays, before the next job starts.
                        foreach (var job in jobList)
                        {
                            // Process each threshold in the job
                            List<ScalingThresholdInfoVM> thresholdList = new List<ScalingThresholdInfoVM>();
                            // The job-level fields are copied onto every threshold record, which
                            // is what lets the workers read JobId, RetryCount and MaxRetry from
                            // the first record of the list.
                            var jobId = job.Id;
                            var jobType = job.Type;
                            var action = job.Action;
                            var companyId = job.CompanyId;
                            var entityType = job.EntityType;
                            var entityId = job.EntityId;
                            var retryCount = job.RetryCount;
                            var maxRetry = job.MaxRetry;
                            var includeInReporting = job.IncludeInReporting;
                            // A job with no payload yields an empty threshold list; the worker
                            // then sees JobId, RetryCount and MaxRetry at their defaults of 0,
                            // skips its retry loop and records an entry with JobId 0 and Success
                            // false, which fails the batch.
                            List<ScalingThresholdVM> payload = job.PayloadVm ?? new List<ScalingThresholdVM>();
                            foreach (var item in payload)
                            {
                                // One record per payload item, each tagged with this server's
                                // ServerGuid from settings.
                                var threshold = new ScalingThresholdInfoVM
                                {
                                    JobId = jobId,
                                    JobType = jobType,
                                    Action = action,
                                    ServerGuid = serverGuid,
                                    CompanyId = companyId,
                                    EntityType = entityType,
                                    EntityId = entityId,
                                    Data = new ScalingThresholdVM
                                    {
                                        ThresholdId = item.ThresholdId,
                                        Value = item.Value,
                                        Value2 = item.Value2,
                                        Metric = item.Metric,
                                        Method = item.Method,
                                        Cron = item.Cron
                                    },
                                    RetryCount = retryCount,
                                    MaxRetry = maxRetry,
                                    IncludeInReporting = includeInReporting
                                };
                                thresholdList.Add(threshold);
                            }

                            // Update to Triggered
                            await CSCUpdateJobStatusAsync(jobId, ConfigurationJobStatusEnum.Triggered.ToString(), null, null);
                            // Action is compared case-sensitively, so e.g. "create" matches no
                            // case: the job is still reported Triggered but adds no jobIds entry
                            // and has no effect on the batch outcome.
                            switch (action)
                            {
                                case "Create":
                                    // Create, Update and Delete share one worker, which picks
                                    // insert, update or delete per threshold from the threshold's
                                    // Action and whether a row already exists.
                                    jobIds = await ProcessEntityThresholdQueuesInBulkAsync(thresholdList, jobIds);
                                    break;

                                case "Update":
                                    jobIds = await ProcessEntityThresholdQueuesInBulkAsync(thresholdList, jobIds);
                                    break;

                                case "Delete":
                                    jobIds = await ProcessEntityThresholdQueuesInBulkAsync(thresholdList, jobIds);
                                    break;

                                case "Enable":
                                    // Enable and Disable share the rule worker, which branches on
                                    // Action == "Disable" per threshold.
                                    jobIds = await ProcessScalingRuleQueuesInBulkAsync(thresholdList, jobIds);
                                    break;

                                case "Disable":
                                    jobIds = await ProcessScalingRuleQueuesInBulkAsync(thresholdList, jobIds);
                                    break;
                            }
                        }
                        // Check if all Jobs success
                        allJobsSuccess = jobIds.All(x => x.ContainsKey("Success") && (bool)x["Success"] == true);
                        // The jobs that failed, reported below when the batch fails. jobIds only
                        // gets an entry from the switch cases, so a job list that is empty, or
                        // whose actions are all outside Create/Update/Delete/Enable/Disable, leaves
                        // it empty and the batch Done.
                        var failedJobIds = jobIds.Where(x => !(bool)x["Success"]).Select(x => (long)x["JobId"]).ToList();
                        // The try covers only the MessageQueues status writes and the failure
                        // reports; an exception thrown earlier inside a worker is not caught here.
                        try
                        {
                            // Open the connection and start a transaction
                            if (allJobsSuccess)
                            {
                                // MariaDB holds the queue table, apart from ClientMariaDB used for
                                // threshold rows and RccpDB used for rules.
                                using (var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB))
                                {
                                    await conn.OpenAsync();
                                    // MessageQueues lives in the TelvodexExternal schema, so the
                                    // database is switched explicitly after opening.
                                    await conn.ChangeDatabaseAsync("TelvodexExternal");

                                    // One transaction per batch: every message row is updated and
                                    // then committed together, so an error partway leaves none of
                                    // them marked Done.
                                    using (var transaction = await conn.BeginTransactionAsync())
                                    {
                                        // Update the status of all messages to "Done"
                                        var updateMessageStatus = @"
                                UPDATE MessageQueues 
                                SET Status = @Status, UpdatedUtcDateTime = @UpdatedUtcDateTime 
                                WHERE Id = @Id;";

                                        // The command is prepared once with typed parameters and
                                        // reused, with only the values changed for each message.
                                        using (var cmd = new MySqlCommand(updateMessageStatus, conn, transaction))
                                        {
                                            // Add parameters to the command
                                            cmd.Parameters.Add("@Status", MySqlDbType.Text);
                                            cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.DateTime);
                                            cmd.Parameters.Add("@Id", MySqlDbType.Int64);

                                            // Loop through the list of messages and update each one
                                            foreach (var messageQueueVM in messageQueueVMs)
                                            {
                                                cmd.Parameters["@Status"].Value = "Done";
                                                // Each row gets its own UTC timestamp taken as it is
                                                // written, so rows in one batch may differ slightly.
                                                cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;
                                                // If no row has this Id the UPDATE matches nothing
                                                // and raises no error.
                                                cmd.Parameters["@Id"].Value = messageQueueVM.Id;

                                                // Execute the command to update the message status
                                                await cmd.ExecuteNonQueryAsync();
                                            }

                                            // Commit the transaction after updating all messages
                                            await transaction.CommitAsync();

                                            Console.WriteLine("Successfully updated MessageQueues status to 'Done'.");
                                            // The success log records the whole batch as indented
                                            // JSON.
                                            await _logger.LogSuccessAsync("Done JobConfigurationSyncInfoJob ProcessQueuesInBulkAsync", JsonConvert.SerializeObject(messageQueueVMs, Formatting.Indented));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Same connection and schema switch as the Done branch; only the
                                // SQL and the status value differ.
                                using (var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB))
                                {
                                    await conn.OpenAsync();
                                    await conn.ChangeDatabaseAsync("TelvodexExternal");

                                    // Every message in the batch is marked Failed, including those
                                    // whose own jobs succeeded, and its RetryCount column rises by
                                    // one per failed batch, e.g. 0 to 1.
                                    using (var transaction = await conn.BeginTransactionAsync())
                                    {
                                        // Update the status of all messages to "Failed"
                                        var updateMessageStatus = @"
                                UPDATE MessageQueues 
                                SET Status = @Status, RetryCount = RetryCount + 1, UpdatedUtcDateTime = @UpdatedUtcDateTime 
                                WHERE Id = @Id;";

                                        using (var cmd = new MySqlCommand(updateMessageStatus, conn, transaction))
                                        {
                                            // Add parameters to the command
                                            cmd.Parameters.Add("@Status", MySqlDbType.Text);
                                            cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.DateTime);
                                            cmd.Parameters.Add("@Id", MySqlDbType.Int64);

                                            // Loop through the list of messages and update each one
                                            foreach (var messageQueueVM in messageQueueVMs)
                                            {
                                                cmd.Parameters["@Status"].Value = "Failed";
                                                cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;
                                                cmd.Parameters["@Id"].Value = messageQueueVM.Id;

                                                // Execute the command to update the message status
                                                await cmd.ExecuteNonQueryAsync();
                                            }

                                            // Commit the transaction after updating all messages
                                            await transaction.CommitAsync();

                                            Console.WriteLine("MessageQueues status updated to 'Failed' and RetryCount incremented.");
                                            // The serialized batch is used both for the error log
                                            // and as the LastError text sent for each failed job
                                            // below.
                                            string messages = JsonConvert.SerializeObject(messageQueueVMs);
                                            await _logger.LogErrorAsync("ProcessQueuesInBulkAsync", $"Error processing message queue: {messages}");
                                            // Each failed job in the batch is reported as Failed
                                            // here, with RetryCount 1.
                                            foreach (var failedJobId in failedJobIds)
                                            {
                                                // These reports are sent after the workers' own
                                                // Failed or PermanentlyFailed reports for the same
                                                // job, so the status sent last for such a job is
                                                // Failed with this batch text.
                                                await CSCUpdateJobStatusAsync(failedJobId, ConfigurationJobStatusEnum.Failed.ToString(), $"Error in ProcessQueuesInBulkAsync: {messages}", 1);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error before a commit leaves the messages' status unchanged, as
                            // the disposed transaction is not committed; it is logged to the
                            // console in full and to the logger as its message only.
                            Console.WriteLine($"Error processing bulk queue: {ex}");
                            await _logger.LogErrorAsync("ProcessQueuesInBulkAsync", ex.Message);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Applies each threshold of one job to the entity_threshold table: an existing row for the
        /// EntityType, EntityId and ThresholdId is updated or deleted, and a missing one is
        /// inserted unless the action is Delete. A pass that fails on any threshold is repeated in
        /// full until every threshold succeeds or retryCount reaches maxRetry, and one {JobId,
        /// Success} entry is appended to jobIds at the end.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> ProcessEntityThresholdQueuesInBulkAsync(List<ScalingThresholdInfoVM> thresholdList, List<Dictionary<string, object>> jobIds)
        {
            // status
            var jobId = thresholdList.Select(x => x.JobId).FirstOrDefault();
            // Read from the first record, as every record of a job carries the same values.
            var retryCount = thresholdList.Select(x => x.RetryCount).FirstOrDefault();
            var maxRetry = thresholdList.Select(x => x.MaxRetry).FirstOrDefault();
            // Per-pass results, one entry per threshold; replaced before each retry so a pass is
            // judged only on its own outcomes.
            List<Dictionary<string, object>> thresStatus = new List<Dictionary<string, object>>();
            bool finalSuccess = false;
            string updateJobStatus = "";
            // errorMsg stays null, so the pass-end Failed, Completed and PermanentlyFailed reports
            // carry no error text, while the report from the catch below carries the exception.
            string errorMsg = null;
            bool existThreshold = false;
            // With maxRetry 3 and a starting retryCount 0: a pass with one failing threshold
            // raises retryCount to 1 and waits 0 s; a second failure raises it to 2 and waits 30
            // s; a third raises it to 3, which ends the loop with PermanentlyFailed. A starting
            // retryCount already at or above maxRetry skips the loop and records the job as failed
            // without any write.
            while (!finalSuccess && retryCount < maxRetry)
            {
                // Each pass reruns every threshold, including those that already succeeded; a
                // retried insert then finds its row and becomes an update.
                foreach (var thres in thresholdList)
                {
                    existThreshold = false;
                    // Only the latest row by LastUpdatedUtcDateTime is read, and it merely decides
                    // whether a row exists.
                    string query = @"
                        SELECT * FROM threshold.entity_threshold -- maria.threshold.entity_threshold
                        WHERE EntityType = @EntityType
                        AND EntityId = @EntityId
                        AND ThresholdId = @ThresholdId
                        ORDER BY LastUpdatedUtcDateTime DESC
                        LIMIT 1";
                    // The lookup uses its own connection, opened outside the try below, so a
                    // failure to connect or query here is not retried and propagates out of the
                    // method.
                    using (var conn = new MySqlConnection(_settings.ConnectionStrings.ClientMariaDB))
                    {
                        await conn.OpenAsync();
                        await conn.ChangeDatabaseAsync("threshold");
                        using var cmd = new MySqlCommand(query, conn);
                        cmd.Parameters.AddWithValue("@EntityType", thres.EntityType);
                        cmd.Parameters.AddWithValue("@EntityId", thres.EntityId);
                        // ThresholdId comes from the threshold Data, while EntityType and EntityId
                        // come from the job.
                        cmd.Parameters.AddWithValue("@ThresholdId", thres.Data.ThresholdId);
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // The row is copied column by column into a dictionary, with
                                // database nulls as null, only to test for a non-null Id column.
                                var readThreshold = new Dictionary<string, dynamic>();
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    string columnName = reader.GetName(i);
                                    object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                    readThreshold[columnName] = value;
                                }
                                // A row whose Id column is missing or null does not count as
                                // existing.
                                if (readThreshold.ContainsKey("Id") && readThreshold["Id"] != null)
                                {
                                    existThreshold = true;
                                }
                            }
                            await reader.CloseAsync();

                            bool thresSuccess = false;
                            // The timestamp is bound as text with millisecond precision and shared
                            // by the UPDATE and INSERT forms.
                            string now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
                            string updateQuery = "";
                            // Deleting a row that does not exist leaves updateQuery empty. Nothing
                            // is then executed, and the threshold counts as done.
                            if (thres.Action == "Delete")
                            {
                                // Delete removes every row matching the three keys, not only the
                                // latest one read above.
                                if (existThreshold)
                                {
                                    updateQuery = @"
                                DELETE FROM threshold.entity_threshold
                                WHERE EntityType = @EntityType
                                AND EntityId = @EntityId
                                AND ThresholdId = @ThresholdId
                                ";
                                }
                            }
                            else
                            {
                                // For Create and Update alike, an existing row is updated in place
                                // and a missing one is inserted.
                                if (existThreshold)
                                {
                                    string updateValue = @"
                                Value = @Value, LastUpdatedUtcDateTime = @Now ";
                                    // When Value2 is null the SET list omits it, so the row keeps
                                    // its stored Value2 rather than having it cleared.
                                    if (thres.Data.Value2 != null)
                                    {
                                        updateValue += ", Value2 = @Value2 ";
                                    }
                                    // The UPDATE touches every row with the three keys and sets
                                    // Value and LastUpdatedUtcDateTime.
                                    updateQuery = $@"
                                UPDATE threshold.entity_threshold
                                SET {updateValue}
                                WHERE EntityType = @EntityType
                                AND EntityId = @EntityId
                                AND ThresholdId = @ThresholdId
                                ";
                                }
                                else
                                {
                                    // The insert writes NULL for Value2 when the threshold has
                                    // none; CompanyId and IncludeInReporting are set only on
                                    // insert and are left as they are by the UPDATE form.
                                    string insertValue = "(@EntityType, @EntityId, @ThresholdId, @Value, @Now, NULL, @CompanyId, @IncludeInReporting)";
                                    if (thres.Data.Value2 != null)
                                    {
                                        insertValue = "(@EntityType, @EntityId, @ThresholdId, @Value, @Now, @Value2, @CompanyId, @IncludeInReporting)";
                                    }
                                    updateQuery = @"
                                INSERT INTO threshold.entity_threshold 
                                (EntityType, EntityId, ThresholdId, Value, LastUpdatedUtcDateTime, Value2, CompanyId, IncludeInReporting)
                                VALUES " + insertValue + @"
                                ";
                                }
                            }

                            try
                            {
                                // Each threshold's write has its own connection and transaction,
                                // so thresholds commit one at a time and a later failure does not
                                // undo an earlier one.
                                using (var connUpdate = new MySqlConnection(_settings.ConnectionStrings.ClientMariaDB))
                                {
                                    await connUpdate.OpenAsync();
                                    using (var transactionUpdate = await connUpdate.BeginTransactionAsync())
                                    {
                                        using (var cmdUpdate = new MySqlCommand(updateQuery, connUpdate, transactionUpdate))
                                        {
                                            cmdUpdate.Parameters.AddWithValue("@EntityType", thres.EntityType);
                                            cmdUpdate.Parameters.AddWithValue("@EntityId", thres.EntityId);
                                            cmdUpdate.Parameters.AddWithValue("@ThresholdId", thres.Data.ThresholdId);
                                            cmdUpdate.Parameters.AddWithValue("@Value", thres.Data.Value);
                                            cmdUpdate.Parameters.AddWithValue("@Value2", thres.Data.Value2);
                                            cmdUpdate.Parameters.AddWithValue("@Now", now);
                                            cmdUpdate.Parameters.AddWithValue("@CompanyId", thres.CompanyId);
                                            cmdUpdate.Parameters.AddWithValue("@IncludeInReporting", thres.IncludeInReporting);
                                            if (updateQuery != "") await cmdUpdate.ExecuteNonQueryAsync();
                                            await transactionUpdate.CommitAsync();
                                            Console.WriteLine("Successfully update entity threshold");
                                            // Set only after the commit returns, so an exception
                                            // while opening, executing or committing leaves the
                                            // threshold marked failed.
                                            thresSuccess = true;
                                        }
                                    }
                                }
                            }
                            catch (Exception innerEx)
                            {
                                // The full exception goes to the console and to the LastError of
                                // the Failed report, while the log gets only its message.
                                string exMsg = $"Error inserting into EntityThreshold: {innerEx}";
                                Console.WriteLine(exMsg);
                                await _logger.LogErrorAsync("Insert into EntityThreshold", innerEx.Message);
                                thresSuccess = false;
                                updateJobStatus = ConfigurationJobStatusEnum.Failed.ToString();
                                // retryCount rises once per failing threshold, so two failures in
                                // one pass use up two attempts, e.g. 0 to 2.
                                retryCount = retryCount + 1;
                                if (updateJobStatus != "")
                                {
                                    // This report carries the exception text and the new
                                    // retryCount; the pass-end report below follows with errorMsg
                                    // null.
                                    await CSCUpdateJobStatusAsync(jobId, updateJobStatus, exMsg, retryCount);
                                }
                            }
                            // Successes and failures are both recorded, so a pass fails if any
                            // entry is false.
                            thresStatus.Add(new Dictionary<string, object>
                            {
                                { "ThresholdId", thres.Data.ThresholdId },
                                { "Success", thresSuccess }
                            });
                        }
                    }
                }
                // ✅ Check if all jobs were successful
                finalSuccess = thresStatus.All(x => x.ContainsKey("Success") && (bool)x["Success"] == true);
                if (finalSuccess)
                {
                    updateJobStatus = ConfigurationJobStatusEnum.Completed.ToString();
                    // Reported with the retryCount reached, e.g. 1 if one earlier pass failed.
                    await CSCUpdateJobStatusAsync(jobId, updateJobStatus, errorMsg, retryCount);
                    break;
                }
                else
                {
                    // Failed is reported once per failing pass, on top of the per-threshold
                    // reports from the catch.
                    updateJobStatus = ConfigurationJobStatusEnum.Failed.ToString();
                    await CSCUpdateJobStatusAsync(jobId, updateJobStatus, errorMsg, retryCount);
                    // retryCount was already raised in the catch during this pass, so this
                    // compares the updated count.
                    if (retryCount < maxRetry)
                    {
                        thresStatus = new List<Dictionary<string, object>>();
                        // The updated count picks the wait, e.g. 2 gives 30 s; since every call up
                        // the chain is awaited, the wait also holds up later jobs and the batch
                        // status write.
                        int delaySeconds = RetryAutoRecovery(retryCount);
                        Console.WriteLine($"Retry attempt {retryCount}, waiting {delaySeconds} seconds...");
                        await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
                    }
                    else
                    {
                        // Sent right after the Failed report above, so the job receives two status
                        // updates for its last pass.
                        updateJobStatus = ConfigurationJobStatusEnum.PermanentlyFailed.ToString();
                        await CSCUpdateJobStatusAsync(jobId, updateJobStatus, errorMsg, retryCount);
                        break;
                    }
                }
            }
            // The entry uses the job id from the first record, or 0 for an empty list; Success is
            // the last pass's outcome, false if the loop never ran.
            jobIds.Add(new Dictionary<string, object>
            {
                { "JobId", jobId },
                { "Success", finalSuccess }
            });
            // The same list instance is returned, so the caller's reassignment keeps one growing
            // list.
            return jobIds;
        }
        /// <summary>
        /// Adds or removes the job's entity in an existing data-scaling rule for the metric
        /// (RuleType 1253), or creates a rule through the API when none matches. Every threshold is
        /// handled in turn; a failed one ends the attempt, and the next attempt starts again from
        /// the first.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> ProcessScalingRuleQueuesInBulkAsync(List<ScalingThresholdInfoVM> thresholdList, List<Dictionary<string, object>> jobIds)
        {
            // status
            var jobId = thresholdList.Select(x => x.JobId).FirstOrDefault();
            // As in the threshold worker, the job values come from the first record, and an empty
            // list skips the loop and records a failure.
            var retryCount = thresholdList.Select(x => x.RetryCount).FirstOrDefault();
            var maxRetry = thresholdList.Select(x => x.MaxRetry).FirstOrDefault();
            bool finalSuccess = false;
            string updateJobStatus = "";
            string errorMsg = null;
            // This list lives for the whole call and is never cleared, so rows read for earlier
            // thresholds and attempts stay in it; the metric filter below still keeps only rules
            // naming the current metric.
            List<Rules> existingMetricRules = new List<Rules>();
            List<Dictionary<string, dynamic>> existingScalingRules = new List<Dictionary<string, dynamic>>();
            // ruleToUpdate starts as an empty Rules and keeps its last assignment across
            // thresholds and attempts; the UPDATE below writes whatever it holds at that point.
            var ruleToUpdate = new Rules();
            // Unlike the threshold worker, a failure ends the pass at once, after the wait, and
            // the next pass starts again from the first threshold; retryCount rises by one per
            // failure.
            while (!finalSuccess && retryCount < maxRetry)
            {
                foreach (var thres in thresholdList)
                {
                    // TOP 1 returns at most the oldest matching rule per query; the LIKE pattern
                    // is a loose text match on Params, narrowed below to an exact metric in the
                    // parsed JSON.
                    string query = @"
                        SELECT TOP 1 * FROM Rules
                        WHERE RuleType = 1253
                        AND CompanyId = @CompanyId
                        AND Params LIKE @Metric
                        ORDER BY CreatedUtcDateTime ASC";
                    bool queryFailed = false;
                    try
                    {
                        using (var conn = new SqlConnection(_settings.ConnectionStrings.RccpDB))
                        {
                            await conn.OpenAsync();
                            using var cmd = new SqlCommand(query, conn);
                            cmd.Parameters.AddWithValue("@CompanyId", thres.CompanyId);
                            // For a metric cpu the pattern is %cpu%, which also matches Params
                            // mentioning e.g. cpu_load; such a rule is then dropped by the exact
                            // filter unless its metrics list holds cpu itself.
                            cmd.Parameters.AddWithValue("@Metric", $"%{thres.Data.Metric}%");

                            using (var reader = await cmd.ExecuteReaderAsync())
                            {
                                while (await reader.ReadAsync())
                                {
                                    var readRule = new Dictionary<string, dynamic>();
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        string columnName = reader.GetName(i);
                                        object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                        readRule[columnName] = value;
                                    }
                                    // GetInt64, GetInt32, GetBoolean and GetDateTime throw on NULL
                                    // in those columns, which the catch below turns into a failed
                                    // attempt.
                                    existingMetricRules.Add(new Rules
                                    {
                                        Id = reader.GetInt64(reader.GetOrdinal("ID")),
                                        Name = reader["Name"] as string,
                                        RuleType = reader.GetInt32(reader.GetOrdinal("RuleType")),
                                        Params = reader["Params"] as string,
                                        IsActive = reader.GetBoolean(reader.GetOrdinal("IsActive")),
                                        CompanyId = reader.GetInt64(reader.GetOrdinal("CompanyId")),
                                        MetaData = reader["MetaData"] as string,
                                        CreatedUtcDateTime = reader.GetDateTime(reader.GetOrdinal("CreatedUtcDateTime")),
                                        CreatedByUserEmail = reader["CreatedByUserEmail"] as string,
                                        Status = reader["Status"] as string,
                                        Application = reader["Application"] as string,
                                        EntityType = reader["EntityType"] as string,
                                        EntityId = reader["EntityId"] as string,
                                        StatusLastUpdatedUtcDateTime = reader.IsDBNull(reader.GetOrdinal("StatusLastUpdatedUtcDateTime")) ? (DateTime?)null : reader.GetDateTime(reader.GetOrdinal("StatusLastUpdatedUtcDateTime")),
                                        HealthCheckStatus = reader["HealthCheckStatus"] as string,
                                        HealthCheckStatusLastUpdatedUtcDateTime = reader.IsDBNull(reader.GetOrdinal("HealthCheckStatusLastUpdatedUtcDateTime")) ? (DateTime?)null : reader.GetDateTime(reader.GetOrdinal("HealthCheckStatusLastUpdatedUtcDateTime")),
                                        LastUpdatedUtcDateTime = reader.IsDBNull(reader.GetOrdinal("LastUpdatedUtcDateTime")) ? (DateTime?)null : reader.GetDateTime(reader.GetOrdinal("LastUpdatedUtcDateTime")),
                                        Version = reader["Version"] as string
                                    });
                                    existingScalingRules.Add(readRule);
                                }
                                await reader.CloseAsync();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string exMsg = $"Error Query Rules ProcessScalingRuleQueuesInBulkAsync JobConfigurationSyncInfo Data: {ex}";
                        Console.WriteLine(exMsg);
                        await _logger.LogErrorAsync("Query Rules ProcessScalingRuleQueuesInBulkAsync JobConfigurationSyncInfo Data", ex.Message);
                        queryFailed = true;
                        finalSuccess = false;
                        updateJobStatus = ConfigurationJobStatusEnum.Failed.ToString();
                        // Counted as one used attempt; the Failed report here sends the error text
                        // but no retryCount.
                        retryCount = retryCount + 1;
                        if (updateJobStatus != "")
                        {
                            await CSCUpdateJobStatusAsync(thres.JobId, updateJobStatus, exMsg, null);
                        }
                    }
                    // ✅ Filter rules that contain the specific metric in params.action.metric
                    var existingMetricRule = existingMetricRules
                        .Where(r =>
                        {
                            // Rules with empty Params are skipped; Params that isn't valid JSON
                            // for ClientServer_DataScalingRuleParams throws here, outside any try,
                            // and ends the method with the exception.
                            if (string.IsNullOrEmpty(r.Params)) return false;
                            var parsedParams = JsonConvert.DeserializeObject<ClientServer_DataScalingRuleParams>(r.Params);
                            // Metrics are matched ignoring case, so a rule listing CPU matches a
                            // threshold metric cpu.
                            return parsedParams?.Action?.Metrics != null && parsedParams.Action.Metrics.Any(m => m.Equals(thres.Data.Metric, StringComparison.OrdinalIgnoreCase));
                        })
                        .ToList();

                    // The count is of the accumulated list, so it can include rows from earlier
                    // thresholds and attempts.
                    if (existingMetricRules.Count > 0)
                    {
                        await _logger.LogSuccessAsync("Query RCCP Rules for existing rules", $"Rows: {existingMetricRules.Count}, Query: {query}");
                    }
                    else
                    {
                        await _logger.LogErrorAsync("No rows query RCCP Rules for existing rules", $"Rows: {existingMetricRules.Count}, Query: {query}");
                    }

                    if (existingMetricRule.Any())
                    {
                        // Disable removes this entity from every matching rule that lists it;
                        // ruleToUpdate ends up as the last of those rules, so only that one is
                        // written by the UPDATE below.
                        if (thres.Action == "Disable")
                        {
                            foreach (var rule in existingMetricRule)
                            {
                                var parameters = JsonConvert.DeserializeObject<ClientServer_DataScalingRuleParams>(rule.Params);

                                if (parameters?.Action?.EntityIds != null && parameters.Action.EntityIds.Any())
                                {
                                    // Intersecting with a one-item list yields either the entity
                                    // id or nothing, so a rule without the entity is left as it
                                    // is.
                                    var idsToRemove = parameters.Action.EntityIds.Intersect(new List<string> { thres.EntityId }).ToList();

                                    if (idsToRemove.Any())
                                    {
                                        // RemoveAll drops every occurrence of the id, duplicates
                                        // included.
                                        parameters.Action.EntityIds.RemoveAll(id => idsToRemove.Contains(id));

                                        rule.Params = JsonConvert.SerializeObject(parameters);
                                        ruleToUpdate = rule;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // ✅ Extract all existing EntityIds across all matching rules
                            var allExistingIds = existingMetricRule
                                .SelectMany(r =>
                                {
                                    // Each matching rule's Params is parsed again; a null Action
                                    // or EntityIds counts as no ids.
                                    var parsedParams = JsonConvert.DeserializeObject<ClientServer_DataScalingRuleParams>(r.Params);
                                    return parsedParams?.Action?.EntityIds ?? new List<string>();
                                })
                                .ToHashSet();

                            // ✅ Get new EntityIds that are not already existing
                            var newIds = new List<string> { thres.EntityId }
                                .Where(id => !allExistingIds.Contains(id))
                                .ToList();

                            // newIds holds the entity only when no matching rule lists it yet;
                            // e.g. with rules listing A and B, entity B gives nothing to add and
                            // entity C gives [C]. When nothing is added, no rule changes, but the
                            // UPDATE below still runs with ruleToUpdate as it stands.
                            if (newIds.Any())
                            {
                                // ✅ Take the first matching rule and update it
                                var ruleProcess = existingMetricRule.First(); // Take first matching rule
                                // Only the first matching rule in the list gains the entity.
                                var parameters = JsonConvert.DeserializeObject<ClientServer_DataScalingRuleParams>(ruleProcess.Params);

                                // Action can't be null here, as the filter only kept rules with
                                // Action.Metrics present; EntityIds may still be null and is
                                // created.
                                parameters.Action.EntityIds ??= new List<string>();
                                parameters.Action.EntityIds.AddRange(newIds);
                                // Distinct also collapses duplicates already stored in the rule.
                                parameters.Action.EntityIds = parameters.Action.EntityIds.Distinct().ToList();

                                ruleProcess.Params = JsonConvert.SerializeObject(parameters);
                                ruleToUpdate = ruleProcess;
                            }
                        }

                        // ✅ Update the record in the database
                        var updateQuery = @"
                            UPDATE Rules
                            SET Params = @Params
                            WHERE ID = @ID
                        ;";

                        try
                        {
                            // The write uses its own connection and transaction on RccpDB, the
                            // same database the rules were read from.
                            using (var conn = new SqlConnection(_settings.ConnectionStrings.RccpDB))
                            {
                                await conn.OpenAsync();
                                using (var transaction = await conn.BeginTransactionAsync())
                                {
                                    // BeginTransactionAsync returns a DbTransaction, which is cast
                                    // to SqlTransaction for the SqlCommand constructor.
                                    using (var cmd = new SqlCommand(updateQuery, conn, (SqlTransaction)transaction))
                                    {
                                        cmd.Parameters.AddWithValue("@ID", ruleToUpdate.Id);
                                        // A null Params is bound as DBNull.Value, since
                                        // AddWithValue with a plain null leaves the parameter
                                        // without a value.
                                        cmd.Parameters.AddWithValue("@Params", ruleToUpdate.Params ?? (object)DBNull.Value);

                                        await cmd.ExecuteNonQueryAsync();
                                        await transaction.CommitAsync();
                                        Console.WriteLine("Done ProcessScalingRuleQueuesInBulkAsync JobConfigurationSyncInfo Data");
                                        await _logger.LogSuccessAsync("Done ProcessScalingRuleQueuesInBulkAsync JobConfigurationSyncInfo Data", JsonConvert.SerializeObject(ruleToUpdate.Params, Formatting.Indented));
                                        // Success here lets the check after the branch move on to
                                        // the next threshold or finish the job.
                                        finalSuccess = true;
                                        updateJobStatus = ConfigurationJobStatusEnum.Completed.ToString();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            string exMsg = $"Error ProcessScalingRuleQueuesInBulkAsync JobConfigurationSyncInfo Data: {ex}";
                            Console.WriteLine(exMsg);
                            await _logger.LogErrorAsync("ProcessScalingRuleQueuesInBulkAsync JobConfigurationSyncInfo Data", ex.Message);
                            finalSuccess = false;
                            updateJobStatus = ConfigurationJobStatusEnum.Failed.ToString();
                            retryCount = retryCount + 1;
                            if (updateJobStatus != "")
                            {
                                // Reported without retryCount; the pass-end report below sends the
                                // new count.
                                await CSCUpdateJobStatusAsync(thres.JobId, updateJobStatus, exMsg, null);
                            }
                        }
                    }
                    else if (!queryFailed)
                    {
                        // No matching rule exists, so a new rule is built with the metric as its
                        // name, a cron condition from the threshold, and this entity as its only
                        // id. A Disable job has nothing to remove and creates none. After a failed
                        // rules query no rule is created; the threshold fails and is retried.
                        string metric = thres.Data.Metric;
                        // The anonymous object gives the Params JSON the keys condition, action,
                        // repeat and failure; action uses
                        // ClientServer_DataScalingRuleActionParams, so its key names follow that
                        // class's serialization.
                        var actionParams = new
                        {
                            condition = new
                            {
                                type = "cron",
                                value = thres.Data.Cron,
                                enabled = true
                            },
                            action = new ClientServer_DataScalingRuleActionParams
                            {
                                Metrics = new List<string> { metric },
                                EntityType = "Site",
                                EntityIds = new List<string> { thres.EntityId },
                            },
                            repeat = new
                            {
                                count = "5",
                                delay = "300"
                            },
                            failure = new
                            {
                                type = "no_delivery",
                                parameters = new { }
                            }
                        };
                        // The rule is named after the metric and created active; its Params object
                        // is serialized as part of the request body by CreateScalingRule.
                        var createRuleVM = new CreateRuleVM
                        {
                            Name = metric,
                            CompanyId = thres.CompanyId,
                            Params = actionParams,
                            RuleType = RuleType.DataScalingRule,
                            IsActive = true,
                            CreatedByUserEmail = "scaling-rules@company.example",
                            Application = "V9Portal"
                        };
                        // The || short-circuits, so a Disable threshold never calls
                        // CreateScalingRule and counts as a success.
                        finalSuccess = thres.Action == "Disable" || await CreateScalingRule(createRuleVM, thres.JobId, retryCount);
                        if (!finalSuccess)
                        {
                            // CreateScalingRule raises only its own copy of retryCount, so the
                            // attempt is counted here.
                            retryCount = retryCount + 1;
                        }
                    }
                    if (finalSuccess)
                    {
                        // Reached on success from either the update or the create path; the next
                        // threshold is handled in turn, and the job ends Completed after the last.
                        if (thres != thresholdList.Last()) continue;
                        finalSuccess = true;
                        updateJobStatus = ConfigurationJobStatusEnum.Completed.ToString();
                        // Sent with the last record's JobId, which is the same for every record of
                        // the job.
                        await CSCUpdateJobStatusAsync(thres.JobId, updateJobStatus, errorMsg, retryCount);
                        break;
                    }
                    else
                    {
                        // Any failure ends this pass at once, so thresholds after the failing one
                        // are not tried in this attempt.
                        updateJobStatus = ConfigurationJobStatusEnum.Failed.ToString();
                        await CSCUpdateJobStatusAsync(thres.JobId, updateJobStatus, errorMsg, retryCount);
                        if (retryCount < maxRetry)
                        {
                            // With maxRetry 3 from 0: the first failure gives retryCount 1 and
                            // waits 0 s; the second gives 2 and waits 30 s; the third gives 3 and
                            // ends PermanentlyFailed. The 120 s step is only reached with a
                            // maxRetry above 3.
                            int delaySeconds = RetryAutoRecovery(retryCount);
                            Console.WriteLine($"Retry attempt {retryCount}, waiting {delaySeconds} seconds...");
                            await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
                            // The next attempt starts again from the first threshold.
                            break;
                        }
                        else
                        {
                            updateJobStatus = ConfigurationJobStatusEnum.PermanentlyFailed.ToString();
                            // Sent after the Failed report above, using the job id from the first
                            // record.
                            await CSCUpdateJobStatusAsync(jobId, updateJobStatus, errorMsg, retryCount);
                            break;
                        }
                    }
                }
            }

            // Success is true only when the last threshold of the final pass succeeded.
            jobIds.Add(new Dictionary<string, object>
            {
                { "JobId", jobId },
                { "Success", finalSuccess }
            });
            return jobIds;
        }

        /// <summary>
        /// Posts the rule to the API under _settings.DatamanURL and returns true only on a success
        /// response; failures are logged, reported to the job as Failed with the error text, and
        /// returned as false.
        /// </summary>
        public async Task<bool> CreateScalingRule(CreateRuleVM createRuleVM, long jobId, int retryCount)
        {
            bool insertSuccess = false;
            string updateJobStatus = "";
            try
            {
                // The whole CreateRuleVM, including the anonymous Params object, is sent as one
                // UTF-8 JSON body.
                var content = new StringContent(JsonConvert.SerializeObject(createRuleVM), Encoding.UTF8, "application/json");
                // The path is appended directly, so DatamanURL must end with a slash.
                var url = _settings.DatamanURL + "api/v2/RuleEngine/Rule";
                await _logger.LogErrorAsync("Dataman Api", url);
                HttpResponseMessage response = await _httpClient.PostAsync(url, content);
                // EnsureSuccessStatusCode throws on a non-success status, so that case is handled
                // by the catch below with the exception text rather than the response body.
                response.EnsureSuccessStatusCode();
                string responseData = await response.Content.ReadAsStringAsync();
                Console.WriteLine("📌 API Response: " + responseData);

                if (!response.IsSuccessStatusCode)
                {
                    string exMsg = "Error CreateScalingRule JobConfigurationSyncInfo Data: " + responseData;
                    Console.WriteLine(exMsg);
                    await _logger.LogErrorAsync("CreateScalingRule JobConfigurationSyncInfo Data", responseData);
                    insertSuccess = false;
                    updateJobStatus = ConfigurationJobStatusEnum.Failed.ToString();
                    retryCount = retryCount + 1;
                    if (updateJobStatus != "")
                    {
                        await CSCUpdateJobStatusAsync(jobId, updateJobStatus, exMsg, null);
                    }
                }
                else
                {
                    Console.WriteLine("Done CreateScalingRule JobConfigurationSyncInfo Data");
                    await _logger.LogSuccessAsync("Done CreateScalingRule JobConfigurationSyncInfo Data", JsonConvert.SerializeObject(createRuleVM.Params, Formatting.Indented));
                    insertSuccess = true;
                    updateJobStatus = ConfigurationJobStatusEnum.Completed.ToString();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error calling Dataman Rule Api: {ex}");
                await _logger.LogErrorAsync("Call Dataman Rule Api", ex.Message);
                insertSuccess = false;
                updateJobStatus = ConfigurationJobStatusEnum.Failed.ToString();
                retryCount = retryCount + 1;
                if (updateJobStatus != "")
                {
                    // LastError here is the full exception text, and no retryCount is sent.
                    await CSCUpdateJobStatusAsync(jobId, updateJobStatus, $"{ex}", null);
                }
            }
            return insertSuccess;
        }
        /// <summary>
        /// Sends one status entry for the job to the UpdateJobStatus endpoint and returns true only
        /// when the response body reports Status 200; a non-success HTTP status, another body
        /// status, an unreadable body or a network error gives false. Callers in this class await
        /// it without checking the result, so a lost report never stops job processing.
        /// </summary>
        public async Task<bool> CSCUpdateJobStatusAsync(long jobId, string status, string errorMsg, int? retryCount)
        {
            // The endpoint takes a list, so the single update is wrapped in one.
            List<ConfigurationJobStatusVM> configurationJobStatusVMs = new List<ConfigurationJobStatusVM>();
            configurationJobStatusVMs.Add(new ConfigurationJobStatusVM
            {
                Id = jobId,
                Status = status,
                RetryCount = retryCount,
                LastError = errorMsg
            });
            try
            {
                // RetryCount and LastError go out as JSON null when not given, since this
                // serialization uses default settings.
                var content = new StringContent(JsonConvert.SerializeObject(configurationJobStatusVMs), Encoding.UTF8, "application/json");
                // The path is appended directly, so CentralServerURL must end with a slash.
                var url = _settings.CentralServerURL + "DataManagerExternal/UpdateJobStatus";
                HttpResponseMessage response = await _httpClient.PostAsync(url, content);
                response.EnsureSuccessStatusCode();
                string responseData = await response.Content.ReadAsStringAsync();
                Console.WriteLine("📌 API Response: " + responseData);
                // A body of JSON null gives null and the method returns false; a missing status
                // field leaves Status at its default, which is not 200.
                var jsonResponse = JsonConvert.DeserializeObject<ConfigurationJobApiResponse>(responseData,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,      // Ignores null values
                        DefaultValueHandling = DefaultValueHandling.Ignore, // Ignores properties with default values
                        ContractResolver = new CamelCasePropertyNamesContractResolver()
                    });
                if (jsonResponse != null)
                {
                    switch (jsonResponse.Status)
                    {
                        // Only the Status in the body counts; an HTTP 200 whose body reports
                        // another status returns false.
                        case 200:
                            Console.WriteLine("Successfully call CSC update job status Api to " + status + ".");
                            return true;
                        default:
                            Console.WriteLine("Failed call CSC update job status Api to " + status + ".");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including a non-success HTTP status from EnsureSuccessStatusCode and
                // malformed JSON, are logged here and not rethrown.
                Console.WriteLine($"Error calling CSC update job status Api: {ex}");
                await _logger.LogErrorAsync("Call CSC update job status Api", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Maps the attempt number to a wait in seconds: 1 → 0 s, 2 → 30 s, 3 → 120 s, anything
        /// else → 0 s.
        /// </summary>
        public int RetryAutoRecovery(int retryCount)
        {
            var delaySeconds = 0;
            switch (retryCount)
            {
                // The first retry follows at once.
                case 1:
                    break;
                case 2:
                    delaySeconds = 30;
                    break;
                case 3:
                    delaySeconds = 120;
                    break;
            }
            return delaySeconds;
        }
    }
}
