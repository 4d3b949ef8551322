/*
 * Checks, against a MariaDB database and a logged HTTP server, the service's jobs that pull
 * configuration jobs, apply threshold jobs, create companies and report the running version, along
 * with their failure handling. Each test clears the tables it reads, seeds rows or a jobs file,
 * takes a mark in the request log, runs a driver as Quartz would, and then checks the database
 * rows and the requests logged after the mark. Job ids come from Env.NewId, so the status reports
 * read after a mark belong only to that run. Tests run one at a time because they share tables and
 * the request log.
 */
using System.Reflection;
using Newtonsoft.Json;
using SuperbugV2.Driver;
using SuperbugV2.Utils;

namespace SuperbugV2.Tests
{
    /// <summary>
    /// Jobs 6, 7, 10 and 12, which talk to the central server, the rule API and the portal (the
    /// HTTP stand-in), and the error paths they rest on.
    /// </summary>
    public class CentralServerJobsTests
    {
        /// <summary>
        /// Three distinct threshold ids used as payload values and seeded rows; they sort as T1
        /// &lt; T2 &lt; T3, which the ordered assertions below rely on.
        /// </summary>
        const string T1 = "00000000-0000-4000-8000-0000000000a1";
        const string T2 = "00000000-0000-4000-8000-0000000000a2";
        const string T3 = "00000000-0000-4000-8000-0000000000a3";

        [Fact]
        public async Task PullConfigurationJobs_QueuesEachTypeAndReportsRetrievedThenQueued()
        {
            Env.Clear("TelvodexExternal.MessageQueues");
            long a = Env.NewId(), b = Env.NewId(), page = Env.NewId(), other = Env.NewId();
            var thresholds = new[] { new { ThresholdId = T1, Value = "5" } };
            Env.WriteJobs(
                Env.Job(a, "ScalingThreshold", "Create", 7, "10", thresholds),
                Env.Job(b, "ScalingThreshold", "Update", 7, "11", thresholds),
                new { ServerGuid = Env.Settings.ServerGuid, Id = page, Type = "PageAccess", Action = "Enable", CompanyId = 7, Payload = "[]", MaxRetry = 3 },
                new { ServerGuid = "another-server", Id = other, Type = "ScalingThreshold", Action = "Create", CompanyId = 7, Payload = "[]", MaxRetry = 3 });
            // The mark is taken after the jobs file is written, so only requests made by this
            // driver run are counted.
            int mark = Env.RequestMark();

            await Env.Run<JobConfigurationSyncInfoDriver>();

            // The pull should queue one New row per job type, in Id order: both ScalingThreshold
            // jobs go into a single JobConfigurationSyncInfo row, and the PageAccess job goes into
            // its own PageAccessSyncInfo row.
            var rows = Env.Rows("SELECT Type, Details, Message FROM TelvodexExternal.MessageQueues WHERE Status = 'New' ORDER BY Id");
            Assert.Equal(new[] { "JobConfigurationSyncInfo", "PageAccessSyncInfo" }, rows.Select(r => (string)r["Type"]));
            Assert.Equal(new[] { a, b }, JsonConvert.DeserializeObject<List<Dictionary<string, object>>>((string)rows[0]["Details"]).Select(j => (long)j["Id"]));
            Assert.Equal(page, (long)JsonConvert.DeserializeObject<List<Dictionary<string, object>>>((string)rows[1]["Details"]).Single()["Id"]);
            foreach (var id in new[] { a, b, page })
                Assert.Equal(new[] { "Retrieved", "Queued" }, Env.Statuses(mark, id));
            // The job carrying another ServerGuid is neither queued nor reported, so jobs are
            // filtered by this server's guid.
            Assert.Empty(Env.Statuses(mark, other));
        }

        [Fact]
        public async Task ApplyThresholdJobs_InsertsUpdatesAndDeletesAndReportsTriggeredThenCompleted()
        {
            Env.Clear("TelvodexExternal.MessageQueues", "threshold.entity_threshold");
            // T2 and T3 are seeded on Site 10 so the Update and Delete jobs have rows to act on.
            Env.Exec(@"INSERT INTO threshold.entity_threshold (EntityType, EntityId, ThresholdId, Value, Value2, LastUpdatedUtcDateTime, CompanyId, IncludeInReporting)
                       VALUES ('Site', '10', @p0, '1', '2', UTC_TIMESTAMP(), 7, 1), ('Site', '10', @p1, '3', NULL, UTC_TIMESTAMP(), 7, 1)", T2, T3);
            // deleteMissing targets Site 11, which has no T3 row; it is still expected to end
            // Completed, so deleting an absent row is not a failure.
            long create = Env.NewId(), update = Env.NewId(), delete = Env.NewId(), deleteMissing = Env.NewId();
            int row = Env.Enqueue("JobConfigurationSyncInfo", new[]
            {
                Env.Job(create, "ScalingThreshold", "Create", 7, "10", new[] { new { ThresholdId = T1, Value = "5", Value2 = "6" } }),
                Env.Job(update, "ScalingThreshold", "Update", 7, "10", new[] { new { ThresholdId = T2, Value = "7", Value2 = "8" } }),
                Env.Job(delete, "ScalingThreshold", "Delete", 7, "10", new[] { new { ThresholdId = T3, Value = "0" } }),
                Env.Job(deleteMissing, "ScalingThreshold", "Delete", 7, "11", new[] { new { ThresholdId = T3, Value = "0" } })
            });
            // A raw "[]" string is enqueued as is; a row with no jobs must still end Done.
            int noJobs = Env.Enqueue("JobConfigurationSyncInfo", "[]");
            int mark = Env.RequestMark();

            await Env.Run<QueueDriver>();

            var stored = Env.Rows("SELECT ThresholdId, Value, Value2, CompanyId FROM threshold.entity_threshold WHERE EntityType = 'Site' AND EntityId = '10' ORDER BY ThresholdId");
            // After the run, T1 has been created as 5/6, T2 has been overwritten from 1/2 to 7/8,
            // and T3 is gone, each with CompanyId 7.
            Assert.Equal(new[] { $"{T1} 5 6 7", $"{T2} 7 8 7" }, stored.Select(r => $"{r["ThresholdId"]} {r["Value"]} {r["Value2"]} {r["CompanyId"]}"));
            foreach (var id in new[] { create, update, delete, deleteMissing })
                Assert.Equal(new[] { "Triggered", "Completed" }, Env.Statuses(mark, id));
            Assert.Equal("Done", Env.QueueRow(row)["Status"]);
            Assert.Equal("Done", Env.QueueRow(noJobs)["Status"]);

            // A batch of two rows applies the jobs of both.
            await Env.RunBatch("JobConfigurationSyncInfo",
                new[] { Env.Job(Env.NewId(), "ScalingThreshold", "Create", 7, "20", new[] { new { ThresholdId = T1, Value = "1" } }) },
                new[] { Env.Job(Env.NewId(), "ScalingThreshold", "Create", 7, "21", new[] { new { ThresholdId = T1, Value = "2" } }) });
            // Each row in the batch applies its own job: entity 20 gets Value 1 and entity 21 gets
            // Value 2.
            Assert.Equal(new[] { "20 1", "21 2" }, Env.Rows("SELECT EntityId, Value FROM threshold.entity_threshold WHERE EntityId IN ('20', '21') ORDER BY EntityId")
                .Select(r => $"{r["EntityId"]} {r["Value"]}"));
        }

        [Fact]
        public async Task CreateCompany_AValidRequestForThisServerIsCreated_OneWithoutEmailIsSkipped()
        {
            Env.Clear("TelvodexExternal.MessageQueues");
            long valid = Env.NewId(), noEmail = Env.NewId();
            int row = Env.Enqueue("V9CompanyCreationSyncInfo", new object[]
            {
                new { Id = valid, ServerGuid = Env.Settings.ServerGuid, CompanyName = "Acme", RequestFinancialEntityName = "Acme Ltd", UserEmailAddress = "it@acme.example" },
                new { Id = noEmail, ServerGuid = Env.Settings.ServerGuid, CompanyName = "Nomail", RequestFinancialEntityName = "Nomail Ltd" }
            });
            int mark = Env.RequestMark();

            await Env.Run<QueueDriver>();

            // Single() shows that only the request with an email address reached StartV9CompanyV2;
            // the one without an email sent nothing.
            Assert.Equal(valid, (long)Env.Bodies(mark, "/AccountInfo/StartV9CompanyV2").Single()["CompanyRequestId"]);
            // After starting creation, the handler asks for the creation status by the same
            // request id.
            Assert.Equal($"?CompanyRequestId={valid}", (string)Env.Requests(mark, "/GetCompanyCreationStatus").Single()["query"]);
            Assert.Equal("Done", Env.QueueRow(row)["Status"]);

            // A batch of two rows sends the requests of both.
            long first = Env.NewId(), second = Env.NewId();
            mark = Env.RequestMark();
            await Env.RunBatch("V9CompanyCreationSyncInfo",
                new[] { new { Id = first, ServerGuid = Env.Settings.ServerGuid, CompanyName = "First", RequestFinancialEntityName = "First Ltd", UserEmailAddress = "it@first.example" } },
                new[] { new { Id = second, ServerGuid = Env.Settings.ServerGuid, CompanyName = "Second", RequestFinancialEntityName = "Second Ltd", UserEmailAddress = "it@second.example" } });
            // Bodies are in arrival order, so the batch is expected to send its rows in queue
            // order.
            Assert.Equal(new[] { first, second }, Env.Bodies(mark, "/AccountInfo/StartV9CompanyV2").Select(b => (long)b["CompanyRequestId"]));
        }

        [Fact]
        public async Task ReportVersion_PostedWithoutARequestOrWhenARequestNamesIt_NotPostedForAnotherVersion()
        {
            // This is the version the service reports: the assembly's informational version with
            // any text from '+' onward removed, so a value such as X+Y becomes X.
            string version = typeof(AppSettings).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion.Split('+')[0];
            // Resets the queue and, unless requested is null, queues one versioning row listing
            // 0.0.1 and the requested version. It then runs the versioning driver and returns
            // every CurrentVersionId it posted.
            async Task<List<string>> PostedVersions(string requested)
            {
                Env.Clear("TelvodexExternal.MessageQueues");
                if (requested != null) Env.Enqueue("SuperbugVersioningSyncInfo", new[] { new { Version = "0.0.1" }, new { Version = requested } });
                int mark = Env.RequestMark();
                await Env.Run<SuperbugVersioningSyncInfoDriver>();
                return Env.Bodies(mark, "/SyncAllServerSuperbugVersion").Select(b => (string)b["CurrentVersionId"]).ToList();
            }

            // With no queued request, the current version is posted once.
            Assert.Equal(new[] { version }, await PostedVersions(null));
            Assert.Equal(new[] { version }, await PostedVersions(version));
            // A request listing only other versions posts nothing.
            Assert.Empty(await PostedVersions("0.0.2"));
        }

        [Fact]
        public async Task ErrorPaths_RefusedSyncIsFailed_NonOkJobStatusIsFalse_FailedThresholdWriteIsPermanentlyFailed()
        {
            // A sync post the central server refuses marks the row Failed with RetryCount + 1.
            Env.Clear("TelvodexExternal.MessageQueues");
            int refused = Env.Enqueue("CompanySyncInfo", "[]");
            await Env.Run<QueueDriver>();
            Assert.Equal("Failed", Env.QueueRow(refused)["Status"]);
            Assert.Equal(1, Env.QueueRow(refused)["RetryCount"]);

            // A job status reply whose own status is not 200 gives false.
            long known = Env.NewId();
            Env.WriteJobs(Env.Job(known, "ScalingThreshold", "Create", 7, "10", Array.Empty<object>()));
            // The Utility is built directly with the shared settings and the registered
            // IHttpClientFactory, so its HTTP status reply can be checked without running a
            // driver.
            var utility = new Utility(Env.Settings, Env.Get<IHttpClientFactory>(), null);
            // This id is in the jobs file, so the server knows it; the fresh id on the next line
            // is not, and its reply gives false.
            Assert.True(await utility.CSCUpdateJobStatusAsync(known, "Triggered", null, null));
            Assert.False(await utility.CSCUpdateJobStatusAsync(Env.NewId(), "Triggered", null, null));

            // A value longer than its column fails to write; with its last retry used, the job is
            // PermanentlyFailed and the row Failed. The job before it stays Completed.
            Env.Clear("TelvodexExternal.MessageQueues", "threshold.entity_threshold");
            long completed = Env.NewId(), job = Env.NewId();
            int row = Env.Enqueue("JobConfigurationSyncInfo", new[]
            {
                Env.Job(completed, "ScalingThreshold", "Create", 7, "10", new[] { new { ThresholdId = T1, Value = "1" } }),
                Env.Job(job, "ScalingThreshold", "Create", 7, "10", new[] { new { ThresholdId = T2, Value = new string('9', 101) } }, maxRetry: 1)
            });
            int mark = Env.RequestMark();
            await Env.Run<QueueDriver>();
            Assert.Equal(new[] { "Triggered", "Completed" }, Env.Statuses(mark, completed));
            // This is the exact sequence of status reports expected for the failing job, in order.
            Assert.Equal(new[] { "Triggered", "Failed", "Failed", "PermanentlyFailed", "Failed" }, Env.Statuses(mark, job));
            Assert.Equal("Failed", Env.QueueRow(row)["Status"]);
            // RetryCount goes from 0 to 1, the same as for the refused sync row above.
            Assert.Equal(1, Env.QueueRow(row)["RetryCount"]);
        }
    }
}
