/*
 * Exercises the drivers that read RCCP tables and queue sync rows, and the QueueDriver handlers
 * that apply job configurations to RCCP rules, licence links, app pages and company files. Sync
 * tests seed tables and pass through SyncThroughQueue, which runs a driver and then QueueDriver
 * and returns the JSON body posted to the central server. Job tests enqueue Env.Job payloads, run
 * QueueDriver, then read back table rows, posted bodies and the status sequence each job reported.
 * Failure paths are forced by renaming a table or by an oversized value, and each test clears the
 * tables it uses before seeding.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuperbugV2.Driver;

namespace SuperbugV2.Tests
{
    /// <summary>
    /// Jobs 2, 3, 4, 8 and 9, which read or write the RCCP database through the SQL Server
    /// stand-in, and the rules and error paths they rest on.
    /// </summary>
    public class RccpJobsTests
    {
        /// <summary>
        /// SeedBranchesAndCameras writes this value into rccp.ServerIdentifications, and the sensor
        /// test expects every posted sensor to carry it as ServerGuid.
        /// </summary>
        const string Guid = "4b0c6f2e-1d3a-4c5b-8e7f-9a0b1c2d3e4f";

        /// <summary>Runs the driver, then QueueDriver, and gives what the central server received.</summary>
        static async Task<JToken> SyncThroughQueue<TDriver>(string path) where TDriver : Quartz.IJob
        {
            // Clearing the queue first means the Done check below sees only the rows this driver
            // queued.
            Env.Clear("TelvodexExternal.MessageQueues");
            int mark = Env.RequestMark();
            await Env.Run<TDriver>();
            await Env.Run<QueueDriver>();
            // Every queued row must end Done, so a handler failure fails here instead of showing
            // up later as a missing request.
            Assert.All(Env.Rows("SELECT Status FROM TelvodexExternal.MessageQueues"), r => Assert.Equal("Done", r["Status"]));
            // Single fails if nothing or more than one request reached this path since the mark.
            var request = Env.Requests(mark, path).Single();
            // The posting must name this server through its configured ServerGuid in the query
            // string.
            Assert.Equal($"?ServerGuid={Env.Settings.ServerGuid}", (string)request["query"]);
            return JToken.Parse((string)request["body"]);
        }

        static void SeedBranchesAndCameras()
        {
            // Clears every table the seed or the sync queries read, so lookups such as Single and
            // the sensor list see only the rows inserted here.
            Env.Clear("rccp.FFBranches", "rccp.FFBranchOperatingHours", "rccp.FFCameras", "rccp.FFVerificationStudyReports", "rccp.ConnectedSensors", "rccp.ServerIdentifications");
            // Both branches belong to company 7, but only North gets a camera, which is why South
            // later has no verification date.
            Env.Exec("INSERT INTO rccp.FFBranches (ID, CompanyId, Name) VALUES (1, 7, 'North'), (2, 7, 'South')");
            Env.Exec("INSERT INTO rccp.FFCameras (ID, BranchId, Serial, CompanySerial, AllocationDateTime) VALUES (1, 1, 'CAM-1', 'CS-1', '2026-01-01')");
            Env.Exec("INSERT INTO rccp.ServerIdentifications (Guid) VALUES (@p0)", Guid);
        }

        /// <summary>
        /// changedValue holds the value already serialized to JSON text, so Change("CompanyFile",
        /// new[] { "file-1" }) sets it to the string ["file-1"].
        /// </summary>
        static object Change(string key, object value) => new { changeKey = key, changedValue = JsonConvert.SerializeObject(value) };

        /// <summary>
        /// Builds a rule's Params with condition, action, repeat and failure in that order; with no
        /// entity ids, entityIds is an empty array, so RuleParams("GroupCounting") still gives the
        /// condition to compare against.
        /// </summary>
        static string RuleParams(string metric, params string[] entityIds) => JsonConvert.SerializeObject(new
        {
            condition = new { type = "cron", value = "0 * * * *", enabled = true },
            action = new { metrics = new[] { metric }, entityType = "Site", entityIds },
            repeat = new { count = "5", delay = "300" },
            failure = new { type = "no_delivery", parameters = new { } }
        });

        /// <summary>
        /// Reads back a rule's stored Params as JSON; Single fails if that rule ID is missing.
        /// </summary>
        static JObject RuleParamsOf(long ruleId) =>
            JObject.Parse((string)Env.Rows("SELECT Params FROM rccp.Rules WHERE ID = @p0", ruleId).Single()["Params"]);

        [Fact]
        public async Task CompanySync_TheCentralServerReceivesEveryCompany()
        {
            Env.Clear("rccp.Companies");
            Env.Exec("INSERT INTO rccp.Companies (ID, Name) VALUES (1, 'Acme'), (2, 'Globex')");

            var companies = await SyncThroughQueue<CompanySyncInfoDriver>("/SyncCompanyInfo");

            // Assert.Equal compares sequences in order, so the posted array must list company 1
            // before company 2.
            Assert.Equal(new[] { "1 Acme", "2 Globex" }, companies.Select(c => $"{c["ID"]} {c["Name"]}"));
            // A batch of two rows posts the companies of both.
            var batch = await Env.SentInBatch("CompanySyncInfo", "/SyncCompanyInfo", new[] { new { ID = 3 } }, new[] { new { ID = 4 } });
            // The batch body must hold the payloads of both rows in enqueue order, 3 then 4.
            Assert.Equal(new[] { 3, 4 }, batch.Select(c => (int)c["ID"]));
        }

        [Fact]
        public async Task BranchSync_EachBranchArrivesWithHoursAndSiteVerification()
        {
            SeedBranchesAndCameras();
            // Branch 1 has a day-off row for day 0 with NULL times and working hours for day 1;
            // days 2 to 6 have no rows at all.
            Env.Exec(@"INSERT INTO rccp.FFBranchOperatingHours (branchId, Day, isDayOff, StartTime, EndTime)
                       VALUES (1, 0, 1, NULL, NULL), (1, 1, 0, '2026-01-01 09:00', '2026-01-01 17:30')");
            // The report before the camera's allocation does not count; the latest one after it does.
            Env.Exec("INSERT INTO rccp.FFVerificationStudyReports (FFCameraId, Timestamp) VALUES (1, 1764547200), (1, 1768435200), (1, 1769904000)");

            var branches = await SyncThroughQueue<BranchSyncInfoDriver>("/SyncBranchInfo");

            var north = branches.Single(b => (string)b["Name"] == "North");
            var south = branches.Single(b => (string)b["Name"] == "South");
            // Days 0 to 6 are written as day|start-end| pairs. Day 0 is off and gives 00:00-00:00,
            // day 1 keeps 09:00-17:30, and the days with no row also give 00:00-00:00.
            Assert.Equal("0|00:00-00:00|1|09:00-17:30|2|00:00-00:00|3|00:00-00:00|4|00:00-00:00|5|00:00-00:00|6|00:00-00:00|", (string)north["OperatingHour"]);
            Assert.Equal(1, (int)north["BranchId"]);
            // The date comes from the latest of the three timestamps, which falls after the
            // camera's allocation.
            Assert.Equal(new DateTime(2026, 2, 1), (DateTime)north["SiteVerifiedDate"]);
            Assert.True((bool)north["SiteIsVerified"]);
            Assert.Equal("0|00:00-00:00|1|00:00-00:00|2|00:00-00:00|3|00:00-00:00|4|00:00-00:00|5|00:00-00:00|6|00:00-00:00|", (string)south["OperatingHour"]);
            // South has no camera and so no reports, so its date is this fixed default and
            // SiteIsVerified is false.
            Assert.Equal(new DateTime(1900, 1, 1), (DateTime)south["SiteVerifiedDate"]);
            Assert.False((bool)south["SiteIsVerified"]);
            // A batch of two rows posts the branches of both.
            var batch = await Env.SentInBatch("BranchSyncInfo", "/SyncBranchInfo", new[] { new { ID = 3 } }, new[] { new { ID = 4 } });
            Assert.Equal(new[] { 3, 4 }, batch.Select(b => (int)b["ID"]));

            // When the verification query fails, no branch is queued without its fields.
            Env.Clear("TelvodexExternal.MessageQueues");
            // Renaming the table makes the verification query fail, and the finally block restores
            // the name even if Run throws, so later tests still find the table.
            Env.Exec("RENAME TABLE rccp.FFVerificationStudyReports TO rccp.FFVerificationStudyReportsOff");
            try { await Env.Run<BranchSyncInfoDriver>(); }
            finally { Env.Exec("RENAME TABLE rccp.FFVerificationStudyReportsOff TO rccp.FFVerificationStudyReports"); }
            // An empty queue shows the driver queued nothing at all rather than branches missing
            // their verification fields.
            Assert.Empty(Env.Rows("SELECT * FROM TelvodexExternal.MessageQueues"));
        }

        [Fact]
        public async Task ConnectedSensorSync_SensorsArriveWithTheirParentCameraAndCompany()
        {
            SeedBranchesAndCameras();
            // Sensor SEN-ORPHAN points at camera 99, which does not exist, so it should be absent
            // from the post; the other two reach company 7 through camera 1 and branch 1.
            Env.Exec(@"INSERT INTO rccp.ConnectedSensors (FFCameraId, SensorType, SensorSerial, Channel, CreatedUtcDateTime)
                       VALUES (1, 'Temperature', 'SEN-1', 1, UTC_TIMESTAMP()), (1, 'Door', 'SEN-2', 2, UTC_TIMESTAMP()), (99, 'Door', 'SEN-ORPHAN', 1, UTC_TIMESTAMP())");

            var sensors = await SyncThroughQueue<ConnectedSensorSyncInfoDriver>("/SyncConnectedSensorAsync");

            Assert.Equal(new[] { "SEN-1 CAM-1 CS-1 7", "SEN-2 CAM-1 CS-1 7" },
                sensors.Select(s => $"{s["SensorSerial"]} {s["ParentSerial"]} {s["ParentDeviceSerial"]} {s["CompanyId"]}").OrderBy(s => s));
            Assert.All(sensors, s => Assert.Equal(Guid, (string)s["ServerGuid"]));
            // A batch of two rows posts the sensors of both.
            var batch = await Env.SentInBatch("ConnectedSensorSyncInfo", "/SyncConnectedSensorAsync", new[] { new { SensorSerial = "SEN-3" } }, new[] { new { SensorSerial = "SEN-4" } });
            Assert.Equal(new[] { "SEN-3", "SEN-4" }, batch.Select(s => (string)s["SensorSerial"]));
        }

        [Fact]
        public async Task ScalingRuleJobs_EnableAddsTheEntity_DisableRemovesIt_NoMatchingRuleCreatesOne()
        {
            Env.Clear("TelvodexExternal.MessageQueues", "rccp.Rules");
            // Both rules belong to company 7: GroupCounting covers entities 1 and 2, and
            // VisitDuration covers 1 and 4.
            Env.Exec(@"INSERT INTO rccp.Rules (ID, Name, RuleType, Params, IsActive, CompanyId, CreatedUtcDateTime)
                       VALUES (1, 'GroupCounting', 1253, @p0, 1, 7, UTC_TIMESTAMP()), (2, 'VisitDuration', 1253, @p1, 1, 7, UTC_TIMESTAMP())",
                RuleParams("GroupCounting", "1", "2"), RuleParams("VisitDuration", "1", "4"));
            // Each job gets its own id so Statuses can pick out the statuses reported for that job
            // alone.
            long enable = Env.NewId(), disable = Env.NewId(), create = Env.NewId(), disableWithoutRule = Env.NewId();
            // The Enable job names two metrics, so both rules get the entity; a Disable job whose
            // metric has no rule creates none.
            int row = Env.Enqueue("JobConfigurationSyncInfo", new[]
            {
                Env.Job(enable, "ScalingThreshold", "Enable", 7, "3", new[] { new { Metric = "GroupCounting" }, new { Metric = "VisitDuration" } }),
                Env.Job(disable, "ScalingThreshold", "Disable", 7, "1", new[] { new { Metric = "VisitDuration" } }),
                Env.Job(create, "ScalingThreshold", "Enable", 8, "5", new[] { new { Metric = "UniqueVisitor", Cron = "0 0 * * *" } }),
                Env.Job(disableWithoutRule, "ScalingThreshold", "Disable", 9, "5", new[] { new { Metric = "UniqueVisitor" } })
            });
            int mark = Env.RequestMark();

            await Env.Run<QueueDriver>();

            var added = RuleParamsOf(1);
            // Entity 3 is appended after the existing ids, and the check on the next line shows
            // the condition is not changed by the update.
            Assert.Equal(new[] { "1", "2", "3" }, added["action"]["entityIds"].Values<string>());
            Assert.Equal(JObject.Parse(RuleParams("GroupCounting"))["condition"], added["condition"]);
            // The update must keep the four top-level properties in their original order.
            Assert.Equal(new[] { "condition", "action", "repeat", "failure" }, added.Properties().Select(p => p.Name));
            // Jobs apply in order: Enable adds 3 to give 1, 4, 3, then Disable removes 1, leaving
            // 4, 3.
            Assert.Equal(new[] { "4", "3" }, RuleParamsOf(2)["action"]["entityIds"].Values<string>());
            // Company 8 has no UniqueVisitor rule, so one is created by a single POST whose Params
            // carry the job's metric, entity 5 and cron.
            var created = Env.Bodies(mark, "/api/v2/RuleEngine/Rule").Single();
            Assert.Equal(8, (long)created["CompanyId"]);
            Assert.Equal(1253, (int)created["RuleType"]);
            Assert.Equal(new[] { "UniqueVisitor" }, created["Params"]["action"]["metrics"].Values<string>());
            Assert.Equal(new[] { "5" }, created["Params"]["action"]["entityIds"].Values<string>());
            Assert.Equal("0 0 * * *", (string)created["Params"]["condition"]["value"]);
            // Every job must end Completed, including the Disable whose metric has no rule to
            // change.
            foreach (var id in new[] { enable, disable, create, disableWithoutRule })
                Assert.Equal("Completed", Env.Statuses(mark, id).Last());
            Assert.Equal("Done", Env.QueueRow(row)["Status"]);
        }

        [Fact]
        public async Task PageAccessJobs_LinksPagesAndFilesAreAddedUpdatedAndRemoved()
        {
            Env.Clear("TelvodexExternal.MessageQueues", "rccp.EntityLicenceLinks", "rccp.CompanyAccessibleAppPages", "rccp.CompanyFiles");
            // The existing licence link is lic-old on Site 10, which the Disable job below
            // removes.
            Env.Exec(@"INSERT INTO rccp.EntityLicenceLinks (EntityLicenceId, EntityType, EntityId, CreatedDateTime, LicenceType, StartDateTime, ExpiryDateTime)
                       VALUES ('lic-old', 'Site', '10', NOW(), 'OneOff', NOW(), NOW())");
            Env.Exec("INSERT INTO rccp.CompanyAccessibleAppPages (CompanyId, PageId, AppType, IsDefaultPage) VALUES (7, 'reports', 3, 1)");
            Env.Exec("INSERT INTO rccp.CompanyFiles (CompanyId, FileId) VALUES (7, 'file-old')");
            long enable = Env.NewId(), disable = Env.NewId();
            // An Enable job with no changes still lets its row end Done, as checked below.
            int nothingToDo = Env.Enqueue("PageAccessSyncInfo", new[] { Env.Job(Env.NewId(), "PageAccess", "Enable", 7, "10", Array.Empty<object>()) });
            int row = Env.Enqueue("PageAccessSyncInfo", new[]
            {
                Env.Job(enable, "PageAccess", "Enable", 7, "10", new[]
                {
                    Change("LicenseType", new[] { "lic-new" }),
                    Change("CompanyAppPages", new Dictionary<string, object> { ["3"] = new[] { new { Id = "dashboard", IsDefaultPage = true }, new { Id = "reports", IsDefaultPage = false } } }),
                    Change("CompanyFile", new[] { "file-new" })
                }),
                Env.Job(disable, "PageAccess", "Disable", 7, "10", new[] { Change("LicenseType", new[] { "lic-old" }), Change("CompanyFile", new[] { "file-old" }) })
            });
            int mark = Env.RequestMark();

            await Env.Run<QueueDriver>();

            // Only lic-new remains, linked to Site 10 with licence type OneOff, because Disable
            // removed lic-old and Enable added lic-new.
            Assert.Equal(new[] { "lic-new Site 10 OneOff" }, Env.Rows("SELECT * FROM rccp.EntityLicenceLinks")
                .Select(r => $"{r["EntityLicenceId"]} {r["EntityType"]} {r["EntityId"]} {r["LicenceType"]}"));
            // The existing reports page for app type 3 is updated to IsDefaultPage false, and
            // dashboard is added as the default page.
            Assert.Equal(new[] { "dashboard True", "reports False" }, Env.Rows("SELECT * FROM rccp.CompanyAccessibleAppPages WHERE CompanyId = 7 AND AppType = 3 ORDER BY PageId")
                .Select(r => $"{r["PageId"]} {r["IsDefaultPage"]}"));
            // Disable removed file-old and Enable added file-new.
            Assert.Equal(new[] { "file-new" }, Env.Rows("SELECT FileId FROM rccp.CompanyFiles WHERE CompanyId = 7").Select(r => r["FileId"]));
            Assert.Contains("Completed", Env.Statuses(mark, enable));
            Assert.Contains("Completed", Env.Statuses(mark, disable));
            Assert.Equal("Done", Env.QueueRow(row)["Status"]);
            Assert.Equal("Done", Env.QueueRow(nothingToDo)["Status"]);

            // A batch of two rows applies the jobs of both.
            await Env.RunBatch("PageAccessSyncInfo",
                new[] { Env.Job(Env.NewId(), "PageAccess", "Enable", 7, "10", new[] { Change("CompanyFile", new[] { "file-a" }) }) },
                new[] { Env.Job(Env.NewId(), "PageAccess", "Enable", 7, "10", new[] { Change("CompanyFile", new[] { "file-b" }) }) });
            // The files from both batch rows are added next to file-new, so rows of one batch do
            // not overwrite each other.
            Assert.Equal(new[] { "file-a", "file-b", "file-new" }, Env.Rows("SELECT FileId FROM rccp.CompanyFiles WHERE CompanyId = 7 ORDER BY FileId").Select(r => r["FileId"]));
        }

        [Fact]
        public async Task Rules_WhatIsAlreadyThereIsNotAddedTwice_AFailedPageAccessWriteIsPermanentlyFailed()
        {
            Env.Clear("TelvodexExternal.MessageQueues", "rccp.Rules", "rccp.EntityLicenceLinks", "rccp.CompanyFiles");
            // Rule 1 already lists entity 2, and the job's metric groupcounting differs only in
            // case, so the job matches this rule and should change nothing.
            Env.Exec("INSERT INTO rccp.Rules (ID, Name, RuleType, Params, IsActive, CompanyId, CreatedUtcDateTime) VALUES (1, 'GroupCounting', 1253, @p0, 1, 7, UTC_TIMESTAMP())",
                RuleParams("GroupCounting", "1", "2"));
            Env.Exec(@"INSERT INTO rccp.EntityLicenceLinks (EntityLicenceId, EntityType, EntityId, CreatedDateTime, LicenceType, StartDateTime, ExpiryDateTime)
                       VALUES ('lic-1', 'Site', '10', NOW(), 'OneOff', NOW(), NOW())");
            Env.Exec("INSERT INTO rccp.CompanyFiles (CompanyId, FileId) VALUES (7, 'file-1')");
            long rule = Env.NewId(), links = Env.NewId();
            // Because the metric matches an existing rule, no new rule is posted, which the empty
            // request check below confirms.
            Env.Enqueue("JobConfigurationSyncInfo", new[] { Env.Job(rule, "ScalingThreshold", "Enable", 7, "2", new[] { new { Metric = "groupcounting" } }) });
            Env.Enqueue("PageAccessSyncInfo", new[] { Env.Job(links, "PageAccess", "Enable", 7, "10", new[] { Change("LicenseType", new[] { "lic-1" }), Change("CompanyFile", new[] { "file-1" }) }) });
            int mark = Env.RequestMark();

            await Env.Run<QueueDriver>();

            Assert.Equal(new[] { "1", "2" }, RuleParamsOf(1)["action"]["entityIds"].Values<string>());
            Assert.Empty(Env.Requests(mark, "/api/v2/RuleEngine/Rule"));
            // Links and files the job names that already exist are not inserted a second time, so
            // each table still has one row.
            Assert.Single(Env.Rows("SELECT * FROM rccp.EntityLicenceLinks"));
            Assert.Single(Env.Rows("SELECT * FROM rccp.CompanyFiles"));
            Assert.Equal("Completed", Env.Statuses(mark, rule).Last());
            Assert.Equal("Completed", Env.Statuses(mark, links).Last());

            // A file id longer than the column fails to insert; with its one retry used, the job
            // is PermanentlyFailed and the row Failed with RetryCount + 1. The job before it stays
            // Completed.
            Env.Clear("TelvodexExternal.MessageQueues");
            long completed = Env.NewId(), failing = Env.NewId();
            int row = Env.Enqueue("PageAccessSyncInfo", new[]
            {
                Env.Job(completed, "PageAccess", "Enable", 7, "10", new[] { Change("CompanyFile", new[] { "file-2" }) }),
                Env.Job(failing, "PageAccess", "Enable", 7, "10", new[] { Change("CompanyFile", new[] { new string('x', 101) }) }, maxRetry: 1)
            });
            mark = Env.RequestMark();

            await Env.Run<QueueDriver>();

            // The job before the failing one reports only Triggered and Completed, so its write is
            // not undone.
            Assert.Equal(new[] { "Triggered", "Completed" }, Env.Statuses(mark, completed));
            // The exact order of statuses reported for the failing job, ending after
            // PermanentlyFailed with Failed, is part of the expected behaviour.
            Assert.Equal(new[] { "Triggered", "Failed", "Failed", "PermanentlyFailed", "Failed" }, Env.Statuses(mark, failing));
            Assert.Equal("Failed", Env.QueueRow(row)["Status"]);
            // The row's RetryCount goes from 0 to 1 as it is marked Failed.
            Assert.Equal(1, Env.QueueRow(row)["RetryCount"]);

            // When the rules query fails, no rule is created; with its one retry used, the job is
            // PermanentlyFailed.
            Env.Clear("TelvodexExternal.MessageQueues");
            long unread = Env.NewId();
            Env.Enqueue("JobConfigurationSyncInfo", new[] { Env.Job(unread, "ScalingThreshold", "Enable", 7, "3", new[] { new { Metric = "GroupCounting" } }, maxRetry: 1) });
            mark = Env.RequestMark();
            // Renaming rccp.Rules makes the rules query fail, and the finally block renames it
            // back even if Run throws.
            Env.Exec("RENAME TABLE rccp.Rules TO rccp.RulesOff");
            try { await Env.Run<QueueDriver>(); }
            finally { Env.Exec("RENAME TABLE rccp.RulesOff TO rccp.Rules"); }
            Assert.Empty(Env.Requests(mark, "/api/v2/RuleEngine/Rule"));
            // Contains is used because only the presence of PermanentlyFailed is checked, not the
            // full sequence.
            Assert.Contains("PermanentlyFailed", Env.Statuses(mark, unread));
        }
    }
}
