/*
 * Pulls pending configuration jobs from the central server, copies them into a MariaDB message
 * queue in batches, and reports each job's progress back to the server. Quartz calls Execute. For
 * each job type, Execute calls GetJobConfigurationAsync, which fetches the jobs, keeps those of
 * that type and marks them Retrieved. It then calls InsertIntoQueue for each batch, which writes
 * one queue row and marks the batch's jobs Queued. Both status reports go through
 * CSCUpdateJobStatusInBulkAsync. Failures are caught at each level and written to the console and
 * to LoggingDriver, so one failing batch or type does not stop the rest.
 */
using Newtonsoft.Json;
using Quartz;
using SuperbugV2.Enum;
using SuperbugV2.ViewModel;
using System.Net.Http;
using System.Text;
using MySql.Data.MySqlClient;
using Microsoft.Extensions.Configuration;

namespace SuperbugV2.Driver
{

    public class JobConfigurationSyncInfoDriver : IJob
    {
        /// <summary>
        /// Supplies the batch size, central server base URL, server GUID and MariaDB connection
        /// string used below.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient;
        private readonly IScheduler _scheduler;
        private readonly LoggingDriver _logger;

        public JobConfigurationSyncInfoDriver(AppSettings settings, IHttpClientFactory factory, IScheduler scheduler)
        {
            _settings = settings;
            // Uses the named client "DefaultClient", so any base address, timeout or handlers come
            // from that registration.
            _httpClient = factory.CreateClient("DefaultClient");
            _scheduler = scheduler;
            // Built from the same settings, so success and error logs go to the same MariaDB
            // server as the queue rows.
            _logger = new LoggingDriver(settings);
        }

        public async Task Execute(IJobExecutionContext context)
        {
            // All exceptions are caught and printed here rather than rethrown, so Quartz sees the
            // run as completed even when it fails.
            try
            {
                Console.WriteLine("Sync job started...");

                var jobTypes = new List<string>
                {
                    "ScalingThreshold",
                    "PageAccess"
                };

                var queueTypes = new List<string>
                {
                    "JobConfigurationSyncInfo",
                    "PageAccessSyncInfo",
                };

                var msgTypes = new List<string>
                {
                    "MariaEntityThreshold",
                    "RccpCompanyFiles"
                };

                // The three lists are paired by position, so they must stay the same length and
                // order. For example, index 1 maps "PageAccess" to queue type "PageAccessSyncInfo"
                // and message "RccpCompanyFiles". A duplicate job type would make ToDictionary
                // throw.
                var queueMapping = jobTypes
                    .Select((jobType, index) => new
                    {
                        JobType = jobType,
                        QueueType = queueTypes[index],
                        MsgType = msgTypes[index]
                    })
                    .ToDictionary(
                        x => x.JobType,
                        x => new { x.QueueType, x.MsgType }
                    );

                foreach (var type in jobTypes)
                {
                    // Each type makes its own GetPendingJobs call and keeps only jobs of that
                    // type, so the server is queried once per entry in jobTypes.
                    var jobConfiguration = await GetJobConfigurationAsync(type);
                    if (jobConfiguration == null || jobConfiguration.Count == 0)
                    {
                        Console.WriteLine("No job configuration found to insert into queue.");
                        continue;
                    }

                    int batchSize = _settings.BatchSize;
                    int total = jobConfiguration.Count;
                    if (jobConfiguration.Count > 0)
                    {
                        // Splits the list into consecutive slices. With 250 jobs and a batch size
                        // of 100, i takes 0, 100 and 200, giving batches of 100, 100 and 50, and
                        // the last log line reads "Inserted batch 3 (250/250)".
                        for (int i = 0; i < total; i += batchSize)
                        {
                            var batch = jobConfiguration.Skip(i).Take(batchSize).ToList();
                            // Each batch becomes one queue row. InsertIntoQueue catches its own
                            // errors, so a failed batch is logged and the loop moves on to the
                            // next.
                            await InsertIntoQueue(batch, queueMapping[type].QueueType, queueMapping[type].MsgType);
                            Console.WriteLine($"Inserted batch {i / batchSize + 1} ({i + batch.Count}/{total})");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error running sync job: {ex}");
            }
        }

        //after call api GetPendingJobs to call CSC update job status Api
        private async Task InsertIntoQueue(List<Dictionary<string, object>> payload, string queueType, string msgType)
        {
            // Skips an empty batch, so no empty row is written and no status update is sent.
            if (payload == null || payload.Count == 0)
            {
                Console.WriteLine("No data to insert into the queue.");
                return;
            }

            try
            {
                using var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
                await conn.OpenAsync();
                // The queue table lives in the TelvodexExternal database, while LoggingDriver
                // writes to DatamanExternal using the same connection string.
                await conn.ChangeDatabaseAsync("TelvodexExternal");

                string insertQuery = @"
                INSERT INTO MessageQueues (Type, Details, Status, Message, CreatedUtcDateTime, UpdatedUtcDateTime)
                VALUES (@Type, @Details, @Status, @Message, @CreatedUtcDateTime, @UpdatedUtcDateTime);";

                // The single insert runs in a transaction. If the insert throws, disposing the
                // transaction rolls it back, and the catch below skips the Queued status update.
                using var transaction = await conn.BeginTransactionAsync();
                using var cmd = new MySqlCommand(insertQuery, conn, transaction);

                cmd.Parameters.Add("@Type", MySqlDbType.Text);
                cmd.Parameters.Add("@Details", MySqlDbType.LongText);
                cmd.Parameters.Add("@Status", MySqlDbType.Text);
                cmd.Parameters.Add("@Message", MySqlDbType.Text);
                cmd.Parameters.Add("@CreatedUtcDateTime", MySqlDbType.DateTime);
                cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.DateTime);

                // The whole batch is stored as one indented JSON array in Details, so a consumer
                // reads every job of the batch from a single row.
                cmd.Parameters["@Details"].Value = JsonConvert.SerializeObject(payload, Formatting.Indented);
                cmd.Parameters["@Type"].Value = queueType;
                cmd.Parameters["@Status"].Value = "New";
                cmd.Parameters["@Message"].Value = msgType;
                cmd.Parameters["@CreatedUtcDateTime"].Value = DateTime.UtcNow;
                cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;

                await cmd.ExecuteNonQueryAsync();
                await transaction.CommitAsync();

                // The logger truncates this JSON to 1000 characters, so a large batch is only
                // partly recorded in the log.
                await _logger.LogSuccessAsync($"Done InsertIntoQueue {queueType} Data", JsonConvert.SerializeObject(payload, Formatting.Indented));

                //call CSC update job status
                var jsonStr = JsonConvert.SerializeObject(payload);

                // Round-trips the dictionaries through JSON to recover a typed Id for every job,
                // using the ScalingThresholdJobVM shape for every job type, PageAccess included.
                var list = JsonConvert.DeserializeObject<List<ScalingThresholdJobVM>>(jsonStr);
                var statuses = new List<ConfigurationJobStatusVM>();
                foreach (var job in list)
                {
                    statuses.Add(new ConfigurationJobStatusVM()
                    {
                        Id = job.Id,
                        Status = ConfigurationJobStatusEnum.Queued.ToString(),
                        RetryCount = null,
                        LastError = null
                    });
                }

                // Queued is reported only after the commit, so a job marked Queued on the server
                // has a committed queue row.
                if (statuses.Count > 0)
                {
                    await CSCUpdateJobStatusInBulkAsync(statuses);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error inserting into queue: {ex}");
                // Only the exception message goes to the database; the full exception with its
                // stack trace goes to the console.
                await _logger.LogErrorAsync("Insert into MessageQueue", ex.Message);
            }
        }

        private async Task<List<Dictionary<string, object>>> GetJobConfigurationAsync(string type)
        {
            var data = new List<ScalingThresholdJobVM>();
            // Stays an empty list when the request fails or the response deserializes to null, so
            // those cases reach Execute as an empty result.
            var jobConfiguration = new List<Dictionary<string, object>>();

            try
            {
                string url = $"{_settings.CentralServerURL}DataManagerExternal/GetPendingJobs?serverGuid={_settings.ServerGuid}";

                var response = await _httpClient.GetAsync(url);
                // A non-success HTTP status throws here, lands in the catch and yields the empty
                // list.
                response.EnsureSuccessStatusCode();

                string responseText = await response.Content.ReadAsStringAsync();
                Console.WriteLine("📌 API Response: " + responseText);

                var resultData = JsonConvert.DeserializeObject<ConfigurationJobApiResponse>(responseText,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                });

                if (resultData != null)
                {
                    // Keeps only jobs whose Type equals the requested type; a missing Data array
                    // gives an empty list.
                    data = resultData.Data?.Where(x => x.Type == type).ToList() ?? [];

                    // Converts the typed jobs into dictionaries by serializing and then
                    // deserializing them. The keys are the JSON names Newtonsoft produces for
                    // ScalingThresholdJobVM with default settings.
                    jobConfiguration = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(
                       JsonConvert.SerializeObject(data)
                    );

                    //call CSC update job status (Retrieved)

                    var statuses = new List<ConfigurationJobStatusVM>();
                    // Jobs are marked Retrieved as soon as they are fetched, before any queue
                    // insert, so they keep that status if the insert later fails.
                    foreach (var job in data)
                    {
                        statuses.Add(new ConfigurationJobStatusVM()
                        {
                            Id = job.Id,
                            Status = ConfigurationJobStatusEnum.Retrieved.ToString(),
                            RetryCount = null,
                            LastError = null
                        });
                    }

                    if (statuses.Count > 0)
                    {
                        await CSCUpdateJobStatusInBulkAsync(statuses);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching Job Configuration : {ex}");
                await _logger.LogErrorAsync("Error fetching sync configuration jobs from API", ex.Message);
            }

            return jobConfiguration;
        }

        public async Task<bool> CSCUpdateJobStatusInBulkAsync(List<ConfigurationJobStatusVM> payload)
        {
            // The status is taken from the first entry only for the console messages; each caller
            // in this file sends a single status per list.
            var status = payload.Select(x => x.Status).FirstOrDefault();
            try
            {
                var jsonData = new StringContent(
                JsonConvert.SerializeObject(payload),
                Encoding.UTF8,
                "application/json"
                );

                string url = $"{_settings.CentralServerURL}DataManagerExternal/UpdateJobStatus";
                var response = await _httpClient.PostAsync(url, jsonData);
                response.EnsureSuccessStatusCode();

                string responseText = await response.Content.ReadAsStringAsync();
                Console.WriteLine("📌 API Response: " + responseText);

                var resultData = JsonConvert.DeserializeObject<ConfigurationJobApiResponse>(responseText,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore,
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                });

                if (resultData != null)
                {
                    // Success is decided by the Status field in the response body, not only by the
                    // HTTP code. The callers in this file ignore the returned value.
                    var success = resultData.Status == 200;
                    if (success)
                    {
                        Console.WriteLine($"Successfully call CSC update job status Api to {status}.");
                        return true;
                    }
                    else
                    {
                        Console.WriteLine($"Failed call CSC update job status Api to {status}.");
                        return false;
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error calling CSC update job status Api: {ex}");
                await _logger.LogErrorAsync("Call CSC update job status Api", ex.Message);
            }

            // Reached on an exception or when the body deserializes to null; both are reported as
            // failure.
            return false;
        }
    }
}
