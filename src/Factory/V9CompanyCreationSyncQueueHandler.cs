/*
 * Turns a batch of queued company-creation messages into calls to the V9 portal and records the
 * outcome back on the queue rows. ProcessQueuesInBulkAsync deserializes every message's Details
 * into requests, copies each into a CompanyCreationRequestVM, and hands the list to
 * ProcessCompanyCreationQueuesInBulkAsync. That method posts each request meant for this server
 * and confirms it through ValidateProcessCompanyCreationStatus, returning one or more dictionaries
 * per request with JobId and Success keys. If every entry succeeded, every message in the batch is
 * marked Done; otherwise every message is marked Failed and its RetryCount raised, in one MariaDB
 * transaction either way.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Quartz;
using SuperbugV2.Driver;
using SuperbugV2.ViewModel;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SuperbugV2.Factory
{
    /// <summary>
    /// Queue handler for company-creation messages; its fields are set once in the constructor and
    /// shared by every call, with no per-batch state kept between calls.
    /// </summary>
    public class V9CompanyCreationSyncQueueHandler : IQueueHandler
    {
        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient;
        private readonly IScheduler _scheduler;
        private readonly LoggingDriver _logger;

        //add constructor for DI
        public V9CompanyCreationSyncQueueHandler(AppSettings settings, IHttpClientFactory factory, IScheduler scheduler)
        {
            _settings = settings;
            // The named client is used for both the portal POST and the status GET, so the
            // five-minute Timeout set before the first POST also applies to later status checks.
            _httpClient = factory.CreateClient("DefaultClient");
            _scheduler = scheduler;
            // The logger is built from the settings here rather than injected, so it uses the same
            // configuration as the rest of the handler.
            _logger = new LoggingDriver(settings);
        }

        // Logs a single V9CompanyCreationSyncInfo queue message
        public async Task ProcessQueueAsync(MessageQueueVM messageQueueVM)
        {
            // Only writes the message id to the console; no request is sent and the queue row is
            // not updated by this method.
            Console.WriteLine($"Processing single V9CompanyCreationSyncInfo for MessageId: {messageQueueVM.Id}");
            await Task.CompletedTask;
        }

        // Process V9CompanyCreationSyncInfo
        public async Task ProcessQueuesInBulkAsync(List<MessageQueueVM> messageQueueVMs)
        {
            // Null or empty input returns before any database work, so no row changes status.
            if (messageQueueVMs == null || messageQueueVMs.Count == 0)
            {
                Console.WriteLine("No messages to process.");
                return;
            }

            // The Details of every message are read; each holds a JSON array of requests.
            var details = messageQueueVMs.Select(x => x.Details).Where(x => x != null).ToList();

            List<CompanyCreationDetailsVM> detailsVMs = new List<CompanyCreationDetailsVM>();

            bool updateSyncStatus = false;

            // When every message has null Details nothing is sent and no row is updated, so those
            // messages keep their current status.
            if (details.Any())
            {
                // The requests of every message are joined; a "null" Details adds none.
                detailsVMs = details.SelectMany(x => JsonConvert.DeserializeObject<List<CompanyCreationDetailsVM>>(x) ?? new List<CompanyCreationDetailsVM>()).ToList();

                List<Dictionary<string, object>> jobIds = new List<Dictionary<string, object>>();
                List<CompanyCreationRequestVM> payload = new List<CompanyCreationRequestVM>();
                if (detailsVMs != null)
                {
                    foreach (CompanyCreationDetailsVM detailsVM in detailsVMs)
                    {
                        // Each detail is copied field by field; its Id becomes CompanyRequestId,
                        // which is later used as the JobId and as the key for the status check.
                        payload.Add(new CompanyCreationRequestVM
                        {
                            CompanyRequestId = detailsVM.Id,
                            ServerGuid = detailsVM.ServerGuid,
                            CompanyName = detailsVM.CompanyName,
                            CompanyId = detailsVM.CompanyId,
                            UserEmailAddress = detailsVM.UserEmailAddress,
                            OdooPartnerId = detailsVM.OdooPartnerId,
                            ResellerId = detailsVM.ResellerId,
                            AccountManagerId = detailsVM.AccountManagerId,
                            RequestFinancialEntityName = detailsVM.RequestFinancialEntityName,
                            RequestBillingActivationDate = detailsVM.RequestBillingActivationDate,
                            RequestBillingPaymentTerm = detailsVM.RequestBillingPaymentTerm,
                            RequestBillingCycle = detailsVM.RequestBillingCycle,
                            SalesOrderId = detailsVM.SalesOrderId,
                            ProductType = detailsVM.ProductType,
                            RequestType = detailsVM.RequestType,
                            FileIds = detailsVM.FileIds,
                            Industry = detailsVM.Industry,
                            Phone = detailsVM.Phone,
                            ProjectId = detailsVM.ProjectId
                        });

                    }
                    // jobIds starts empty. Requests that fail the server, entity-name or email
                    // checks add no entry, and a request confirmed inside the timeout retry loop
                    // adds two entries, both true.
                    jobIds = await ProcessCompanyCreationQueuesInBulkAsync(payload, jobIds);
                    // All returns true for an empty list, so a batch whose Details hold only empty
                    // arrays, or whose requests all fail the checks, is marked Done. An entry with
                    // no Success key or a non-bool value counts as a failure.
                    updateSyncStatus = jobIds.All(x =>
                    {
                        if (x.ContainsKey("Success"))
                        {
                            var val = x["Success"];
                            return val is bool b && b;
                        }
                        return false;
                    });

                    try
                    {

                        // The outcome is all-or-nothing for the batch: one failed request marks
                        // every message Failed, including messages whose requests succeeded.
                        if (updateSyncStatus)
                        {
                            using var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
                            await conn.OpenAsync();
                            // The connection string does not fix the schema; MessageQueues is read
                            // from TelvodexExternal, so this switch must run before the transaction
                            // starts.
                            await conn.ChangeDatabaseAsync("TelvodexExternal");
                            // Every row update joins this transaction, so the rows change together
                            // at the commit; an exception before the commit leaves it uncommitted
                            // and goes to the catch below.
                            using var transaction = await conn.BeginTransactionAsync();

                            string updateQuery = @"
                            UPDATE MessageQueues 
                            SET Status = @Status, UpdatedUtcDateTime = @UpdatedUtcDateTime 
                            WHERE Id = @Id;";

                            using var cmd = new MySqlCommand(updateQuery, conn, transaction);
                            // Parameters are declared once and only their values change per row,
                            // so one command serves the whole batch.
                            cmd.Parameters.Add("@Status", MySqlDbType.VarChar);
                            cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.DateTime);
                            cmd.Parameters.Add("@Id", MySqlDbType.Int64);

                            foreach (var messageQueueVM in messageQueueVMs)
                            {
                                cmd.Parameters["@Status"].Value = "Done";
                                // UtcNow is read per row, so timestamps within one batch can
                                // differ slightly.
                                cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;
                                cmd.Parameters["@Id"].Value = messageQueueVM.Id;

                                await cmd.ExecuteNonQueryAsync();
                            }

                            await transaction.CommitAsync();
                            Console.WriteLine("Successfully updated MessageQueues status to 'Done'.");
                            await _logger.LogSuccessAsync("Done V9CompanyCreationSyncInfoJob ProcessQueuesInBulkAsync", JsonConvert.SerializeObject(messageQueueVMs, Formatting.Indented));
                        }
                        else
                        {
                            using var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
                            await conn.OpenAsync();
                            await conn.ChangeDatabaseAsync("TelvodexExternal");
                            using var transaction = await conn.BeginTransactionAsync();

                            // RetryCount is incremented in SQL from the stored value, so each
                            // failed batch adds one to every message in it.
                            string updateQuery = @"
                            UPDATE MessageQueues 
                            SET Status = @Status, RetryCount = RetryCount + 1, UpdatedUtcDateTime = @UpdatedUtcDateTime 
                            WHERE Id = @Id;";

                            using var cmd = new MySqlCommand(updateQuery, conn, transaction);
                            cmd.Parameters.Add("@Status", MySqlDbType.VarChar);
                            cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.DateTime);
                            cmd.Parameters.Add("@Id", MySqlDbType.Int64);

                            foreach (var messageQueueVM in messageQueueVMs)
                            {
                                cmd.Parameters["@Status"].Value = "Failed";
                                cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;
                                cmd.Parameters["@Id"].Value = messageQueueVM.Id;

                                await cmd.ExecuteNonQueryAsync();
                            }

                            await transaction.CommitAsync();
                            Console.WriteLine("MessageQueues status updated to 'Failed' and RetryCount incremented.");
                            await _logger.LogErrorAsync("ProcessQueuesInBulkAsync", $"Error processing message queue: {JsonConvert.SerializeObject(messageQueueVMs)}");
                        }


                    }
                    catch (Exception ex)
                    {
                        // Database errors in either branch end here and are only logged; the rows
                        // keep their previous status.
                        Console.WriteLine($"Error processing bulk queue: {ex}");
                        await _logger.LogErrorAsync("ProcessQueuesInBulkAsync", ex.Message);
                    }
                }
                
            }
        }

        // Sends each company creation request and collects the job results
        private async Task<List<Dictionary<string, object>>> ProcessCompanyCreationQueuesInBulkAsync(List<CompanyCreationRequestVM> payloads, List<Dictionary<string, object>> jobIds)
        {
            // These live outside the loop and are reset for every payload; without the reset a
            // request would inherit the previous result or a spent retry budget.
            bool finalSuccess = false;
            int validateRetryCount = 0;
            int validateMaxRetry = 5;

            foreach (CompanyCreationRequestVM payload in payloads)
            {
                finalSuccess = false;
                validateRetryCount = 0;

                string targetServerGuid = payload.ServerGuid;
                string userEmailAddress = payload.UserEmailAddress;
                string requestFinancialEntityName = payload.RequestFinancialEntityName;

                // Only requests whose ServerGuid equals this server's, by exact case-sensitive
                // comparison, are sent; others, like those with an empty entity name or email, are
                // logged and get no entry in jobIds.
                if (targetServerGuid == _settings.ServerGuid)
                {
                    if (requestFinancialEntityName != null && requestFinancialEntityName != "")
                    {
                        if (userEmailAddress != null && userEmailAddress != "")
                        {
                            try
                            {

                                //StartV9CompanyV2
                                var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

                                var url = $"{_settings.V9PortalURL}AccountInfo/StartV9CompanyV2";

                                // The file is named by local time to the second and File.Create
                                // overwrites, so two requests in the same second leave only the
                                // later dump. A failure to write throws into the catch before the
                                // POST is made.
                                string filePath = $@"C:\IxroLinModules\SuperbugV2\log\StartV9Company_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
                                using (FileStream createStream = File.Create(filePath))
                                {
                                    System.Text.Json.JsonSerializer.Serialize(createStream, payload, new JsonSerializerOptions { WriteIndented = true });
                                }

                                // HttpClient refuses a Timeout change once it has sent a request,
                                // so the value is only assigned while it still differs from five
                                // minutes.
                                if (_httpClient.Timeout != TimeSpan.FromMinutes(5))
                                {
                                    _httpClient.Timeout = TimeSpan.FromMinutes(5);
                                }

                                var response = await _httpClient.PostAsync(url, content);

                                // 408 and 504 are the standard HTTP timeout codes; 522 and 524 are
                                // Cloudflare's connection and origin timeouts. These statuses skip
                                // EnsureSuccessStatusCode so the status check can decide the
                                // result.
                                int[] timeoutStatusCodes = new int[] { 408, 504, 524, 522 };

                                // Check for Cloudflare timeout
                                if (timeoutStatusCodes.Contains((int)response.StatusCode))
                                {
                                    Console.WriteLine("Cloudflare timeout detected.");

                                }
                                else
                                {
                                    // Any other non-2xx status throws here, skipping the body and
                                    // landing in the catch with finalSuccess false.
                                    response.EnsureSuccessStatusCode();
                                    await _logger.LogSuccessAsync("Start V9 Company API Status Code", $"Status code: {(int)response.StatusCode}");
                                }

                                // After a timeout status the body is still read and tested below;
                                // unless it parses as an id, companyId stays null and the retry
                                // loop decides the result.
                                var result = await response.Content.ReadAsStringAsync();

                                var cleanedResult = result ?? string.Empty;

                                Console.WriteLine("📌 API Response: " + cleanedResult);

                                // companyId stays null when the body is neither JSON-like nor an
                                // integer, such as an empty body or plain text. A body of 42
                                // passes TryParse and deserializes to 42; a body starting with {
                                // or [ that is not a number makes DeserializeObject throw,
                                // reaching the catch with finalSuccess false, so the retry loop
                                // does not run.
                                long? companyId = null;

                                // ✅ Validate JSON before deserialization
                                if (!cleanedResult.TrimStart().StartsWith("{") &&
                                    !cleanedResult.TrimStart().StartsWith("[") &&
                                    !long.TryParse(cleanedResult, out _))
                                {
                                    Console.WriteLine("📌 Invalid JSON response: " + cleanedResult);
                                }
                                else
                                {
                                    companyId = JsonConvert.DeserializeObject<long?>(cleanedResult);
                                }

                                if (companyId != null)
                                {
                                    // A positive id counts as created; zero or a negative id such
                                    // as -1 is a failure and no status check is made.
                                    if (companyId > 0)
                                    {
                                        finalSuccess = true;
                                        Console.WriteLine("📌 New CompanyId createtd: " + companyId);
                                        await _logger.LogSuccessAsync("New CompanyId", $"CompanyId created: {companyId}");
                                        // The true set above is replaced by a single status check,
                                        // so success here needs the central server to report
                                        // PendingActivation at once; this path has no retries.
                                        finalSuccess = await ValidateProcessCompanyCreationStatus(payload);
                                    }
                                    else
                                    {
                                        Console.WriteLine("Company creation failed " + companyId);
                                        await _logger.LogErrorAsync("Company creation failed", $"Company creation failed: {companyId}");
                                    }
                                }
                                else if (timeoutStatusCodes.Contains((int)response.StatusCode))
                                {
                                    // Only a timeout status with no usable id reaches this loop:
                                    // up to five status checks with a 30 s wait between them and
                                    // none after the last, so at most four waits, two minutes in
                                    // all.
                                    while (validateRetryCount < validateMaxRetry)
                                    {

                                        finalSuccess = await ValidateProcessCompanyCreationStatus(payload);
                                        if (finalSuccess)
                                        {
                                            // On success this entry is added and the loop exits;
                                            // the entry after the catch is added as well, so the
                                            // request appears twice with Success true.
                                            jobIds.Add(new Dictionary<string, object>
                                                {
                                                    { "JobId", payload.CompanyRequestId },
                                                    { "Success", finalSuccess }
                                                });
                                            break; // Exit loop on success
                                        }

                                        validateRetryCount++;

                                        // Wait before retrying
                                        if (validateRetryCount < validateMaxRetry)
                                        {
                                            int delaySeconds = 30;
                                            Console.WriteLine($"Retry attempt {validateRetryCount}, waiting {delaySeconds} seconds...");
                                            await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
                                        }
                                    }
                                }


                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Error calling start V9 company API : {ex}");
                                await _logger.LogErrorAsync("Error calling start v9 company API", ex.Message);
                            }
                            // Every request that passed the three checks gets an entry here,
                            // whether the try finished or threw, carrying finalSuccess as last
                            // set.
                            jobIds.Add(new Dictionary<string, object>
                            {
                                { "JobId", payload.CompanyRequestId },
                                { "Success", finalSuccess }
                            });
                        }
                        else
                        {
                            Console.WriteLine("Company creation request is invalid. requestFinancialEntityName: " + requestFinancialEntityName + ", userEmailAddress: " + userEmailAddress);
                            await _logger.LogErrorAsync("Company creation request is invalid", "requestFinancialEntityName: " + requestFinancialEntityName + ", userEmailAddress: " + userEmailAddress);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Company creation request is invalid. requestFinancialEntityName: " + requestFinancialEntityName + ", userEmailAddress: " + userEmailAddress);
                        await _logger.LogErrorAsync("Company creation request is invalid", "requestFinancialEntityName: " + requestFinancialEntityName + ", userEmailAddress: " + userEmailAddress);
                    }
                }
                else
                {
                    Console.WriteLine("Company creation request is invalid. requestFinancialEntityName: " + requestFinancialEntityName + ", userEmailAddress: " + userEmailAddress);
                    await _logger.LogErrorAsync("Company creation request is invalid", "requestFinancialEntityName: " + requestFinancialEntityName + ", userEmailAddress: " + userEmailAddress);
                }

            }

            // Returns the same list instance that was passed in, with the new entries appended.
            return jobIds;
        }

        // Method to validate process company creation status
        public async Task<bool> ValidateProcessCompanyCreationStatus(CompanyCreationRequestVM payload)
        {
            bool finalSuccess = false;
            try
            {
                // Unlike the POST, which goes to V9PortalURL, the status is read from
                // CentralServerURL, keyed by CompanyRequestId in the query string.
                string getCompanyCreationStatusUrl = _settings.CentralServerURL + "AccountInfo/GetCompanyCreationStatus?CompanyRequestId=" + $"{payload.CompanyRequestId}";

                var response = await _httpClient.GetAsync(getCompanyCreationStatusUrl);
                // A non-2xx status throws and the catch makes the method return false.
                response.EnsureSuccessStatusCode();

                var cleanedResult = await response.Content.ReadAsStringAsync();

                Console.WriteLine("📌 API Response: " + cleanedResult);

                // The body must be a quoted JSON string such as "PendingActivation"; unquoted text
                // makes DeserializeObject throw and a JSON null yields null, both ending as false.
                var status = JsonConvert.DeserializeObject<string>(cleanedResult);

                // Only the exact, case-sensitive value PendingActivation counts as success; any
                // other status returns false.
                if (status != "PendingActivation")
                {
                    Console.WriteLine("Company creation fail to update status to pending activation");
                }
                else
                {
                    finalSuccess = true;
                    Console.WriteLine("Company creation updated status to pending activation");
                    await _logger.LogSuccessAsync("Company creation updated status", "Company creation status: " + status);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error calling get company creation status API.");
                // The full exception text is logged, not just its message, so the stack trace is
                // kept for status-check failures.
                await _logger.LogErrorAsync("Error calling get company creation status API", $"{ex}");
            }
            return finalSuccess;
        }

        // Method to determine retry delay based on retry count
        public int RetryAutoRecovery(int retryCount)
        {
            int delaySeconds = 0;

            // Maps retry count to delay in seconds: 1 gives 0, 2 gives 30, 3 gives 120, and any
            // other count, including 0, negatives and 4 or more, gives 0.
            switch (retryCount)
            {
                case 1:
                    // Retry immediately
                    break;
                case 2:
                    delaySeconds = 30;
                    break;
                case 3:
                    delaySeconds = 120;
                    break;
                default:
                    break;
            }
            return delaySeconds;
        }

    }
}
