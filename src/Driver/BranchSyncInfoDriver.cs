/*
 * Builds one record per FFBranches row from the RccpDB SQL Server database and queues the records
 * in batches as JSON rows in the TelvodexExternal MessageQueues table on MariaDB. Execute drives
 * the run: GetFFbranchAsync reads every branch and, when any branch has an ID, reads its
 * operating-hour rows and latest site verification on the same connection. FormatOperatingHours
 * turns each branch's hour rows into one pipe-delimited string. Execute then slices the list by
 * the configured BatchSize and passes each slice to InsertIntoQueue, which writes one queue row
 * per slice in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Quartz;
using Newtonsoft.Json;
using System.Data.SqlClient;

namespace SuperbugV2.Driver
{
    /// <summary>
    /// Quartz job that reads FFBranches from the RccpDB SQL Server database, adds weekly opening
    /// hours and the latest site verification date, and queues the result in batches in the
    /// TelvodexExternal MessageQueues table.
    /// </summary>
    public class BranchSyncInfoDriver : IJob
    {
        /// <summary>
        /// Supplies both connection strings and the BatchSize that sets how many branches go into
        /// one queue row.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient;
        private readonly IScheduler _scheduler;

        /// <summary>
        /// Built from the same settings in the constructor; InsertIntoQueue uses it to record each
        /// batch's success or failure.
        /// </summary>
        private readonly LoggingDriver _logger;

        public BranchSyncInfoDriver(AppSettings settings, HttpClient httpClient, IScheduler scheduler)
        {
            _settings = settings;
            _httpClient = httpClient;
            _scheduler = scheduler;
            _logger = new LoggingDriver(settings);
        }

        /// <summary>
        /// Errors from reading branches reach the catch below, so no batch is queued after a failed
        /// read. A failing batch is caught inside InsertIntoQueue, so the loop goes on to the next
        /// batch.
        /// </summary>
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                Console.WriteLine("Sync job started...");

                // GET BRANCH INFO
                var branchInfos = await GetFFbranchAsync();

                // A failed query throws from GetFFbranchAsync to the catch below, so nothing is
                // queued from a partial read.
                if (branchInfos == null || branchInfos.Count == 0)
                {
                    Console.WriteLine("No device activation found to insert into queue.");
                    return;
                }

                int batchSize = _settings.BatchSize;
                int total = branchInfos.Count;

                // Example: 250 branches with a BatchSize of 100 give slices of 100, 100 and 50,
                // and the last log line reads "Inserted batch 3 (250/250)".
                for (int i = 0; i < total; i += batchSize)
                {
                    var batch = branchInfos.Skip(i).Take(batchSize).ToList();

                    await InsertIntoQueue(batch);
                    Console.WriteLine($"Inserted batch {i / batchSize + 1} ({i + batch.Count}/{total})");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error running sync job: {ex}");
            }
        }

        /// <summary>
        /// Writes the whole slice as a single MessageQueues row, with the JSON array in Details.
        /// Exceptions are logged and swallowed here, so the caller cannot tell whether the row was
        /// written.
        /// </summary>
        private async Task InsertIntoQueue(List<Dictionary<string, object>> payload)
        {
            if (payload == null || payload.Count == 0)
            {
                Console.WriteLine("No data to insert into the queue.");
                return;
            }

            try
            {

                await using var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
                await conn.OpenAsync();
                // The MariaDB connection string is opened first and then switched to
                // TelvodexExternal, so the insert targets that database whatever the connection
                // string names.
                await conn.ChangeDatabaseAsync("TelvodexExternal");
                // 2️⃣ INSERT INTO MessageQueue
                var insertQuery = @"
            INSERT INTO MessageQueues (Type, Details, Status, Message, CreatedUtcDateTime, UpdatedUtcDateTime)
            VALUES (@Type, @Details, @Status, @Message, @CreatedUtcDateTime, @UpdatedUtcDateTime);";

                // The transaction holds one insert, so a batch row either commits whole or is not
                // written.
                using var transaction = await conn.BeginTransactionAsync();
                await using var cmd = new MySqlCommand(insertQuery, conn, transaction);

                // parameters
                cmd.Parameters.Add("@Type", MySqlDbType.String);
                cmd.Parameters.Add("@Details", MySqlDbType.JSON);
                cmd.Parameters.Add("@Status", MySqlDbType.String);
                cmd.Parameters.Add("@Message", MySqlDbType.String);
                cmd.Parameters.Add("@CreatedUtcDateTime", MySqlDbType.DateTime);
                cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.DateTime);

                // Every branch dictionary in the slice, including any added OperatingHour and
                // SiteVerifiedDate keys, is serialised as an indented JSON array.
                cmd.Parameters["@Details"].Value = JsonConvert.SerializeObject(payload, Formatting.Indented);
                cmd.Parameters["@Type"].Value = "BranchSyncInfo";
                cmd.Parameters["@Status"].Value = "New";
                cmd.Parameters["@Message"].Value = "RccpFFBranches";
                cmd.Parameters["@CreatedUtcDateTime"].Value = DateTime.UtcNow;
                cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;

                await cmd.ExecuteNonQueryAsync();
                await transaction.CommitAsync();

                await _logger.LogSuccessAsync("Done InsertIntoQueue BranchSyncInfo Data", JsonConvert.SerializeObject(payload, Formatting.Indented));

            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error inserting into queue: {ex}");
                await _logger.LogErrorAsync("Insert into MessageQueue", ex.Message);
            }
        }

        /// <summary>
        /// Takes one branch's FFBranchOperatingHours rows as dictionaries. It expects Day to be
        /// numeric, isDayOff a bool, and StartTime and EndTime DateTime values, of which only the
        /// time of day is kept.
        /// </summary>
        public string FormatOperatingHours(List<object> hours)
        {
            var dayRanges = new List<string>();

            // Always emits exactly seven entries, for days 0 to 6, whatever the input holds. Rows
            // with a Day outside that range are ignored, and for a repeated day the first matching
            // row wins.
            for (int day = 0; day <= 6; day++)
            {
                // Find entry for this day
                var entry = hours
                    .Cast<Dictionary<string, object>>()
                    .FirstOrDefault(h => Convert.ToInt32(h["Day"]) == day);

                if (entry != null && !(bool)entry["isDayOff"])
                {
                    // Extract start and end as TimeSpan
                    var start = ((DateTime)entry["StartTime"]).TimeOfDay;
                    var end = ((DateTime)entry["EndTime"]).TimeOfDay;
                    // A TimeSpan "hh" gives the hour part as two digits, so a 09:05 start becomes
                    // "09:05".
                    var startStr = start.ToString(@"hh\:mm");
                    var endStr = end.ToString(@"hh\:mm");
                    dayRanges.Add($"{day}|{startStr}-{endStr}");
                }
                else
                {
                    // A missing day and a day marked off both encode as "00:00-00:00", so the
                    // output cannot tell them apart.
                    dayRanges.Add($"{day}|00:00-00:00");
                }
            }

            // Example: Monday only open 09:00–17:00 gives
            // "0|00:00-00:00|1|09:00-17:00|2|00:00-00:00|…|6|00:00-00:00|". Day numbers and ranges
            // share the same separator, and the string ends with a trailing pipe.
            return string.Join("|", dayRanges) + "|";
        }

        /// <summary>
        /// Returns every FFBranches row as a column-name-to-value dictionary. Branches with a
        /// non-null ID also get OperatingHour, BranchId, SiteVerifiedDate and SiteIsVerified keys.
        /// Any exception is logged to the console and rethrown.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> GetFFbranchAsync()
        {
            var ffbranches = new List<Dictionary<string, object>>();
            var branchIds = new List<long>();

            try
            {
                await using var conn = new SqlConnection(_settings.ConnectionStrings.RccpDB);
                await conn.OpenAsync();

                // 1. Get all branches
                string queryBranches = "SELECT * FROM FFBranches";
                using var cmd = new SqlCommand(queryBranches, conn);
                using var readerBranches = await cmd.ExecuteReaderAsync();

                while (await readerBranches.ReadAsync())
                {
                    var branch = new Dictionary<string, object>();
                    for (int i = 0; i < readerBranches.FieldCount; i++)
                    {
                        var key = readerBranches.GetName(i);
                        // Database NULLs become null in the dictionary rather than DBNull, so the
                        // JSON serialiser writes them as null.
                        var val = readerBranches.IsDBNull(i) ? null : readerBranches.GetValue(i);
                        branch[key] = val;
                    }

                    // Only branches with a non-null ID take part in the hour and verification
                    // lookups below; the others are still returned, without the added keys.
                    if (branch.ContainsKey("ID") && branch["ID"] != null)
                    {
                        branchIds.Add(Convert.ToInt32(branch["ID"]));
                    }

                    ffbranches.Add(branch);
                }
                // A SqlConnection, by default, allows only one open data reader, so this reader
                // must be closed before the next command runs on the same connection.
                readerBranches.Close();

                // 2. Fetch all FFBranchOperatingHours once
                if (branchIds.Count > 0)
                {
                    // The IN list is built from the integer IDs collected above, e.g. "3,7,12".
                    // With no IDs, the hour and verification steps are skipped entirely.
                    var branchIdList = string.Join(",", branchIds);
                    var queryOperating = $"SELECT * FROM FFBranchOperatingHours WHERE branchId IN ({branchIdList})";
                    using var cmdOperating = new SqlCommand(queryOperating, conn);
                    using var readerOperating = await cmdOperating.ExecuteReaderAsync();

                    var operatingMap = new Dictionary<int, List<Dictionary<string, object>>>();
                    while (await readerOperating.ReadAsync())
                    {
                        // branchId is read as a 64-bit value and narrowed to int so it matches the
                        // int keys used when branches are looked up in step 4.
                        int branchIdOp = (int)readerOperating.GetInt64(readerOperating.GetOrdinal("branchId"));
                        var row = new Dictionary<string, object>();
                        for (int i = 0; i < readerOperating.FieldCount; i++)
                        {
                            var key = readerOperating.GetName(i);
                            var val = readerOperating.IsDBNull(i) ? null : readerOperating.GetValue(i);
                            row[key] = val;
                        }
                        // Groups hour rows by branch, so each branch's list holds all of its day
                        // rows in read order.
                        if (!operatingMap.ContainsKey(branchIdOp))
                            operatingMap[branchIdOp] = new List<Dictionary<string, object>>();
                        operatingMap[branchIdOp].Add(row);
                    }
                    // Closed for the same reason as the branch reader: the next command runs on
                    // this connection.
                    readerOperating.Close();

                    // 3. Fetch latest SiteVerifiedDate for each branchId via correct joining
                    string sqlSiteVerified = @"SELECT f.BranchId, f.ConvertedTimestamp
                            FROM (
                                SELECT c.BranchId, r.*, DATEADD(SECOND, r.Timestamp, '1970-01-01') AS ConvertedTimestamp
                                FROM FFVerificationStudyReports r
                                INNER JOIN FFCameras c
                                    ON r.FFCameraId = c.ID
                                WHERE r.Timestamp >= DATEDIFF_BIG(SECOND, '1970-01-01', c.AllocationDateTime)
                            ) f
                            JOIN (
                                SELECT BranchId, MAX(Timestamp) AS LatestTimestamp
                                FROM (
                                    SELECT c.BranchId, r.Timestamp
                                    FROM FFVerificationStudyReports r
                                    INNER JOIN FFCameras c
                                        ON r.FFCameraId = c.ID
                                    WHERE r.Timestamp >= DATEDIFF_BIG(SECOND, '1970-01-01', c.AllocationDateTime)
                                ) AS Temp
                                GROUP BY BranchId
                            ) lb
                            ON f.BranchId = lb.BranchId
                            AND f.Timestamp = lb.LatestTimestamp
                            ORDER BY f.BranchId ASC;";

                    // The query keeps only reports stamped at or after the camera's
                    // AllocationDateTime, with Timestamp held as seconds since 1970-01-01. For
                    // each branch it takes the highest timestamp and joins back to return that
                    // report's converted date, e.g. 86400 becomes 1970-01-02 00:00.
                    using var cmdSiteVerified = new SqlCommand(sqlSiteVerified, conn);
                    using var readerSiteVerified = await cmdSiteVerified.ExecuteReaderAsync();

                    var operatingSiteVerified = new Dictionary<int, Dictionary<string, object>>();
                    while (await readerSiteVerified.ReadAsync())
                    {
                        int branchIdSV = (int)readerSiteVerified.GetInt64(readerSiteVerified.GetOrdinal("BranchId"));
                        DateTime siteVerifiedDate = readerSiteVerified.GetDateTime(readerSiteVerified.GetOrdinal("ConvertedTimestamp"));
                        // If several reports share a branch's latest timestamp, the query returns
                        // several rows. Each overwrites the previous one here, which leaves the
                        // same date because the timestamps match.
                        operatingSiteVerified[branchIdSV] = new Dictionary<string, object>
                    {
                        { "BranchId", branchIdSV },
                        { "SiteVerifiedDate", siteVerifiedDate }
                    };
                    }

                    // 4. Assign OperatingHour and SiteVerifiedDate info into each branch in ffbranches
                    foreach (var branch in ffbranches)
                    {
                        // Assign OperatingHour
                        if (branch.TryGetValue("ID", out var idObj) && idObj != null)
                        {
                            // Branch IDs are narrowed to int here as in the hour map, so both
                            // lookups use the same key.
                            int branchId = Convert.ToInt32(idObj);
                            if (operatingMap.TryGetValue(branchId, out var operatingHours))
                            {
                                branch["OperatingHour"] = FormatOperatingHours(operatingHours.Cast<object>().ToList());
                                branch["BranchId"] = branchId;
                            }
                            else
                            {
                                // A branch with no hour rows still gets a full seven-day string,
                                // with every day "00:00-00:00".
                                branch["OperatingHour"] = FormatOperatingHours(new List<object>());
                                branch["BranchId"] = branchId;
                            }
                            // Assign SiteVerifiedDate if found, else a default date of 1900-01-01
                            if (operatingSiteVerified.TryGetValue(branchId, out var siteVerifiedInfo))
                            {
                                branch["SiteVerifiedDate"] = siteVerifiedInfo["SiteVerifiedDate"];
                                branch["SiteIsVerified"] = true;
                            }
                            else
                            {
                                // Branches with no qualifying verification report get 1900-01-01,
                                // and SiteIsVerified false marks the date as a placeholder.
                                DateTime defaultDate = new DateTime(1900, 1, 1);
                                branch["SiteVerifiedDate"] = defaultDate;
                                branch["SiteIsVerified"] = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching ffbranches: {ex}");
                // Rethrowing lets Execute stop before any batch is queued; the partly filled list
                // is never returned.
                throw;
            }

            return ffbranches;
        }
    }
}
