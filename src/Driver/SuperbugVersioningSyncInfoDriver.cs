/*
 * Runs as a Quartz job that reports this build's version to a central server, after checking it
 * against the latest pending version-update request. Execute reads the version from the assembly's
 * informational version and, if that is empty, stops there. It then loads the newest
 * SuperbugVersioningSyncInfo row from MessageQueues and expands its Details JSON into a list of
 * version entries. When entries exist, at least one must equal the running version, or the job
 * logs a failure and skips the report. Otherwise the version is POSTed with up to three attempts,
 * and an older table-based lookup of the current version is kept alongside.
 */
using Newtonsoft.Json;
using Quartz;
using System.Text;
using SuperbugV2.Utils;
using System;
using System.Reflection;
using SuperbugV2.ViewModel;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System.Diagnostics.Metrics;

namespace SuperbugV2.Driver
{
    public class SuperbugVersioningSyncInfoDriver : IJob
    {
        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Kept together with the scheduler only so that each POST run can build its own Utility
        /// for retry delays.
        /// </summary>
        private readonly IHttpClientFactory _factory;
        private readonly IScheduler _scheduler;
        private readonly LoggingDriver _logger;

        public SuperbugVersioningSyncInfoDriver(AppSettings settings, IHttpClientFactory factory, IScheduler scheduler)
        {
            _settings = settings;
            _factory = factory;
            // Uses the "DefaultClient" named client once per job instance, so the same client
            // serves every retry attempt of a run.
            _httpClient = factory.CreateClient("DefaultClient");
            _scheduler = scheduler;
            _logger = new LoggingDriver(settings);
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                Console.WriteLine("Sync central versioning job started...");
                
                bool success = false;

                // An empty result covers both a missing informational version and one whose part
                // before '+' is empty.
                string currentVersion = await GetCurrentVersionAsyncV2();
                if (string.IsNullOrEmpty(currentVersion))
                {
                    string message = "No current SuperbugV2 version found.";
                    Console.WriteLine(message);
                    await _logger.LogErrorAsync("Error posting sync versioning from API)", message);
                    return;
                }
                var requestVersionInfo = await GetRequestVersionAsync();
                // An empty list means no request row, an unreadable row, or Details with no
                // entries; all are treated as nothing to verify, so the version is still reported.
                if (requestVersionInfo != null && requestVersionInfo.Count > 0)
                {
                    success = await GetMatchRequestCurrentVersionAsync(requestVersionInfo, currentVersion);
                }
                else
                {
                    success = true;
                }

                // Reached only when request entries exist but none of them equals the running
                // version.
                if (success == false)
                {
                    string message = "SuperbugV2 failed to update.";
                    Console.WriteLine(message);
                    await _logger.LogErrorAsync("Error posting sync versioning from API)", message);
                    return;
                }

                await PostCentralSyncVersioningAsyncV2(currentVersion);
            }
            catch (Exception ex)
            {
                // Exceptions that reach here, such as malformed Details JSON thrown from
                // GetRequestVersionAsync, go to the console only and not to the logger.
                Console.WriteLine($"Error running sync job: {ex}");
            }
        }

        /// <summary>
        /// The payload is returned whatever the outcome; with an empty version no request is sent
        /// and a default payload comes back. Execute ignores the returned value.
        /// </summary>
        private async Task<PostSyncVersioniongPayload> PostCentralSyncVersioningAsyncV2(string currentVersion)
        {
            Utility util = new Utility(_settings, _factory, _scheduler);
            PostSyncVersioniongPayload payload = new PostSyncVersioniongPayload();
            int retryCount = 0;
            int maxRetry = 3;

            if (!string.IsNullOrEmpty(currentVersion))
            {
                // payload
                payload = new PostSyncVersioniongPayload
                {
                    ServerGuid = _settings.ServerGuid,
                    CurrentVersionId = currentVersion,
                };

                // With maxRetry 3 there are at most three POSTs and two delays. A non-success
                // status and a thrown exception each count as one failed attempt.
                while (retryCount < maxRetry)
                {
                    // Set up retry logic
                    try
                    {
                        var stringContent = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                        // compose URL
                        string url = _settings.CentralServerURL + "api/SuperbugVersioning/SyncAllServerSuperbugVersion";
                        HttpResponseMessage message = await _httpClient.PostAsync(url, stringContent);
                        if (!message.IsSuccessStatusCode)
                        {
                            int statusCode = (int)message.StatusCode;
                            string response = await message.Content.ReadAsStringAsync();
                            Console.WriteLine($"Failed to sync Superbug version to CSC: {statusCode}" + response);
                            await _logger.LogErrorAsync("Failed to sync Superbug version to CSC", $"{statusCode}: {response}");
                            retryCount++;
                        }
                        else
                        {
                            Console.WriteLine("Successfully sync Superbug version to CSC.");
                            await _logger.LogSuccessAsync("Successfully sync Superbug version to CSC", JsonConvert.SerializeObject(payload));
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        retryCount++;
                        Console.WriteLine($"Error calling CSC sync Superbug version (RetryCount {retryCount}): {ex.Message}");
                        await _logger.LogErrorAsync($"Error calling CSC sync Superbug version (RetryCount {retryCount})", ex.Message);
                    }

                    // The delay is skipped after the final failure, so the loop ends without
                    // waiting; for example, three failures give retryCount 3 and an immediate
                    // break.
                    if (retryCount >= maxRetry)
                        break;
                    else
                    {
                        //exponential back-off delay
                        int retryAfterSec = util.RetryAutoRecovery(retryCount);
                        Console.WriteLine($"Retry attempt {retryCount}, waiting {retryAfterSec} seconds...");
                        // only use Task.Delay in async method
                        await Task.Delay(TimeSpan.FromSeconds(retryAfterSec));
                    }
                }
            }
            return payload;
        }

        /// <summary>
        /// Returns a list of dictionaries keyed JobId, Version, Changelog, ReleaseFile and Stage,
        /// one per entry in the newest message's Details. It returns an empty list when no row
        /// exists or the query fails.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> GetRequestVersionAsync()
        {
            var messageQueueVMs = new List<MessageQueueVM>();
            var requestVersionInfoVm = new List<VersionRegistryVM>();
            var requestVersionInfo = new List<Dictionary<string, object>>();
            // Step 1: Get version update info from MessageQueue
            try
            {
                using MySqlConnection conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
                await conn.OpenAsync();
                // The tables live in TelvodexExternal, whatever database the connection string
                // names.
                await conn.ChangeDatabaseAsync("TelvodexExternal");

                using (MySqlTransaction transaction = await conn.BeginTransactionAsync())
                {
                    // LIMIT 1 means at most one message row is read, so every entry returned
                    // shares a single JobId.
                    var query = @"SELECT * FROM MessageQueues 
                                WHERE Type = 'SuperbugVersioningSyncInfo'
                                -- AND Status = @Status  
                                ORDER BY UpdatedUtcDateTime DESC
                                LIMIT 1;";
                    using (MySqlCommand cmd = new MySqlCommand(query, conn, transaction))
                    {
                        // The parameter is bound but the query text does not reference @Status, so
                        // rows are not filtered by status.
                        cmd.Parameters.Add("@Status", MySqlDbType.VarChar);
                        cmd.Parameters["@Status"].Value = "New";
                        using var reader = await cmd.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            // Directly read each column
                            var row = new Dictionary<string, object?>();

                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string columnName = reader.GetName(i);
                                object? value = reader.IsDBNull(i) ? null : reader.GetValue(i);

                                row[columnName] = value;
                            }

                            // Check for Id key (safe)
                            if (row.ContainsKey("Id") && row["Id"] != null)
                            {
                                messageQueueVMs.Add(new MessageQueueVM
                                {
                                    Id = Convert.ToInt32(row["Id"]),
                                    Type = row["Type"]?.ToString(),
                                    Details = row["Details"]?.ToString(),
                                    Status = row["Status"]?.ToString(),
                                    Message = row["Message"]?.ToString(),
                                    CreatedUtcDateTime = Convert.ToDateTime(row["CreatedUtcDateTime"]),
                                });
                            }
                        }
                        reader.Close();

                        if (messageQueueVMs.Count > 0)
                        {
                            Console.WriteLine("Successfully get versioning update request.");
                            await _logger.LogSuccessAsync("Successfully get versioning update request", JsonConvert.SerializeObject(messageQueueVMs, Newtonsoft.Json.Formatting.Indented));
                        }
                        else
                        {
                            Console.WriteLine("No versioning update request found.");
                            await _logger.LogSuccessAsync("No versioning update request found.", JsonConvert.SerializeObject(messageQueueVMs, Newtonsoft.Json.Formatting.Indented));
                            // Returning here keeps Step 2 from running on an empty message list.
                            return requestVersionInfo;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to query MessageQueue and get versioning update request.");
                await _logger.LogErrorAsync("Failed to query MessageQueue and get versioning update request.", $"{ex}");
                return requestVersionInfo;
            }

            // Step2 : Transfer to RequestVersionInfo
            foreach (var item in messageQueueVMs)
            {
                //Get Job Id
                int jobId = item.Id;
                //Get Version, Changelog and ReleaseFile from Details
                string? details = item.Details;
                // Deserialization runs outside the try block, so invalid JSON in Details
                // propagates to Execute's catch instead of yielding an empty list.
                var versionInfoList = string.IsNullOrEmpty(details) ? null : JsonConvert.DeserializeObject<List<VersionRegistryVM>>(details);
                if(versionInfoList != null)
                {
                    foreach(VersionRegistryVM versionRegistryVM in versionInfoList)
                    {
                        requestVersionInfoVm.Add(new RequestVersionInfoVM
                        {
                            JobId = jobId,
                            Version = versionRegistryVM.Version,
                            Changelog = versionRegistryVM.Changelog,
                            ReleaseFile = versionRegistryVM.ReleaseFile,
                            Stage = versionRegistryVM.Stage
                        });
                    }
                }
            }
            
            // Convert List<RequestVersionInfoVM> to "List<Dictionary<string, object>>"
            if (requestVersionInfoVm.Count > 0)
            {
                // The JSON round trip turns the typed entries into dictionaries; whole numbers
                // such as JobId come back as long, which is why the reader side converts them with
                // Convert.ToInt32.
                requestVersionInfo = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(JsonConvert.SerializeObject(requestVersionInfoVm));
            }

            return requestVersionInfo;
        }

        /// <summary>
        /// Reads the newest SuperbugVersion row and returns zero or one dictionary built from its
        /// Version and UpdatedUtcDateTime. Query failures are logged and produce an empty list
        /// rather than an exception.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> GetCurrentVersionAsync()
        {
            var superbugVersionVMs = new List<SuperbugVersionVM>();
            var currentVersionInfo = new List<Dictionary<string, object>>();
            try
            {
                using MySqlConnection conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
                await conn.OpenAsync();
                await conn.ChangeDatabaseAsync("TelvodexExternal");

                using (MySqlTransaction transaction = await conn.BeginTransactionAsync())
                {
                    var query = @"
                                SELECT * FROM SuperbugVersion 
                                ORDER BY UpdatedUtcDateTime DESC
                                LIMIT 1;";
                    using (MySqlCommand cmd = new MySqlCommand(query, conn, transaction))
                    {
                        using var reader = await cmd.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                            // Directly read each column
                            var row = new Dictionary<string, object?>();

                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string columnName = reader.GetName(i);
                                object? value = reader.IsDBNull(i) ? null : reader.GetValue(i);

                                row[columnName] = value;
                            }

                            // Check for Version key (safe)
                            if (row.ContainsKey("Version") && row["Version"] != null)
                            {
                                superbugVersionVMs.Add(new SuperbugVersionVM
                                {
                                    Version = row["Version"]?.ToString(),
                                    UpdatedUtcDateTime = Convert.ToDateTime(row["UpdatedUtcDateTime"]),
                                });
                            }
                        }
                        reader.Close();

                        if (superbugVersionVMs.Count > 0)
                        {                        
                            Console.WriteLine("Successfully get current versioning.");
                            await _logger.LogSuccessAsync("Successfully get current versioning", JsonConvert.SerializeObject(superbugVersionVMs, Newtonsoft.Json.Formatting.Indented));
                        }
                        else
                        {
                            Console.WriteLine("Failed to get current versioning.");
                            await _logger.LogErrorAsync("Failed to get current versioning", JsonConvert.SerializeObject(superbugVersionVMs, Newtonsoft.Json.Formatting.Indented));
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to query from SuperbugVersion database table.");
                await _logger.LogErrorAsync("Failed  query from SuperbugVersion database table.", $"{ex}");
            }

            // Convert List<SuperbugVersionVM> to "List<Dictionary<string, object>>"
            currentVersionInfo = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(JsonConvert.SerializeObject(superbugVersionVMs));

            return currentVersionInfo;
        }

        private async Task<String> GetCurrentVersionAsyncV2()
        {
            String currentVersion = "";
            // Reads the informational version embedded in the executing assembly, which may carry
            // build metadata after a '+'.
            string? version = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;

            if (version == null)
            {
                Console.WriteLine("Failed to get current version from project file.");
                await _logger.LogErrorAsync("Failed to get current version from project file.", "Version: " + version);
                return currentVersion;
            }

            // Only the part before the first '+' is kept: "1.4.2+build" gives "1.4.2", and a
            // version without '+' is returned whole.
            var parts = version.Split('+');
            currentVersion = parts[0];
            Console.WriteLine("Successfully get current version from project file.");
            await _logger.LogSuccessAsync("Successfully get current version from csproj.", "Current Version: " + currentVersion);

            return currentVersion;
        }

        /// <summary>
        /// Returns true when at least one request entry has exactly the current version, and false
        /// for empty input. Each non-matching entry is logged separately.
        /// </summary>
        private async Task<bool> GetMatchRequestCurrentVersionAsync(List<Dictionary<string, object>> requestVersionInfo, string currentVersion)
        {
            bool success = false;

            // check for null variables if necessary
            if (requestVersionInfo == null || requestVersionInfo.Count == 0)
            {
                Console.WriteLine("No update superbug version request found for comparison");
                return success;
            }
            
            if (string.IsNullOrEmpty(currentVersion))
            {
                Console.WriteLine("No current superbug version found for comparison");
                return success;
            }

            // Each dictionary must contain all five keys, or the indexer throws
            // KeyNotFoundException out of this method.
            var requestVersionInfoVm = requestVersionInfo
                .Select(x => new RequestVersionInfoVM
                {
                    JobId = Convert.ToInt32(x["JobId"]),
                    Version = Convert.ToString(x["Version"]),
                    Changelog = Convert.ToString(x["Changelog"]),
                    ReleaseFile = Convert.ToString(x["ReleaseFile"]),
                    Stage = Convert.ToString(x["Stage"]),
                })
                .ToList();

            
            // check if the version matches the current version
            foreach (var item in requestVersionInfoVm)
            {
                string requestVersion = item.Version;

                // check if the request version matches the current version
                if (requestVersion == currentVersion)
                {
                    // Once set, success is never reset, so later mismatches cannot undo a match.
                    // For example, entries "1.3.0" and "1.4.2" with current "1.4.2" log one
                    // failure and still return true.
                    success = true;
                }
                else
                {
                    Console.WriteLine("Failed to update Superbug version");
                    await _logger.LogErrorAsync("Failed to update Superbug versioin", "Update version request: " + requestVersion + "; Current Superbug version: " + currentVersion);
                }
            }

            return success;
        }

    }
}
