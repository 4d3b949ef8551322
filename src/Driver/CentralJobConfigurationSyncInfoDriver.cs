/*
 * Gathers scaling-threshold configuration and posts it to a central server as a Quartz job.
 * Execute first loads metric rules from the DorisDB connection and expands each rule's metric into
 * threshold registry Ids. It then gathers entity_threshold rows from the client MariaDB connection
 * in three passes (Site, Area, Company), filling Site gaps and some Area gaps with registry
 * defaults. The passes share one list: each appends to the list it receives and returns it, so
 * their order sets the order of rows in the payload. Two per-instance caches keep metric-to-Id
 * lists and per-Id defaults across these calls, and most failures are logged or written to the
 * console rather than thrown.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Quartz;
using SuperbugV2.ViewModel;
using System.Collections.Concurrent;
using System.Data;

namespace SuperbugV2.Driver
{
    /// <summary>
    /// Implements Quartz's IJob, so the scheduler enters through Execute; the two public lookups
    /// can also be called directly and fill the same caches.
    /// </summary>
    public class CentralJobConfigurationSyncInfoDriver : IJob
    {
        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient;
        private readonly IScheduler _scheduler;
        /// <summary>
        /// Metric name to the threshold registry Ids found for it; an empty list is stored too, so
        /// a metric with no match or a failed lookup stays empty for this instance's lifetime.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<string>> _cache = new();
        /// <summary>
        /// Threshold Id to its registry defaults; an entry is reused only while its DefaultValue is
        /// non-empty.
        /// </summary>
        private readonly ConcurrentDictionary<string, ThresholdValuesVM> _cacheThreshold = new();
        private readonly LoggingDriver _logger;

        public CentralJobConfigurationSyncInfoDriver(AppSettings settings, IHttpClientFactory factory, IScheduler scheduler)
        {
            _settings = settings;
            // Takes the client registered under the name DefaultClient; every post in this class
            // goes through it.
            _httpClient = factory.CreateClient("DefaultClient");
            _scheduler = scheduler;
            _logger = new LoggingDriver(settings);
        }

        /// <summary>
        /// Catches every exception and only writes it to the console, so a failure never reaches
        /// the scheduler. An empty collection ends the run without any HTTP request.
        /// </summary>
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                Console.WriteLine("Post sync job started...");
                var jobConfiguration = await GetEntityThreshohldJobConfigurationAsync();
                if (jobConfiguration == null || jobConfiguration.Count == 0)
                {
                    Console.WriteLine("No central job configuration found to insert into queue.");
                    return;
                }
                await PostCentralJobConfigurationAsync(jobConfiguration);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error running central sync job: {ex}");
            }
        }

        /// <summary>
        /// Converts each collected row into a payload item and posts the whole batch in up to three
        /// attempts. An attempt counts as a success only when the HTTP status is a success code and
        /// the body's Status field is 200. Trace: fail, wait 30 s, fail, wait 30 s, fail, stop, so
        /// at most 60 seconds are spent waiting. Returns the input list unchanged in every case.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> PostCentralJobConfigurationAsync(List<Dictionary<string, object>> jobConfiguration)
        {
            List<PostSyncConfigurationJobPayload> payload = new List<PostSyncConfigurationJobPayload>();
            string jobType = "ScalingThreshold";
            int retryCount = 0;
            int maxRetry = 3;

            try
            {
                // Key lookups and conversions happen here, outside the retry loop: a missing key
                // or an unconvertible value throws to the outer catch and nothing is sent. Null
                // CompanyId, IncludeInReporting and LastUpdatedUtcDateTime convert to 0, 0 and
                // DateTime.MinValue; the Id entry of each row is not carried into the payload.
                foreach (var item in jobConfiguration)
                {
                    payload.Add(new PostSyncConfigurationJobPayload
                    {
                        CompanyId = Convert.ToInt64(item["CompanyId"]),
                        EntityType = item["EntityType"]?.ToString(),
                        EntityId = item["EntityId"]?.ToString(),
                        ThresholdId = item["ThresholdId"]?.ToString(),
                        Value = item["Value"]?.ToString(),
                        Value2 = item["Value2"]?.ToString(),
                        IncludeInReporting = Convert.ToInt32(item["IncludeInReporting"]),
                        LastUpdatedUtcDateTime = Convert.ToDateTime(item["LastUpdatedUtcDateTime"])
                    });
                }

                // An empty input skips the request entirely.
                if (payload.Count > 0)
                {
                    while (retryCount < maxRetry)
                    {
                        try
                        {
                            // The batch is serialized again on each attempt, with the same content
                            // every time.
                            var content = new StringContent(JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json");
                            // CentralServerURL is joined to the path with no separator added, so
                            // any slash between them must come from the setting itself; jobType is
                            // always ScalingThreshold here.
                            string url = _settings.CentralServerURL + "DataManagerExternal/SyncClientConfiguration" + $"?serverGuid={_settings.ServerGuid}" + $"&jobType={jobType}";
                            var response = await _httpClient.PostAsync(url, content);
                            // A non-success HTTP status throws here and the inner catch counts it
                            // as one failed attempt.
                            response.EnsureSuccessStatusCode();

                            var apiResponseStr = await response.Content.ReadAsStringAsync();

                            Console.WriteLine("📌 API Response: " + apiResponseStr);

                            // The body carries its own Status, which is checked even after the
                            // HTTP status succeeded, because only Status 200 ends the loop.
                            var apiResponse = JsonConvert.DeserializeObject<ConfigurationJobApiResponse>(
                                apiResponseStr,
                                new JsonSerializerSettings
                                {
                                    NullValueHandling = NullValueHandling.Ignore,
                                    DefaultValueHandling = DefaultValueHandling.Ignore,
                                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                                }
                            );

                            if (apiResponse != null && apiResponse.Status == 200)
                            {
                                await _logger.LogSuccessAsync("Success post CSC Sync Configuration Job", JsonConvert.SerializeObject(payload));
                                break;
                            }
                            else
                            {
                                // A null body or any other Status counts as a failed attempt; the
                                // Error value, possibly null, goes to the log.
                                retryCount++;
                                var error = apiResponse?.Error?.ToString();
                                await _logger.LogErrorAsync($"Error posting sync configuration jobs from API (RetryCount {retryCount})", error);
                            }
                        }
                        catch (Exception ex)
                        {
                            retryCount++;
                            await _logger.LogErrorAsync($"Error posting sync configuration jobs from API (RetryCount {retryCount})", ex.Message);
                        }

                        // After the third failure the loop ends here, so no wait follows the last
                        // attempt.
                        if (retryCount >= maxRetry)
                            break;

                        // Wait before retry
                        int waitSeconds = 30;
                        Console.WriteLine($"Retry attempt {retryCount}, waiting {waitSeconds} seconds...");
                        await Task.Delay(TimeSpan.FromSeconds(waitSeconds));
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached mainly through a payload conversion error, since request errors are
                // caught inside the loop.
                await _logger.LogErrorAsync("Error upserting policies", ex.Message);
                Console.WriteLine($"Error posting CSC Sync Configuration Job : {ex}");
            }
            return jobConfiguration;
        }

        /// <summary>
        /// Builds the full row list for the payload: loads rules, attaches threshold Ids to each,
        /// runs the Site, Area and Company passes in that order on one shared list, then flattens
        /// each row into a dictionary. With no rules the result is empty; since result is assigned
        /// only after all three passes, an exception in any pass also yields an empty list.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> GetEntityThreshohldJobConfigurationAsync()
        {
            List<RuleEntityIdsVM> rulesEntityIds = new List<RuleEntityIdsVM>();
            List<MariaEntityThresholdVM> entityThreshold = new List<MariaEntityThresholdVM>();
            var result = new List<Dictionary<string, object>>();

            try
            {
                rulesEntityIds = await GetScalingRule(rulesEntityIds);
                if (rulesEntityIds.Count > 0)
                {

                    //Map thresholds for each rule metric
                    foreach (RuleEntityIdsVM rule in rulesEntityIds)
                    {
                        // Rules with the same Name receive the same cached list object, not a
                        // copy.
                        var thresholds = await ScalingThresholdMapping(rule.Name);
                        // A rule whose metric maps to no Ids keeps a null ThresholdList, and the
                        // Site and Area passes skip it.
                        if (rule.ThresholdList == null && thresholds.Count > 0)
                            rule.ThresholdList = thresholds;
                    }

                    //Site Entity Type
                    entityThreshold = await GetEntityThreshold(rulesEntityIds);
                    // The Area pass needs the rules again to map their site Ids to areas, and
                    // appends to the Site rows.
                    entityThreshold = await GetEntityThresholdAreaEntityType(rulesEntityIds, entityThreshold);
                    // Company rows are appended last and do not depend on the rules.
                    entityThreshold = await GetEntityThresholdCompanyEntityType(entityThreshold);
                    // Every key here except Id is read back by PostCentralJobConfigurationAsync.
                    result = entityThreshold.Select(r => new Dictionary<string, object>
                    {
                        ["Id"] = r.Id,
                        ["EntityType"] = r.EntityType,
                        ["EntityId"] = r.EntityId,
                        ["ThresholdId"] = r.ThresholdId,
                        ["Value"] = r.Value,
                        ["Value2"] = r.Value2,
                        ["CompanyId"] = r.CompanyId,
                        ["IncludeInReporting"] = r.IncludeInReporting,
                        ["LastUpdatedUtcDateTime"] = r.LastUpdatedUtcDateTime
                    }).ToList();                    
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching Job Configuration : {ex}");
            }
            return result;
        }

        /// <summary>
        /// Loads metric rules from the DorisDB connection and appends one entry per metric, entity
        /// type and company to the given list, which it also returns. Up to three attempts; each
        /// failure is logged and followed by a 30-second pause, the third included, after which the
        /// list is returned as it stands.
        /// </summary>
        private async Task<List<RuleEntityIdsVM>> GetScalingRule(List<RuleEntityIdsVM> rulesEntityIds)
        {
            // get rule needed
            List<Dictionary<string, object>> rules = new List<Dictionary<string, object>>();
            int retryCount = 0;
            int maxRetry = 3;
            while (retryCount < maxRetry)
            {
                try
                {
                    using var conn = new MySqlConnection(_settings.ConnectionStrings.DorisDB);
                    await conn.OpenAsync();

                    // The SQL unrolls each rule's action.metrics array through the numbers 0 to 4,
                    // so only the first five metrics of a rule become rows. Only EntityIds stored
                    // as a quoted string array pass the LIKE filter; brackets and quotes are
                    // stripped, the lists are concatenated per metric, entity type and company,
                    // then rebuilt as a JSON array. Example: ["1","2"] and ["3"] in one group
                    // become 1,2 and 3, then 1,2,3, then ["1","2","3"]. DISTINCT compares whole
                    // lists, not single Ids.
                    string getRulesSql = @"
                    WITH Rules AS (
                        SELECT 
                            JSON_UNQUOTE(JSON_EXTRACT(r.Params, CONCAT('$.action.metrics[', n.n, ']'))) AS Name,
                            JSON_UNQUOTE(JSON_EXTRACT(r.Params, '$.action.entityType')) AS EntityType,
                            JSON_UNQUOTE(JSON_EXTRACT(r.Params, '$.action.entityIds')) AS EntityIds,
                            r.CompanyId
                        FROM rccp.dbo.Rules r
                        JOIN (
                            SELECT 0 AS n UNION ALL SELECT 1 UNION ALL SELECT 2
                            UNION ALL SELECT 3 UNION ALL SELECT 4
                        ) n
                        WHERE r.RuleType = 1253
                          AND JSON_EXTRACT(r.Params, CONCAT('$.action.metrics[', n.n, ']')) IS NOT NULL
                    ),
                    Cleaned_Rules AS (
                    SELECT 
	                    Name,
	                    EntityType,
	                    CompanyId,
                        REPLACE(REPLACE(REPLACE(EntityIds, '[', ''), ']', ''), '""', '') AS EntityIds
                    FROM Rules r
                    WHERE EntityIds like '%""%'
                    ),
                    Joined AS (
                    SELECT
                        Name,
                        EntityType,
                        GROUP_CONCAT(DISTINCT(EntityIds)) AS EntityIds,
                        CompanyId
                    FROM Cleaned_Rules
                    GROUP BY
                        Name,
                        EntityType,
                        CompanyId
                    )
                    SELECT 
	                    Name,
	                    EntityType,
	                    CompanyId,
                        CONCAT('[""', REPLACE(EntityIds, ',', '"",""'),'""]') AS EntityIds
                    FROM Joined t;
                    ";
                    using var cmd = new MySqlCommand(getRulesSql, conn);

                    using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        var row = new Dictionary<string, object?>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string columnName = reader.GetName(i);
                            // DBNull becomes null so the Name check below can test for it.
                            object? value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            row[columnName] = value;
                        }
                        // Rows without a Name still go to the success log but produce no rule.
                        if (row.ContainsKey("Name") && row["Name"] != null)
                        {
                            rulesEntityIds.Add(new RuleEntityIdsVM
                            {
                                Name = row["Name"]?.ToString(),
                                EntityType = row["EntityType"]?.ToString(),
                                EntityIds = row["EntityIds"]?.ToString(),
                                CompanyId = Convert.ToInt64(row["CompanyId"])
                            });
                        }
                        rules.Add(row);

                    }
                    /* Copy result into class to save for further step */
                    Console.WriteLine("📌 Query RCCP Rules: " + rulesEntityIds.ToString());
                    reader.Close();

                    await _logger.LogSuccessAsync(
                        "Success query list of entityIds from RCCP Rules",
                        JsonConvert.SerializeObject(rules)
                    );
                    // Leaves the retry loop after one complete read.
                    break;
                }
                catch (Exception ex)
                {
                    await _logger.LogErrorAsync("Error query list of entityIds from RCCP Rules", ex.Message);
                    retryCount++;
                    await Task.Delay(TimeSpan.FromSeconds(30));
                    continue;
                }
            }

            return rulesEntityIds;
        }

        private async Task<List<MariaEntityThresholdVM>> GetEntityThreshold(List<RuleEntityIdsVM> rulesEntityIds)
        {
            List<MariaEntityThresholdVM> entityThreshold = new List<MariaEntityThresholdVM>();
            var conditions = new List<string>();
            var parameters = new List<MySqlParameter>();
            foreach (var rule in rulesEntityIds)
            {
                // Rules without Ids or without mapped thresholds add no condition.
                if (string.IsNullOrWhiteSpace(rule.EntityIds) || rule.ThresholdList == null)
                    continue;

                // EntityIds is the JSON array text rebuilt by the rules query.
                var entityIds = JsonConvert.DeserializeObject<List<string>>(rule.EntityIds);
                var thresholdList = rule.ThresholdList;

                if ((entityIds?.Count == 0) || (thresholdList.Count == 0))
                {
                    continue;
                }

                string entityIdsString = string.Join(",", entityIds.Select(e => AddSqlParameter(parameters, e)));
                string thresholdIdString = string.Join(",", thresholdList.Select(t => AddSqlParameter(parameters, t)));

                // Format rule-specific condition
                conditions.Add($"(EntityType = 'Site' AND EntityId IN ({entityIdsString}) AND ThresholdId IN ({thresholdIdString}))");
            }

            // With no condition there is nothing to look up or to fill with defaults.
            if (!conditions.Any())
            {
                return entityThreshold;
            }

            // Combine all conditions into one WHERE clause using OR
            string whereClause = string.Join(" OR ", conditions);

            //Retrieve data from default threshold table
            string query = $@"
                SELECT * 
                -- FROM maria.threshold.entity_threshold
                FROM threshold.entity_threshold
                WHERE {whereClause}
                ";
            // Appends to the empty list created above, so at this point the list holds only Site
            // rows.
            entityThreshold = await QueryEntityThreshold(query, entityThreshold, parameters);

            //For default value scenario. It will return the default value for the thresholdId
            entityThreshold = await GetDefaultThresholdRegistry(rulesEntityIds, entityThreshold);

            return entityThreshold;
        }

        /// <summary>
        /// Area pass: treats every rule's entity Ids as branch Ids whatever the rule's EntityType,
        /// finds the areas of those branches, and queries Area rows for each metric's areas and
        /// thresholds. Then, per metric and company, it maps the rules' sites to areas and hands
        /// them to the default step. The input list comes back unchanged when no rule qualifies,
        /// the area lookup fails, or no condition can be built.
        /// </summary>
        private async Task<List<MariaEntityThresholdVM>> GetEntityThresholdAreaEntityType(List<RuleEntityIdsVM> rulesEntityIds, List<MariaEntityThresholdVM> entityThreshold)
        {
            var metricToSiteIds = new Dictionary<string, HashSet<string>>();
            var conditions = new List<string>();
            // Step 1: Map metric → siteIds
            foreach (var rule in rulesEntityIds)
            {
                // A null EntityIds is read as an empty array.
                var siteIds = JsonConvert.DeserializeObject<List<string>>(rule.EntityIds ?? "[]");

                var thresholdList = rule.ThresholdList ?? new List<string>();

                if (!siteIds.Any() || !thresholdList.Any())
                    continue;

                // Site Ids from all rules and companies sharing a metric name are merged into one
                // set here.
                if (!metricToSiteIds.ContainsKey(rule.Name))
                    metricToSiteIds[rule.Name] = new HashSet<string>();

                foreach (var sid in siteIds)
                    metricToSiteIds[rule.Name].Add(sid); // Union inside same metric
            }

            if (!metricToSiteIds.Any())
            {
                return entityThreshold;
            }

            // Step 2: Query Area table once (include BranchId)                
            List<string> distinctSiteIds = new List<string>(metricToSiteIds.Values.SelectMany(x => x).Distinct());
            // A separate parameter list, so names restart at @p0 for this query.
            var areaParameters = new List<MySqlParameter>();
            string siteIdsStrAreatable = string.Join(",", distinctSiteIds.Select(id => AddSqlParameter(areaParameters, id)));
            string areaQuery = $@"
                SELECT Id, Name, BranchId 
                FROM rccp.dbo.FFAreas
                WHERE BranchId IN ({siteIdsStrAreatable})
                AND IsDeleted = 0";

            // Holds one area per site: when a branch has several undeleted areas, the last row
            // read wins.
            var siteToAreaMap = new Dictionary<string, string>(); // siteId → areaId
            try
            {
                using var conn = new MySqlConnection(_settings.ConnectionStrings.DorisDB);
                await conn.OpenAsync();

                using var cmd = new MySqlCommand(areaQuery, conn);
                cmd.Parameters.AddRange(areaParameters.ToArray());
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var areaId = reader["Id"]?.ToString();
                    var siteId = reader["BranchId"]?.ToString();
                    if (!string.IsNullOrEmpty(areaId))
                    {
                        siteToAreaMap[siteId] = areaId;
                    }
                }
            }
            catch (Exception ex)
            {
                await _logger.LogErrorAsync("Error querying areas", ex.Message);
                // On failure the Site rows gathered so far are returned without any Area rows.
                return entityThreshold;
            }

            // Step 3: Map metric → areaIds
            var metricToAreaIds = new Dictionary<string, List<string>>();
            foreach (var kvp in metricToSiteIds)
            {
                string metric = kvp.Key;
                // Sites with no area are dropped, and two sites sharing an area yield it once.
                List<string> areaIds = kvp.Value
                    .Where(siteToAreaMap.ContainsKey)
                    .Select(siteId => siteToAreaMap[siteId])
                    .Distinct()
                    .ToList();

                if (areaIds.Any())
                    metricToAreaIds[metric] = areaIds;
            }

            // Step 4: Map metric → thresholdIds
            var metricToThresholds = new Dictionary<string, List<string>>();
            // Every metric here was already looked up while the rules were read, so these calls
            // return the cached lists.
            foreach (var metric in metricToAreaIds.Keys)
            {
                var thresholds = await ScalingThresholdMapping(metric);
                if (thresholds.Any())
                    metricToThresholds[metric] = thresholds;
            }

            // Step 5: Build conditions for 
            var parameters = new List<MySqlParameter>();
            foreach (var metric in metricToAreaIds.Keys)
            {
                // Metrics without thresholds get no condition.
                if (!metricToThresholds.ContainsKey(metric)) continue;

                var areaIds = metricToAreaIds[metric];
                var thresholdIds = metricToThresholds[metric];

                var areaList = string.Join(",", areaIds.Select(a => AddSqlParameter(parameters, a)));
                var thresholdList = string.Join(",", thresholdIds.Select(t => AddSqlParameter(parameters, t)));

                conditions.Add($"(EntityType = 'Area' AND EntityId IN ({areaList}) AND ThresholdId IN ({thresholdList}))");
            }

            if (!conditions.Any())
            {
                return entityThreshold;
            }

            string whereClause = string.Join(" OR ", conditions);


            // Step 6: Query Entity Threshold
            //Retrieve data from default threshold table
            string query = $@"
                SELECT * 
                FROM threshold.entity_threshold
                WHERE {whereClause}";

            // Step 7: Query Entity Threshold
            entityThreshold = await QueryEntityThreshold(query, entityThreshold, parameters);

            // Group by metric → company → set of unique siteIds
            var metricCompanySiteSets = rulesEntityIds
                .Select(r => new
                {
                    r.Name,
                    r.CompanyId,
                    EntityIds = JsonConvert.DeserializeObject<List<string>>(r.EntityIds ?? "[]"),
                    Thresholds = r.ThresholdList ?? new List<string>()
                })
                .Where(x => x.EntityIds.Any() && x.Thresholds.Any())
                .GroupBy(x => x.Name)
                .ToDictionary(
                    g => g.Key,
                    g => g.GroupBy(x => x.CompanyId)
                        .ToDictionary(
                            cg => cg.Key,
                            cg => cg.SelectMany(x => x.EntityIds).ToHashSet() // merge only within the same company
                        ));

            // Map siteIds → areaIds per metric per company
            var metricCompanySiteAreaMap = new Dictionary<string, List<MetricResult>>();
            // Unlike the query above, this keeps companies apart: each company's sites are mapped
            // to areas on their own, so a company's defaults cover only areas reached from its own
            // sites.
            foreach (var (metricName, companySites) in metricCompanySiteSets)
            {
                var companyResults = new List<MetricResult>();
                foreach (var (companyId, companySiteIds) in companySites)
                {
                    // ToHashSet already removes areas repeated across sites.
                    var companyAreaIds = companySiteIds
                        .Where(siteToAreaMap.ContainsKey)
                        .Select(siteId => siteToAreaMap[siteId])
                        .ToHashSet();

                    companyResults.Add(new MetricResult
                    {
                        CompanyId = companyId,
                        EntityIds = companySiteIds,
                        AreaIds = companyAreaIds
                    });
                }
                metricCompanySiteAreaMap[metricName] = companyResults;
            }

            // Area pairs with no stored threshold get the registry defaults, as Site pairs do.
            entityThreshold = await GetDefaultThresholdRegistryAreaEntityType(metricCompanySiteAreaMap, metricToThresholds, entityThreshold);

            return entityThreshold;
        }

        /// <summary>
        /// Company pass: appends every Company row in the table, with no filter by rule, metric or
        /// threshold, and adds no defaults.
        /// </summary>
        private async Task<List<MariaEntityThresholdVM>> GetEntityThresholdCompanyEntityType(List<MariaEntityThresholdVM> entityThreshold)
        {
            //Retrieve data from default threshold table where entity type = 'Company'
            string query = $@"
                SELECT * 
                -- FROM maria.threshold.entity_threshold
                FROM threshold.entity_threshold
                WHERE EntityType = 'Company'
                ";

            //Existing entity type = 'Site' and 'Area'
            entityThreshold = await QueryEntityThreshold(query, entityThreshold);


            return entityThreshold;
        }

        private static string AddSqlParameter(List<MySqlParameter> parameters, string value)
        {
            string paramName = $"@p{parameters.Count}";
            parameters.Add(new MySqlParameter(paramName, value));
            return paramName;
        }

        /// <summary>
        /// Runs a query on the client MariaDB connection and appends one item per row with a
        /// non-null Id to the given list, returning that same list. On failure the error is logged
        /// and rows already appended stay. A row lacking one of the read columns throws a
        /// KeyNotFoundException, which ends the read the same way.
        /// </summary>
        private async Task<List<MariaEntityThresholdVM>> QueryEntityThreshold(string query, List<MariaEntityThresholdVM> entityThreshold, List<MySqlParameter>? parameters = null)
        {
            var entityThresholdRows = new List<Dictionary<string, object>>();

            try
            {
                //We fetch data from MariaDB instead of dorisdb via client connection
                using var conn = new MySqlConnection(_settings.ConnectionStrings.ClientMariaDB);
                await conn.OpenAsync();

                using var cmd = new MySqlCommand(query, conn);
                if (parameters != null)
                    cmd.Parameters.AddRange(parameters.ToArray());

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var row = new Dictionary<string, object?>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string columnName = reader.GetName(i);
                        object? value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        row[columnName] = value;
                    }
                    // Null CompanyId, IncludeInReporting or LastUpdatedUtcDateTime convert to 0, 0
                    // and DateTime.MinValue.
                    if (row.ContainsKey("Id") && row["Id"] != null)
                    {
                        entityThreshold.Add(new MariaEntityThresholdVM
                        {
                            EntityType = row["EntityType"]?.ToString(),
                            EntityId = row["EntityId"]?.ToString(),
                            ThresholdId = row["ThresholdId"]?.ToString(),
                            Value = row["Value"]?.ToString(),
                            Value2 = row["Value2"]?.ToString(),
                            LastUpdatedUtcDateTime = Convert.ToDateTime(row["LastUpdatedUtcDateTime"]),
                            CompanyId = Convert.ToInt64(row["CompanyId"]),
                            IncludeInReporting = Convert.ToInt32(row["IncludeInReporting"])
                        });
                    }
                    // Full rows are kept only for the success log.
                    entityThresholdRows.Add(row);

                }
                reader.Close();

                await _logger.LogSuccessAsync(
                    "Success query list of entity threshold from clientMariaDB",
                    JsonConvert.SerializeObject(entityThresholdRows)
                );

                return entityThreshold;
            }
            catch (Exception ex)
            {
                await _logger.LogErrorAsync("Error query list of entity threshold from clientMariaDB", ex.Message);
                
            }

            return entityThreshold;
        }

        /// <summary>
        /// Fills Site gaps: each entity Id, threshold Id and company triple implied by the rules
        /// that has no Site row gets one built from registry defaults, with IncludeInReporting 1
        /// and the registry's timestamp. The split turns ["20","21"] into ["20" and "21"], then 20
        /// and 21 after trimming. Example: company 5, entity 20, thresholds A and B, stored row
        /// (20, A, 5) only: one default row (20, B, 5) is added.
        /// </summary>
        private async Task<List<MariaEntityThresholdVM>> GetDefaultThresholdRegistry(List<RuleEntityIdsVM> rulesEntityIds, List<MariaEntityThresholdVM> entityThreshold)
        {
            //Step 1: Generate all expected combinations of EntityId + ThresholdId

            List<(string EntityId, string? ThresholdId, long CompanyId)> expectedCombinations = rulesEntityIds
                .SelectMany(r =>
                {
                    // Split the EntityIds string like "[\"20\"]" manually (as it's just a JSON-like string)
                    var entityIds = r.EntityIds
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(e => e.Trim().Trim('[', ']', '"'))
                        .Where(e => !string.IsNullOrWhiteSpace(e));

                    // A rule with no thresholds yields no triples, matching its omission from the
                    // Site query.
                    var thresholds = r.ThresholdList ?? new List<string>();

                    return entityIds.SelectMany(eId => thresholds.Select(tId => (eId, tId, r.CompanyId)));
                })
                .ToList();

            //Step 2: Extract existing combinations from entityThreshold

            var existingCombinations = entityThreshold
                .Where(t => t.EntityType == "Site")
                .Select(t => (t.EntityId, t.ThresholdId, t.CompanyId))
                .ToHashSet();

            // Rows of other entity types never count as existing here; Distinct removes triples
            // repeated across rules.
            var missing = expectedCombinations
                .Where(x => !existingCombinations.Contains((x.EntityId, x.ThresholdId, x.CompanyId)))
                .Distinct()
                .ToList();

            //Step 3: Insert missing ones with default values
            foreach (var (entityId, thresholdId, companyId) in missing)
            {
                // Each threshold Id reaches the registry at most once while its cached default
                // stays non-empty.
                var thresData = await ThresholdRegistryDefaultValue(thresholdId);
                entityThreshold.Add(new MariaEntityThresholdVM
                {
                    EntityType = "Site",
                    EntityId = entityId,
                    ThresholdId = thresholdId,
                    Value = thresData.DefaultValue,
                    Value2 = thresData.DefaultValue2,
                    LastUpdatedUtcDateTime = thresData.LastUpdatedUtcDateTime,
                    CompanyId = companyId,
                    IncludeInReporting = 1
                });
            }

            return entityThreshold;
        }

        /// <summary>
        /// Fills Area gaps, but only for metrics whose name contains Demographic, EngagePasserby or
        /// EngageDuration, ignoring case; other metrics get no Area defaults. Each qualifying
        /// company, area and threshold Id with no Area row gets one row with registry defaults,
        /// IncludeInReporting 1 and the current UTC time rather than the registry timestamp.
        /// </summary>
        private async Task<List<MariaEntityThresholdVM>> GetDefaultThresholdRegistryAreaEntityType(Dictionary<string, List<MetricResult>> metricCompanySiteAreaMap, Dictionary<string, List<string>> metricToThresholds, List<MariaEntityThresholdVM> entityThreshold)
        {
            string[] keywords = { "Demographic", "EngagePasserby", "EngageDuration" };

            //Combine grouping : Metric + List(CompanyId + AreaId + ThresholdId) that supposedly need to be found 
            var expectedCombinations = metricCompanySiteAreaMap
                .Where(r => keywords.Any(k =>
                    (r.Key ?? string.Empty).Contains(k, StringComparison.OrdinalIgnoreCase)
                ))
                .SelectMany(metric =>
                {
                    // Extract the metric name and its thresholds
                    var metricName = metric.Key;
                    // A metric absent from metricToThresholds contributes no combinations.
                    var thresholds = metricToThresholds.ContainsKey(metricName) ? metricToThresholds[metricName] : new List<string>();

                    return metric.Value.SelectMany(mr =>
                        mr.AreaIds // area
                        .SelectMany(areaId => thresholds.Select(tid => new { Comp = mr.CompanyId, AreaId = areaId, ThresholdId = tid }))
                    );
                })
                .ToList();

            // Both anonymous shapes have the same property names, types and order, so C# treats
            // them as one type with member-wise equality, which lets the hash set match expected
            // triples against stored ones.
            var existingCombinations = entityThreshold.Where(x => x.EntityType == "Area")
                 .Select(e => new { Comp = e.CompanyId, AreaId = e.EntityId, ThresholdId = e.ThresholdId })
                 .ToHashSet();

            // The Select rebuilds the same shape, and Distinct drops triples repeated across
            // metrics.
            var missing = expectedCombinations
                .Where(x => !existingCombinations.Contains(new { x.Comp, x.AreaId, x.ThresholdId }))
                .Select(x => new
                {
                    x.Comp,
                    x.AreaId,
                    x.ThresholdId
                })
                .Distinct()
            .ToList();


            //Step 3: Insert missing ones with default values
            foreach (var combination in missing)
            {
                var thresData = await ThresholdRegistryDefaultValue(combination.ThresholdId);
                entityThreshold.Add(new MariaEntityThresholdVM
                {
                    EntityType = "Area",
                    EntityId = combination.AreaId,
                    ThresholdId = combination.ThresholdId,
                    Value = thresData.DefaultValue,
                    Value2 = thresData.DefaultValue2,
                    LastUpdatedUtcDateTime = DateTime.UtcNow,
                    CompanyId = combination.Comp,
                    IncludeInReporting = 1
                });
            }

            return entityThreshold;
        }

        /// <summary>
        /// Returns registry defaults for one threshold Id, from the cache when the cached
        /// DefaultValue is non-empty. TryAdd leaves an existing entry in place, so an Id first
        /// cached with an empty value is queried again on every later call.
        /// </summary>
        public async Task<ThresholdValuesVM> ThresholdRegistryDefaultValue(string thresholdId)
        {
            if (_cacheThreshold.TryGetValue(thresholdId, out var cached) && cached.DefaultValue != "" && cached.DefaultValue != null)
                return cached;

            var getThresDefaultValue = await FetchThresholdRegistryAsync(thresholdId);
            
            _cacheThreshold.TryAdd(thresholdId, getThresDefaultValue);
            return getThresDefaultValue;
        }

        /// <summary>
        /// Reads DefaultValue, DefaultValue2 and LastUpdatedUtcDateTime for one Id; a null or empty
        /// Id, no matching row, a null DefaultValue or a failed query each give an empty
        /// ThresholdValuesVM. If several rows match, the last one with a DefaultValue wins.
        /// </summary>
        private async Task<ThresholdValuesVM> FetchThresholdRegistryAsync(string thresholdId)
        {
            var result = new ThresholdValuesVM();

            if (thresholdId == null || thresholdId == "")
            {
                return result;
            }

            try
            {
                //We fetch data from MariaDB instead of dorisdb via client connection
                using var conn = new MySqlConnection(_settings.ConnectionStrings.ClientMariaDB);
                await conn.OpenAsync();

                // Switches to the threshold database so the unqualified table name resolves.
                await conn.ChangeDatabaseAsync("threshold");
                string query = @"
                    SELECT DefaultValue, DefaultValue2, LastUpdatedUtcDateTime
                    FROM threshold_registry
                    WHERE Id IN (@thresholdId)";

                using var cmd = new MySqlCommand(query, conn);
                // The IN list holds this single parameter, so it matches like an equality test.
                cmd.Parameters.AddWithValue("@thresholdId", thresholdId);

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var row = new Dictionary<string, object?>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string columnName = reader.GetName(i);
                        object? value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        row[columnName] = value;
                    }
                    if (row.ContainsKey("DefaultValue") && row["DefaultValue"] != null)
                    {
                        result = new ThresholdValuesVM
                        {
                            DefaultValue = row["DefaultValue"]?.ToString(),
                            DefaultValue2 = row["DefaultValue2"]?.ToString(),
                            LastUpdatedUtcDateTime = Convert.ToDateTime(row["LastUpdatedUtcDateTime"])
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                await _logger.LogErrorAsync("Threshold registry query failed", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Maps a metric name to threshold registry Ids: builds the Type names for the metric, then
        /// fetches the Ids whose Type is among them. The result, empty or not, is cached by metric
        /// name, and the same list object is returned to every caller.
        /// </summary>
        public async Task<List<string>> ScalingThresholdMapping(string metric)
        {
            if (_cache.TryGetValue(metric, out var cached))
                return cached;

            // 1. Build threshold types programmatically
            var thresholdTypes = BuildThresholdTypes(metric);

            // 2. Query the threshold registry for the matching Ids
            var result = await FetchThresholdIdsAsync(thresholdTypes);

            _cache.TryAdd(metric, result);
            return result;
        }

        /// <summary>
        /// Expands a metric into registry Type names from its MetricMap prefixes and per-metric
        /// suffix rules. Examples: VisitDuration gives A06_interval, A06_target and so on, 10
        /// names; GroupCounting gives A31_interval, A31_scaling_target, A31_scaling_rand and the
        /// same for A32, 6 names; an unknown metric gives none.
        /// </summary>
        private static List<string> BuildThresholdTypes(string metric)
        {
            if (!MetricMap.TryGetValue(metric, out var baseGroups))
                return new List<string>();

            var list = new List<string>();

            // These flags and the metric checks below decide which suffixes each prefix gets; one
            // metric can match several, as GroupCounting matches both flags.
            bool includeInterval = metric == "VisitDuration" || metric == "GroupCounting";
            bool includeScalingTarget = metric == "GroupCounting" || metric == "TurnInRate" || metric == "NewCustomer" || metric == "UniqueVisitor" || metric == "EngageDuration" || metric == "EngagePasserby";

            foreach (var baseItem in baseGroups)
            {
                // interval
                if (includeInterval)
                    list.Add($"{baseItem}_interval");

                // target
                if (metric == "VisitDuration")
                    list.Add($"{baseItem}_target");

                // demographic special rule
                if (metric == "Demographic")
                {
                    // A35 and A36 use capitalised suffixes; the other eight prefixes use lower
                    // case, 20 names in all for Demographic.
                    if (baseItem == "A35" || baseItem == "A36")
                    {
                        list.Add($"{baseItem}_Target");
                        list.Add($"{baseItem}_Scaling_Rand");
                    }else{
                        list.Add($"{baseItem}_target");
                        list.Add($"{baseItem}_scaling_rand");
                    }
                }

                // staffin special rule
                if (metric == "RealtimeStaffIn")
                {
                    // The prefix is not used here: the single Staff prefix yields 24 hours times
                    // 2, so 48 names, Staff_00_hour_scaling_target through
                    // Staff_23_hour_scaling_rand.
                    for (int i = 0; i < 24; i++)
                    {
                        list.Add($"Staff_{i:D2}_hour_scaling_target");
                        list.Add($"Staff_{i:D2}_hour_scaling_rand");
                    }
                }

                // scaling
                if (includeScalingTarget)
                {
                    // TurnInRate, for example, yields Turn_in_rate_scaling_target and
                    // Turn_in_rate_scaling_rand.
                    list.Add($"{baseItem}_scaling_target");
                    list.Add($"{baseItem}_scaling_rand");
                }
            }

            return list;
        }

        /// <summary>
        /// Returns the Ids of registry rows whose Type is in the given list, in read order; an
        /// empty list skips the database, and a failed query is logged and returns the Ids read so
        /// far.
        /// </summary>
        private async Task<List<string>> FetchThresholdIdsAsync(List<string> thresholdTypes)
        {
            var result = new List<string>();

            if (thresholdTypes == null || thresholdTypes.Count == 0)
                return result;

            try
            {
                //We fetch data from MariaDB instead of dorisdb via client connection
                using var conn = new MySqlConnection(_settings.ConnectionStrings.ClientMariaDB);
                await conn.OpenAsync();

                await conn.ChangeDatabaseAsync("threshold");

                // Build parameterized IN clause
                var parameters = new List<MySqlParameter>();
                var inClauses = new List<string>();

                // One parameter per Type, named @t0, @t1 and onward, so the values stay out of the
                // SQL text.
                for (int i = 0; i < thresholdTypes.Count; i++)
                {
                    string paramName = $"@t{i}";
                    inClauses.Add(paramName);
                    parameters.Add(new MySqlParameter(paramName, thresholdTypes[i]));
                }

                string query = $@"
                    SELECT Id
                    FROM threshold_registry
                    WHERE Type IN ({string.Join(",", inClauses)})";

                using var cmd = new MySqlCommand(query, conn);
                cmd.Parameters.AddRange(parameters.ToArray());

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // The Id column is read as a Guid, so each string takes the default hyphenated
                    // form; these strings are what the entity_threshold queries compare
                    // ThresholdId against.
                    if (!reader.IsDBNull(0))
                        result.Add(reader.GetGuid(0).ToString());
                }
            }
            catch (Exception ex)
            {
                await _logger.LogErrorAsync("Threshold query failed", ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Metric name to the prefixes BuildThresholdTypes expands; only these keys can map to any
        /// threshold.
        /// </summary>
        private static readonly Dictionary<string, List<string>> MetricMap = new()
        {
            ["TurnInRate"] = ["Turn_in_rate"],
            ["NewCustomer"] = ["New_Customer"],
            ["UniqueVisitor"] = ["A01", "A02"],
            ["VisitDuration"] = ["A06", "A07", "A08", "A09", "A10"],
            ["GroupCounting"] = ["A31","A32"],
            ["RealtimeStaffIn"] = ["Staff"],
            ["EngagePasserby"] = ["A20", "A21"],
            ["EngageDuration"] = ["A22", "A23", "A24", "A25", "A26","A27"],
            ["Demographic"] = ["A35", "A36", "A37", "A38", "A39", "A40","A41", "A42", "A43", "A44"]
        };
    }
}
