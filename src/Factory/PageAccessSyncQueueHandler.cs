/*
 * Runs page-access sync jobs taken from a message queue, applies their changes to the SQL Server
 * database, and then records each queue message's outcome through the MariaDB connection.
 * ProcessQueuesInBulkAsync parses every message's Details into jobs and splits each job's Payload
 * into change items. It marks the job Triggered and routes each item by its change key to one of
 * three handlers, for licence links, company app pages or company files. Each handler retries its
 * own writes up to the job's MaxRetry, reports Completed, Failed or PermanentlyFailed for the job
 * through Utility, and appends a JobId/Success entry to a list that is passed in and returned.
 * Once all jobs have run, that shared list decides whether every message in the batch is set to
 * Done, or to Failed with a higher RetryCount.
 */
using SuperbugV2.Driver;
using SuperbugV2.Enum;
using SuperbugV2.Factory;
using SuperbugV2.Utils;
using SuperbugV2.ViewModel;
using Newtonsoft.Json;
using System.Data.SqlClient;
using System.Text.Json;
using MySql.Data.MySqlClient;
using System.Net.Http;
using Quartz;
namespace SuperbugV2.Factory
{
    /// <summary>
    /// All per-batch data lives in method locals and in the jobIds list passed between methods, so
    /// the readonly fields are the only state kept across calls.
    /// </summary>
    public class PageAccessSyncQueueHandler : IQueueHandler
    {
        /// <summary>
        /// Supplies the server GUID, the RccpDB connection string used by the three handlers, and
        /// the MariaDB connection string used for the queue status updates.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly IHttpClientFactory _factory;
        private readonly HttpClient _httpClient;
        private readonly IScheduler _scheduler;
        private readonly LoggingDriver _logger;
        /// <summary>
        /// Used for every job status report (CSCUpdateJobStatusAsync) and for the wait between
        /// retry passes (RetryAutoRecovery).
        /// </summary>
        private readonly Utility _util;

        public PageAccessSyncQueueHandler(AppSettings settings, IHttpClientFactory factory, IScheduler scheduler)
        {
            _settings = settings;
            _factory = factory;
            // Resolves the named client "DefaultClient" from the factory once, when the handler is
            // constructed.
            _httpClient = factory.CreateClient("DefaultClient");
            _scheduler = scheduler;
            _logger = new LoggingDriver(settings);
            // The Utility gets the same settings, client factory and scheduler that this handler
            // received.
            _util = new Utility(_settings, _factory, _scheduler);
        }
        /// <summary>
        /// Only writes a console line for the message; it reads no Details, touches no database and
        /// changes no status.
        /// </summary>
        public async Task ProcessQueueAsync(MessageQueueVM messageQueueVM)
        {
            Console.WriteLine($"Processing single PageAccessnSyncInfo for MessageId: {messageQueueVM.Id}");
            await Task.CompletedTask;
        }
        /// <summary>
        /// The jobs in every message's Details are run, and every message in the list gets the
        /// final status of the whole batch.
        /// </summary>
        public async Task ProcessQueuesInBulkAsync(List<MessageQueueVM> messageQueueVMs)
        {
            // A null or empty batch returns at once, so no connection is opened and no status is
            // written.
            if (messageQueueVMs == null || !messageQueueVMs.Any())
            {
                Console.WriteLine("No messages to process.");
                return;
            }
            // Only the raw Details strings are kept; messages whose Details is null still get the
            // batch status later, because the update loops walk messageQueueVMs and not this list.
            var messageDatas = messageQueueVMs.Select(x => x.Details).Where(x => x != null).ToList();
            // The empty string is replaced by the configured server GUID once a message with
            // details is found. When every Details is null, nothing further runs and no message
            // status changes.
            string serverGuid = "";
            List<PageAccessJobVM> pageAccessJobVMs = new List<PageAccessJobVM>();
            bool success = false;
            if (messageDatas.Any())
            {
                serverGuid = _settings.ServerGuid;
                // Each Details string must be a JSON array of jobs, and the arrays of all messages
                // are flattened into one list. A Details that deserializes to null adds no jobs.
                // Malformed JSON throws here, before the try further down, so no message status is
                // written in that case.
                pageAccessJobVMs = messageDatas.SelectMany(x => JsonConvert.DeserializeObject<List<PageAccessJobVM>>(x) ?? new List<PageAccessJobVM>()).ToList();
                // Shared accumulator: each handler call appends one {JobId, Success} entry and
                // returns the same list, and it is reassigned from the return value after each
                // call.
                List<Dictionary<string, object>> jobIds = new List<Dictionary<string, object>>();
                // When the configured ServerGuid is null, the whole block is skipped and no job
                // runs and no message status changes.
                if (pageAccessJobVMs != null && serverGuid != null)
                {
                    if (pageAccessJobVMs != null)
                    {
                        foreach (var item in pageAccessJobVMs)
                        {
                            long jobId = item.Id;
                            string type = item.Type;
                            string action = item.Action;
                            long companyId = item.CompanyId;
                            string entityType = item.EntityType;
                            string entityId = item.EntityId;
                            var payload = item.Payload;
                            int retryCount = item.RetryCount;
                            int maxRetry = item.MaxRetry;
                            int includeInReporting = item.IncludeInReporting;
                            // Payload must be a JSON array of objects; each object becomes one
                            // change item for this job, so one job can reach several handlers.
                            var payloadDetails = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(payload) ?? new List<Dictionary<string, object>>();
                            foreach (var payloadItem in payloadDetails)
                            {
                                // Every payload object needs both "changeKey" and "changedValue"
                                // entries; indexing a missing key throws, and this loop runs
                                // outside the try below. The handlers later parse ChangedValue as
                                // JSON text, so its string form must be valid JSON.
                                string changeKey = payloadItem["changeKey"].ToString() ?? "";
                                string changedValue = payloadItem["changedValue"].ToString() ?? "";
                                PageAccessInfoVM pageAccessInfoItem = new PageAccessInfoVM
                                {
                                    JobId = jobId,
                                    JobType = type,
                                    Action = action,
                                    ServerGuid = serverGuid,
                                    CompanyId = companyId,
                                    EntityType = entityType,
                                    EntityId = entityId,
                                    Data = new PageAccessDetailsVM
                                    {
                                        ChangeKey = changeKey,
                                        ChangedValue = changedValue
                                    },
                                    RetryCount = retryCount,
                                    MaxRetry = maxRetry,
                                    IncludeInReporting = includeInReporting,
                                };
                                // The job is reported Triggered once per payload item, so a job
                                // with three items is reported three times. This happens before
                                // dispatch, so an item with an unmatched change key is still
                                // reported Triggered even though it adds no jobIds entry.
                                await _util.CSCUpdateJobStatusAsync(jobId, ConfigurationJobStatusEnum.Triggered.ToString(), null, null);

                                // Matching is exact and case-sensitive; any other change key,
                                // including an empty one, falls through without doing anything.
                                switch (changeKey)
                                {
                                    case "LicenseType":
                                        jobIds = await ProcessLicenceTypeQueuesInBulkAsync(pageAccessInfoItem, jobIds);
                                        break;
                                    case "CompanyAppPages":
                                        jobIds = await ProcessCompanyAppPagesQueuesInBulkAsync(pageAccessInfoItem, jobIds);
                                        break;
                                    case "CompanyFile":
                                        jobIds = await ProcessCompanyFilesQueuesInBulkAsync(pageAccessInfoItem, jobIds);
                                        break;
                                }
                            }
                            // Recomputed after every job over all entries gathered so far, so
                            // after the last job it covers the whole batch. Entries without a bool
                            // Success count as failed. Example: [{JobId 5, true}, {JobId 7,
                            // false}] gives false. When no jobs were parsed at all, this never
                            // runs and success keeps its initial false, so the batch takes the
                            // Failed branch with no job to report.
                            success = jobIds.All(x =>
                            {
                                if (x.ContainsKey("Success"))
                                {
                                    if (x["Success"] is bool successValue)
                                    {
                                        return successValue;
                                    }
                                }
                                return false;
                            });
                        }
                        // The jobs that failed, reported below when the batch fails. The list is
                        // empty when every payload list was empty or no change key matched, and
                        // the batch is then Done.
                        var failedJobIds = jobIds.Where(x => !(bool)x["Success"]).Select(x => (long)x["JobId"]).Distinct().ToList();

                        // Only the queue status writes are inside this try; exceptions raised by
                        // the handlers or the parsing above are not caught here.
                        try
                        {
                            if (success)
                            {
                                // Success branch: every message in the batch, whether or not it
                                // held jobs, is set to Done.
                                using var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
                                await conn.OpenAsync();
                                // The queue table lives in the TelvodexExternal database on the
                                // MariaDB connection. It is not in the RccpDB SQL Server database
                                // that the handlers write to.
                                await conn.ChangeDatabaseAsync("TelvodexExternal");

                                // All status rows are written in one transaction, so a failure
                                // part way through leaves none of them committed.
                                using var transaction = await conn.BeginTransactionAsync();
                                string sqlQueryMessageQueueUpdate = @"
                                    UPDATE MessageQueues 
                                    SET Status = @Status, UpdatedUtcDateTime = @UpdatedUtcDateTime 
                                    WHERE Id = @Id;";

                                // One command is prepared with typed parameters and reused; only
                                // the parameter values change on each pass of the loop.
                                using (var cmd = new MySqlCommand(sqlQueryMessageQueueUpdate, conn, transaction))
                                {
                                    cmd.Parameters.Add("@Status", MySqlDbType.VarChar);
                                    cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.DateTime);
                                    // Message Ids are sent as 32-bit integers.
                                    cmd.Parameters.Add("@Id", MySqlDbType.Int32);

                                    foreach (var messageQueue in messageQueueVMs)
                                    {
                                        cmd.Parameters["@Status"].Value = "Done";
                                        // Each row gets its own UTC timestamp, taken as that row
                                        // is written.
                                        cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;
                                        cmd.Parameters["@Id"].Value = messageQueue.Id;
                                        await cmd.ExecuteNonQueryAsync();
                                    }

                                    await transaction.CommitAsync();
                                    Console.WriteLine("Successfully updated MessageQueues status to 'Done'.");

                                    // The whole batch, serialized with indentation, is written to
                                    // the success log after the commit.
                                    await _logger.LogSuccessAsync("Done JobConfigurationSyncInfoJob ProcessQueuesInBulkAsync", JsonConvert.SerializeObject(messageQueueVMs, Formatting.Indented));
                                }
                            }
                            else
                            {
                                // Failure branch: same connection setup as above, but the SQL also
                                // adds one to each message's RetryCount column.
                                using var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
                                await conn.OpenAsync();
                                await conn.ChangeDatabaseAsync("TelvodexExternal");

                                using var transaction = await conn.BeginTransactionAsync();
                                string sqlQueryMessageQueueData = @"
                                    UPDATE MessageQueues 
                                    SET Status = @Status, RetryCount = RetryCount + 1, UpdatedUtcDateTime = @UpdatedUtcDateTime 
                                    WHERE Id = @Id;";

                                using (var cmd = new MySqlCommand(sqlQueryMessageQueueData, conn, transaction))
                                {
                                    cmd.Parameters.Add("@Status", MySqlDbType.VarChar);
                                    cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.DateTime);
                                    cmd.Parameters.Add("@Id", MySqlDbType.Int32);

                                    foreach (var messageQueue in messageQueueVMs)
                                    {
                                        // Every message in the batch is marked Failed, including
                                        // messages whose own jobs succeeded.
                                        cmd.Parameters["@Status"].Value = "Failed";
                                        cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;
                                        cmd.Parameters["@Id"].Value = messageQueue.Id;
                                        await cmd.ExecuteNonQueryAsync();
                                    }
                                    await transaction.CommitAsync();
                                    Console.WriteLine("MessageQueues status updated to 'Failed' and RetryCount incremented.");

                                    // The full batch is serialized once, and the same text goes to
                                    // both the error log and each failed job's status message.
                                    string messages = JsonConvert.SerializeObject(messageQueueVMs);
                                    await _logger.LogErrorAsync("ProcessQueuesInBulkAsync", $"Error processing message queue: {messages}");
                                    // The failure is reported against each job that failed.
                                    foreach (var failedJobId in failedJobIds)
                                    {
                                        // The retry count passed here is always 1, unlike the
                                        // handlers, which pass their own running count.
                                        await _util.CSCUpdateJobStatusAsync(failedJobId, ConfigurationJobStatusEnum.Failed.ToString(), $"Error in ProcessQueuesInBulkAsync: {messages}", 1);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure while opening the connection or writing rows means
                            // CommitAsync was never reached, so that transaction's status rows are
                            // not committed; the exception is only written to the console and the
                            // log.
                            Console.WriteLine($"Error processing bulk queue: {ex}");
                            await _logger.LogErrorAsync("ProcessQueuesInBulkAsync", ex.Message);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Links or unlinks licence ids for one entity in EntityLicenceLinks. ChangedValue must be
        /// a JSON array of licence id strings, for example ["L1","L2"]. Each pass of the retry loop
        /// handles every licence and then judges the pass as a whole. Returns the jobIds list
        /// passed in, with one entry for this job added.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> ProcessLicenceTypeQueuesInBulkAsync(PageAccessInfoVM item, List<Dictionary<string, object>> jobIds)
        {

            long jobId = item.JobId;
            int retryCount = item.RetryCount;
            int maxRetry = item.MaxRetry;
            List<Dictionary<string, object>> accessStatus = new List<Dictionary<string, object>>();
            bool finalSuccess = false;
            string jobStatus = "";
            string? errorMsg = null;
            string changedValue = item.Data.ChangedValue;
            List<string> licenceTypes = System.Text.Json.JsonSerializer.Deserialize<List<string>>(changedValue);

            // If the job's RetryCount already equals or exceeds MaxRetry, the loop never runs: no
            // status is reported and the job is added below with Success false.
            while (!finalSuccess && retryCount < maxRetry)
            {
                foreach (var licence in licenceTypes)
                {
                    // Reset for each licence, so the existence check from one licence never
                    // carries over to the next.
                    bool existLicense = false;
                    string query = @"
                        SELECT * FROM EntityLicenceLinks
                        WHERE EntityLicenceId = @EntityLicenceId
                        AND EntityType = @EntityType
                        AND EntityId = @EntityId
                        ORDER BY CreatedDateTime DESC";

                    // A new connection is opened for each licence's lookup and closed at the end
                    // of the using block.
                    using (SqlConnection conn = new SqlConnection(_settings.ConnectionStrings.RccpDB))
                    {
                        await conn.OpenAsync();
                        using (SqlCommand cmd = new SqlCommand(query, conn))
                        {
                            cmd.Parameters.AddWithValue("@EntityLicenceId", licence ?? "");
                            cmd.Parameters.AddWithValue("@EntityType", item.EntityType ?? "");
                            cmd.Parameters.AddWithValue("@EntityId", item.EntityId ?? "");
                            using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                            {
                                while (await reader.ReadAsync())
                                {
                                    Dictionary<string, object?> details = new Dictionary<string, object?>();

                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        string columnName = reader.GetName(i);
                                        object? columnValue = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                        details[columnName] = columnValue;
                                    }

                                    // Any returned row with a non-null Id counts as an existing
                                    // link; the number of rows does not matter.
                                    if (details.ContainsKey("Id") && details["Id"] != null)
                                    {
                                        existLicense = true;
                                    }
                                }

                                // The lookup reader is closed before the write, which runs on its
                                // own separate connection.
                                reader.Close();

                                bool accessSuccess = false;
                                string updateQuery = "";
                                // The action is compared exactly. "Disable" deletes only a link
                                // that exists; every other Action value, including null, inserts a
                                // link only when none exists. A licence that needs no change gets
                                // no accessStatus entry.
                                if (item.Action == "Disable")
                                {
                                    if (existLicense)
                                    {
                                        updateQuery = @"
                                DELETE FROM EntityLicenceLinks
                                WHERE EntityLicenceId = @EntityLicenceId
                                AND EntityType = @EntityType
                                AND EntityId = @EntityId
                                ";
                                    }
                                }
                                else
                                {
                                    // A new link is a OneOff licence starting at the current local
                                    // time. Its expiry is 100 years after a second reading of the
                                    // local clock, and both are formatted to millisecond
                                    // precision.
                                    string licenceType = "OneOff";
                                    var startDateTime = DateTime.Now;
                                    string formattedStartDateTime = startDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
                                    startDateTime = DateTime.Now;
                                    startDateTime = startDateTime.AddYears(100);
                                    string formattedExpiredDateTime = startDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
                                    if (!existLicense)
                                    {
                                        // The three formatted values are written directly into the
                                        // SQL text, while the licence id, entity type and entity
                                        // id are sent as parameters.
                                        updateQuery = $@"
                                INSERT INTO EntityLicenceLinks
                                (EntityLicenceId, EntityType, EntityId, CreatedDateTime, LicenceType, StartDateTime, ExpiryDateTime)
                                VALUES (@EntityLicenceId, @EntityType, @EntityId,'{formattedStartDateTime}', '{licenceType}', '{formattedStartDateTime}', '{formattedExpiredDateTime}')
                                ";
                                    }
                                }
                                if (!string.IsNullOrWhiteSpace(updateQuery))
                                {
                                    try
                                    {
                                        // Each change commits in its own connection and
                                        // transaction, so changes committed earlier in a pass stay
                                        // in place when a later one fails.
                                        using (SqlConnection connUpdate = new SqlConnection(_settings.ConnectionStrings.RccpDB))
                                        {
                                            await connUpdate.OpenAsync();
                                            using (var transactionUpdate = await connUpdate.BeginTransactionAsync())
                                            using (var cmdUpdate = new SqlCommand(updateQuery, connUpdate, (SqlTransaction)transactionUpdate))
                                            {
                                                cmdUpdate.Parameters.AddWithValue("@EntityLicenceId", licence ?? "");
                                                cmdUpdate.Parameters.AddWithValue("@EntityType", item.EntityType ?? "");
                                                cmdUpdate.Parameters.AddWithValue("@EntityId", item.EntityId ?? "");
                                                await cmdUpdate.ExecuteNonQueryAsync();
                                                await transactionUpdate.CommitAsync();
                                                Console.WriteLine("Successfully update EntityLicenceLinks");
                                                accessSuccess = true;
                                                // Setting finalSuccess here does not end the pass
                                                // early; the while condition is only checked at the
                                                // top, and the value is recomputed after the
                                                // foreach.
                                                finalSuccess = true;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed write is recorded as unsuccessful. It raises
                                        // the local retryCount by one and reports Failed with the
                                        // full exception text at once, so one pass with two
                                        // failures raises the count by two.
                                        string exMsg = $"Error inserting into EntityLicenceLinks: {ex}";
                                        Console.WriteLine(exMsg);
                                        await _logger.LogErrorAsync("Insert into EntityLicenceLinks", ex.Message);
                                        accessSuccess = false;
                                        finalSuccess = false;
                                        jobStatus = ConfigurationJobStatusEnum.Failed.ToString();
                                        retryCount = retryCount + 1;
                                        if (jobStatus != "")
                                        {
                                            await _util.CSCUpdateJobStatusAsync(jobId, jobStatus, exMsg, retryCount);
                                        }
                                    }
                                    // One entry for each licence that needed a write, holding the
                                    // licence id and whether its write committed.
                                    Dictionary<string, object> accessInfo = new Dictionary<string, object>()
                                    {
                                        { "LicenceType", licence },
                                        { "Success", accessSuccess }
                                    };
                                    accessStatus.Add(accessInfo);
                                }
                            }
                        }
                    }
                }
                // A pass succeeds only if every write in it committed. When no licence needed a
                // change, the list is empty and All returns true, so the job is reported
                // Completed.
                finalSuccess = accessStatus.All(x =>
                {
                    if (x.ContainsKey("Success"))
                    {
                        if (x["Success"] is bool successValue)
                        {
                            return successValue;
                        }
                    }
                    return false;
                });
                if (finalSuccess)
                {
                    jobStatus = ConfigurationJobStatusEnum.Completed.ToString();
                    // errorMsg is never assigned in this method, so the closing status reports
                    // always send null as their message.
                    await _util.CSCUpdateJobStatusAsync(jobId, jobStatus, errorMsg, retryCount);
                    break;
                }
                else
                {
                    jobStatus = ConfigurationJobStatusEnum.Failed.ToString();
                    await _util.CSCUpdateJobStatusAsync(jobId, jobStatus, errorMsg, retryCount);
                    // retryCount rises only in the catch above, so every failed pass moves it
                    // toward MaxRetry. Example: RetryCount 0, MaxRetry 3 and one licence failing
                    // every time gives passes at 0, 1 and 2; the third failure makes it 3, and the
                    // job ends PermanentlyFailed.
                    if (retryCount < maxRetry)
                    {
                        // Cleared so that the next pass is judged only on its own writes. Licences
                        // already changed are found by the lookup next time and are then skipped.
                        accessStatus = new List<Dictionary<string, object>>();
                        // Waits the number of seconds that Utility returns for the current retry
                        // count before the next pass.
                        int delay = _util.RetryAutoRecovery(retryCount);
                        Console.WriteLine($"Retry attempt {retryCount}, waiting {delay} seconds...");
                        await Task.Delay(TimeSpan.FromSeconds(delay));
                    }
                    else
                    {
                        // The job is reported Failed first and then PermanentlyFailed, so two
                        // status updates are sent for the last pass.
                        jobStatus = ConfigurationJobStatusEnum.PermanentlyFailed.ToString();
                        await _util.CSCUpdateJobStatusAsync(jobId, jobStatus, errorMsg, retryCount);
                        break;
                    }
                }
            }
            // Exactly one entry per call, whatever path the loop took; the caller combines these
            // entries into the batch result.
            jobIds.Add(new Dictionary<string, object>
                {
                    { "JobId", jobId },
                    { "Success", finalSuccess }
                });
            return jobIds;
        }
        /// <summary>
        /// Grants, revokes or updates the app pages a company can use in CompanyAccessibleAppPages.
        /// ChangedValue must be a JSON object whose keys are numeric app types and whose values are
        /// page lists. Example: {"2":[{"Id":"p1","IsDefaultPage":true}]} gives AppType 2, PageId
        /// "p1" and IsDefaultPage 1. The retry loop and status reporting follow the licence
        /// handler.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> ProcessCompanyAppPagesQueuesInBulkAsync(PageAccessInfoVM item, List<Dictionary<string, object>> jobIds)
        {
            long jobId = item.JobId;
            int retryCount = item.RetryCount;
            int maxRetry = item.MaxRetry;
            List<Dictionary<string, object>> accessStatus = new List<Dictionary<string, object>>();
            bool finalSuccess = false;
            string jobStatus = "";
            string? errorMsg = null;
            string changedValue = item.Data.ChangedValue;
            Dictionary<string, List<AppPageVM>> appType = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, List<AppPageVM>>>(changedValue);
            // When ChangedValue deserializes to null, nothing runs and no jobIds entry is added,
            // so this job does not affect the batch result.
            if (appType != null)
            {
                while (!finalSuccess && retryCount < maxRetry)
                {
                    foreach (var kvp in appType)
                    {
                        string key = kvp.Key;
                        // Each key is parsed as a JSON number, so "2" becomes 2; a key that is not
                        // a number throws and ends this call.
                        int keyInt = System.Text.Json.JsonSerializer.Deserialize<int>(key);
                        List<AppPageVM> value = kvp.Value;
                        Console.WriteLine("Key: " + key);

                        foreach (var appPage in value)
                        {
                            string pageId = appPage.Id;
                            bool isDefaultPage = appPage.IsDefaultPage;
                            int isDefaultPageInt = 0;
                            // The flag is turned into 0 or 1 so that it can be written straight
                            // into the SQL text.
                            if (isDefaultPage) {
                                isDefaultPageInt = 1;
                            }
                            bool existApp = false;
                            // The app type and company id are numeric values placed into the SQL
                            // text; only the page id is sent as a parameter.
                            string query = $@"
                                SELECT * FROM CompanyAccessibleAppPages
                                WHERE AppType = {keyInt}
                                AND PageId = @PageId
                                AND CompanyId = {item.CompanyId}";

                            using (SqlConnection conn = new SqlConnection(_settings.ConnectionStrings.RccpDB))
                            {
                                await conn.OpenAsync();
                                using (SqlCommand cmd = new SqlCommand(query, conn))
                                {
                                    cmd.Parameters.AddWithValue("@PageId", pageId ?? "");
                                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                                    {
                                        while (await reader.ReadAsync())
                                        {
                                            Dictionary<string, object?> details = new Dictionary<string, object?>();

                                            for (int i = 0; i < reader.FieldCount; i++)
                                            {
                                                string columnName = reader.GetName(i);
                                                object? columnValue = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                                details[columnName] = columnValue;
                                            }

                                            // A matching row with a non-null Id marks the page as
                                            // already granted for this company and app type.
                                            if (details.ContainsKey("Id") && details["Id"] != null)
                                            {
                                                existApp = true;
                                            }
                                        }

                                        reader.Close();

                                        string updateQuery = "";
                                        // "Disable" deletes only an existing row. Any other action
                                        // inserts a missing row, or, when the row exists, rewrites
                                        // its IsDefaultPage, so under an enable every page
                                        // produces a write and a status entry.
                                        if (item.Action == "Disable")
                                        {
                                            if (existApp)
                                            {
                                                updateQuery = $@"
                                        DELETE FROM CompanyAccessibleAppPages
                                        WHERE AppType = {keyInt}
                                        AND PageId = @PageId
                                        AND CompanyId = {item.CompanyId}
                                        ";
                                            }
                                        }
                                        else
                                        {
                                            if (!existApp)
                                            {
                                                updateQuery = $@"
                                        INSERT INTO CompanyAccessibleAppPages
                                        (CompanyId, PageId, AppType, IsDefaultPage)
                                        VALUES ({item.CompanyId}, @PageId, {keyInt}, {isDefaultPageInt})
                                        ";
                                            }
                                            else
                                            {

                                                updateQuery = $@"
                                        UPDATE CompanyAccessibleAppPages
                                        SET IsDefaultPage = {isDefaultPageInt}
                                        WHERE CompanyId = {item.CompanyId}
                                        AND PageId = @PageId
                                        AND AppType = {keyInt}
                                        ";
                                            }
                                        }

                                        bool accessSuccess = false;
                                        if (!string.IsNullOrWhiteSpace(updateQuery))
                                        {
                                            try
                                            {
                                                // Each page's change commits in its own connection
                                                // and transaction, separate from the lookup
                                                // connection.
                                                using (SqlConnection connUpdate = new SqlConnection(_settings.ConnectionStrings.RccpDB))
                                                {
                                                    await connUpdate.OpenAsync();
                                                    using (var transactionUpdate = await connUpdate.BeginTransactionAsync())
                                                    using (var cmdUpdate = new SqlCommand(updateQuery, connUpdate, (SqlTransaction)transactionUpdate))
                                                    {
                                                        cmdUpdate.Parameters.AddWithValue("@PageId", pageId ?? "");
                                                        await cmdUpdate.ExecuteNonQueryAsync();
                                                        await transactionUpdate.CommitAsync();
                                                        Console.WriteLine("Successfully update CompanyAccessibleAppPages");
                                                        accessSuccess = true;
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // A failed write reports Failed at once with the
                                                // full exception text and raises the local
                                                // retryCount by one, which is what lets the retry
                                                // loop reach MaxRetry.
                                                string exMsg = $"Error updating into CompanyAccessibleAppPages: {ex}";
                                                Console.WriteLine(exMsg);
                                                await _logger.LogErrorAsync("Update into CompanyAccessibleAppPages", ex.Message);
                                                accessSuccess = false;
                                                jobStatus = ConfigurationJobStatusEnum.Failed.ToString();
                                                retryCount = retryCount + 1;
                                                if (jobStatus != "")
                                                {
                                                    await _util.CSCUpdateJobStatusAsync(jobId, jobStatus, exMsg, retryCount);
                                                }
                                            }
                                            // The entry records the app type key as its original
                                            // string, together with the page id and the outcome.
                                            Dictionary<string, object> accessInfo = new Dictionary<string, object>()
                                            {
                                                { "AppType", key },
                                                { "PageId", pageId },
                                                { "Success", accessSuccess }
                                            };
                                            accessStatus.Add(accessInfo);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // A pass succeeds only when every page write in it committed; a Disable pass
                    // where no page existed leaves the list empty, and the job counts as
                    // Completed.
                    finalSuccess = accessStatus.All(x =>
                    {
                        if (x.ContainsKey("Success"))
                        {
                            if (x["Success"] is bool successValue)
                            {
                                return successValue;
                            }
                        }
                        return false;
                    });
                    if (finalSuccess)
                    {
                        jobStatus = ConfigurationJobStatusEnum.Completed.ToString();
                        await _util.CSCUpdateJobStatusAsync(jobId, jobStatus, errorMsg, retryCount);
                        break;
                    }
                    else
                    {
                        jobStatus = ConfigurationJobStatusEnum.Failed.ToString();
                        await _util.CSCUpdateJobStatusAsync(jobId, jobStatus, errorMsg, retryCount);
                        // After a failed pass, another pass runs after the delay unless the
                        // failures have already brought retryCount up to MaxRetry.
                        if (retryCount < maxRetry)
                        {
                            accessStatus = new List<Dictionary<string, object>>();
                            int delay = _util.RetryAutoRecovery(retryCount);
                            Console.WriteLine($"Retry attempt {retryCount}, waiting {delay} seconds...");
                            await Task.Delay(TimeSpan.FromSeconds(delay));
                        }
                        else
                        {
                            jobStatus = ConfigurationJobStatusEnum.PermanentlyFailed.ToString();
                            await _util.CSCUpdateJobStatusAsync(jobId, jobStatus, errorMsg, retryCount);
                            break;
                        }
                    }
                }
                // This entry is added only inside the null check above, unlike the other two
                // handlers, which always add one.
                jobIds.Add(new Dictionary<string, object>
                {
                    { "JobId", jobId },
                    { "Success", finalSuccess }
                });
            }
            return jobIds;
        }
        /// <summary>
        /// Adds or removes file ids linked to a company in CompanyFiles. ChangedValue must be a
        /// JSON array of file id strings, for example ["f1"]. The retry loop, status reporting and
        /// the returned jobIds entry follow the licence handler.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> ProcessCompanyFilesQueuesInBulkAsync(PageAccessInfoVM item, List<Dictionary<string, object>> jobIds)
        {
            long jobId = item.JobId;
            int retryCount = item.RetryCount;
            int maxRetry = item.MaxRetry;
            List<Dictionary<string, object>> accessStatus = new List<Dictionary<string, object>>();
            bool finalSuccess = false;
            string jobStatus = "";
            string? errorMsg = null;
            string changedValue = item.Data.ChangedValue;
            List<string> companyFile = System.Text.Json.JsonSerializer.Deserialize<List<string>>(changedValue);

            while (!finalSuccess && retryCount < maxRetry)
            {
                foreach (var fileId in companyFile)
                {
                    bool existFile = false;
                    // The company id is a numeric value placed into the SQL text, and the file id
                    // is sent as a parameter.
                    string query = $@"
                        SELECT * FROM CompanyFiles
                        WHERE CompanyId = {item.CompanyId}
                        AND FileId = @FileId";

                    using (SqlConnection conn = new SqlConnection(_settings.ConnectionStrings.RccpDB))
                    {
                        await conn.OpenAsync();
                        using (SqlCommand cmd = new SqlCommand(query, conn))
                        {
                            cmd.Parameters.AddWithValue("@FileId", fileId ?? "");
                            using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                            {
                                while (await reader.ReadAsync())
                                {
                                    Dictionary<string, object?> details = new Dictionary<string, object?>();

                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        string columnName = reader.GetName(i);
                                        object? columnValue = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                        details[columnName] = columnValue;
                                    }

                                    // A row with a non-null Id means the file is already linked to
                                    // the company.
                                    if (details.ContainsKey("Id") && details["Id"] != null)
                                    {
                                        existFile = true;
                                    }
                                }

                                reader.Close();

                                bool accessSuccess = false;
                                string updateQuery = "";
                                // "Disable" deletes only a linked file, and any other action
                                // inserts only a missing one; a file that is already in the wanted
                                // state adds no status entry.
                                if (item.Action == "Disable")
                                {
                                    if (existFile)
                                    {
                                        updateQuery = $@"
                                DELETE FROM CompanyFiles
                                WHERE CompanyId = {item.CompanyId}
                                AND FileId = @FileId
                                ";
                                    }
                                }
                                else
                                {
                                    if (!existFile)
                                    {
                                        updateQuery = $@"
                                INSERT INTO CompanyFiles
                                (CompanyId, FileId)
                                VALUES ({item.CompanyId}, @FileId)
                                ";
                                    }
                                }
                                if (!string.IsNullOrWhiteSpace(updateQuery))
                                {
                                    try
                                    {
                                        // Each file change commits on its own connection and
                                        // transaction, so earlier changes in the pass stay
                                        // committed if a later one fails.
                                        using (SqlConnection connUpdate = new SqlConnection(_settings.ConnectionStrings.RccpDB))
                                        {
                                            await connUpdate.OpenAsync();
                                            using (var transactionUpdate = await connUpdate.BeginTransactionAsync())
                                            using (var cmdUpdate = new SqlCommand(updateQuery, connUpdate, (SqlTransaction)transactionUpdate))
                                            {
                                                cmdUpdate.Parameters.AddWithValue("@FileId", fileId ?? "");
                                                await cmdUpdate.ExecuteNonQueryAsync();
                                                await transactionUpdate.CommitAsync();
                                                Console.WriteLine("Successfully update CompanyFiles");
                                                accessSuccess = true;
                                                finalSuccess = true;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure reports Failed at once with the exception text
                                        // and raises the local retryCount, so repeated failures
                                        // end the loop at MaxRetry.
                                        string exMsg = $"Error inserting into CompanyFiles: {ex}";
                                        Console.WriteLine(exMsg);
                                        await _logger.LogErrorAsync("Insert into CompanyFiles", ex.Message);
                                        accessSuccess = false;
                                        finalSuccess = false;
                                        jobStatus = ConfigurationJobStatusEnum.Failed.ToString();
                                        retryCount = retryCount + 1;
                                        if (jobStatus != "")
                                        {
                                            await _util.CSCUpdateJobStatusAsync(jobId, jobStatus, exMsg, retryCount);
                                        }
                                    }
                                    Dictionary<string, object> accessInfo = new Dictionary<string, object>()
                                    {
                                        { "FileId", fileId },
                                        { "Success", accessSuccess }
                                    };
                                    accessStatus.Add(accessInfo);
                                }
                            }
                        }
                    }
                }
                // Empty when no file needed a change, in which case All returns true and the job
                // is reported Completed.
                finalSuccess = accessStatus.All(x =>
                {
                    if (x.ContainsKey("Success"))
                    {
                        if (x["Success"] is bool successValue)
                        {
                            return successValue;
                        }
                    }
                    return false;
                });
                if (finalSuccess)
                {
                    jobStatus = ConfigurationJobStatusEnum.Completed.ToString();
                    await _util.CSCUpdateJobStatusAsync(jobId, jobStatus, errorMsg, retryCount);
                    break;
                }
                else
                {
                    jobStatus = ConfigurationJobStatusEnum.Failed.ToString();
                    await _util.CSCUpdateJobStatusAsync(jobId, jobStatus, errorMsg, retryCount);
                    if (retryCount < maxRetry)
                    {
                        // Cleared so the next pass is judged only on its own writes; files changed
                        // in the failed pass are found by the lookup and skipped.
                        accessStatus = new List<Dictionary<string, object>>();
                        int delay = _util.RetryAutoRecovery(retryCount);
                        Console.WriteLine($"Retry attempt {retryCount}, waiting {delay} seconds...");
                        await Task.Delay(TimeSpan.FromSeconds(delay));
                    }
                    else
                    {
                        jobStatus = ConfigurationJobStatusEnum.PermanentlyFailed.ToString();
                        await _util.CSCUpdateJobStatusAsync(jobId, jobStatus, errorMsg, retryCount);
                        break;
                    }
                }
            }
            // Always appended, even when the loop never ran because RetryCount was already at
            // MaxRetry, in which case Success is false.
            jobIds.Add(new Dictionary<string, object>
                {
                    { "JobId", jobId },
                    { "Success", finalSuccess }
                });
            return jobIds;
        }

    }
}
