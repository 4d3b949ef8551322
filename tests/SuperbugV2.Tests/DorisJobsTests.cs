/*
 * Checks the jobs that read local tables and post what they find: device activity events, the
 * threshold configuration for each site, area and company, and the mapping from a metric to
 * registry threshold ids. The tests seed the rccp, log and threshold tables directly, run a
 * driver, and read back the requests logged after a mark.
 */
using Newtonsoft.Json;
using SuperbugV2.Driver;

namespace SuperbugV2.Tests
{
    /// <summary>
    /// Jobs 5 and 11, which read through the Doris stand-in, and the threshold types a metric
    /// maps to.
    /// </summary>
    public class DorisJobsTests
    {
        /// <summary>
        /// Empties the registry and the stored entity thresholds, then inserts one registry row per
        /// tuple; a null default is stored as NULL.
        /// </summary>
        static void Register(params (string Id, string Type, string DefaultValue, string DefaultValue2)[] thresholds)
        {
            Env.Clear("threshold.threshold_registry", "threshold.entity_threshold");
            foreach (var t in thresholds)
                Env.Exec("INSERT INTO threshold.threshold_registry (Id, Type, DefaultValue, DefaultValue2, LastUpdatedUtcDateTime) VALUES (@p0, @p1, @p2, @p3, UTC_TIMESTAMP())",
                    t.Id, t.Type, t.DefaultValue, t.DefaultValue2);
        }

        [Fact]
        public async Task DeviceActivationSync_DeviceIsActiveEventsArriveWithIsActiveAndTheirCompany()
        {
            Env.Clear("TelvodexExternal.MessageQueues", "log.device_activity_log", "rccp.CounterHealthChecks", "rccp.ServerIdentifications");
            // This guid is expected as ServerGuid on every posted event.
            Env.Exec("INSERT INTO rccp.ServerIdentifications (Guid) VALUES ('5e6f7a8b-0000-4000-8000-000000000005')");
            // Only SER-1 is mapped to company 7; SER-2 has no mapping, so its CompanyId arrives
            // empty.
            Env.Exec("INSERT INTO rccp.CounterHealthChecks (CompanySerial, CompanyId) VALUES ('SER-1', 7)");
            // The DeviceRebooted line must not be posted; Detail True or False arrives as IsActive
            // 1 or 0.
            Env.Exec(@"INSERT INTO log.device_activity_log (DeviceSerial, Message, Detail, CreatedUtcDateTime)
                       VALUES ('SER-1', 'DeviceIsActive', 'True', UTC_TIMESTAMP()), ('SER-2', 'DeviceIsActive', 'False', UTC_TIMESTAMP()),
                              ('SER-1', 'DeviceRebooted', 'True', UTC_TIMESTAMP())");
            int mark = Env.RequestMark();

            // The sync driver only queues a row; QueueDriver must run afterwards to post it.
            await Env.Run<DeviceActivationSyncInfoDriver>();
            await Env.Run<QueueDriver>();

            var events = Env.Bodies(mark, "/SyncDeviceActivationAsync").Single();
            // Sorted because the order of events within the body is not asserted.
            Assert.Equal(new[] { "SER-1 1 7", "SER-2 0 " }, events.Select(e => $"{e["DeviceSerial"]} {e["IsActive"]} {e["CompanyId"]}").OrderBy(e => e));
            Assert.All(events, e => Assert.Equal("5e6f7a8b-0000-4000-8000-000000000005", (string)e["ServerGuid"]));
            Assert.Equal("Done", Env.Rows("SELECT Status FROM TelvodexExternal.MessageQueues").Single()["Status"]);
            // A batch of two rows posts the events of both.
            var batch = await Env.SentInBatch("DeviceActivationSyncInfo", "/SyncDeviceActivationAsync", new[] { new { DeviceSerial = "SER-3" } }, new[] { new { DeviceSerial = "SER-4" } });
            Assert.Equal(new[] { "SER-3", "SER-4" }, batch.Select(e => (string)e["DeviceSerial"]));
        }

        [Fact]
        public async Task ThresholdConfiguration_SiteAreaAndCompanyRowsArriveWithRegistryDefaultsWhereNoneIsStored()
        {
            const string target = "0a000000-0000-4000-8000-000000000001", rand = "0a000000-0000-4000-8000-000000000002";
            // Registry defaults: target 10/11, rand 20 with no Value2.
            Register((target, "A20_scaling_target", "10", "11"), (rand, "A20_scaling_rand", "20", null));
            // Site 1 stores target 15 with IncludeInReporting 0; Site 9 is outside the rule's
            // sites and must not be posted; Company 7 stores target 30.
            Env.Exec(@"INSERT INTO threshold.entity_threshold (EntityType, EntityId, ThresholdId, Value, Value2, LastUpdatedUtcDateTime, CompanyId, IncludeInReporting)
                       VALUES ('Site', '1', @p0, '15', NULL, UTC_TIMESTAMP(), 7, 0), ('Site', '9', @p0, '99', NULL, UTC_TIMESTAMP(), 7, 1),
                              ('Company', '7', @p0, '30', NULL, UTC_TIMESTAMP(), 7, 1)", target);
            Env.Clear("rccp.Rules", "rccp.FFAreas");
            // The rule names the EngagePasserby metric for Sites 1 and 2, which decides which
            // sites are posted.
            string ruleParams = JsonConvert.SerializeObject(new { action = new { metrics = new[] { "EngagePasserby" }, entityType = "Site", entityIds = new[] { "1", "2" } } });
            Env.Exec("INSERT INTO rccp.Rules (Name, RuleType, Params, CompanyId, CreatedUtcDateTime) VALUES ('EngagePasserby', 1253, @p0, 7, UTC_TIMESTAMP())", ruleParams);
            // Area 100 is live and is posted with registry defaults; area 101 is deleted and does
            // not appear.
            Env.Exec("INSERT INTO rccp.FFAreas (Id, Name, BranchId, IsDeleted) VALUES (100, 'Entrance', 1, 0), (101, 'Closed', 2, 1)");
            int mark = Env.RequestMark();

            await Env.Run<CentralJobConfigurationSyncInfoDriver>();

            var post = Env.Requests(mark, "/SyncClientConfiguration").Single();
            Assert.Equal($"?serverGuid={Env.Settings.ServerGuid}&jobType=ScalingThreshold", (string)post["query"]);
            // Each row is flattened to one string; a null Value2 leaves two spaces, as in "20  7
            // 1".
            var rows = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>((string)post["body"])
                .Select(r => $"{r["EntityType"]} {r["EntityId"]} {r["ThresholdId"]} {r["Value"]} {r["Value2"]} {r["CompanyId"]} {r["IncludeInReporting"]}");
            // Site 1 target keeps its stored 15 and 0 while its rand falls back to 20 and 1; Site
            // 2, with nothing stored, gets defaults for both.
            Assert.Equal(new[]
            {
                $"Area 100 {target} 10 11 7 1", $"Area 100 {rand} 20  7 1",
                $"Company 7 {target} 30  7 1",
                $"Site 1 {target} 15  7 0", $"Site 1 {rand} 20  7 1",
                $"Site 2 {target} 10 11 7 1", $"Site 2 {rand} 20  7 1"
            }, rows.OrderBy(r => r, StringComparer.Ordinal));
        }

        [Fact]
        public async Task ScalingThresholdMapping_GivesTheRegistryIdsOfTheTypesEachMetricMapsTo()
        {
            // Nine types whose ids differ only in their last digit, so a mapping can be read from
            // those digits.
            Register(("0b000000-0000-4000-8000-000000000001", "A06_interval", "1", null), ("0b000000-0000-4000-8000-000000000002", "A06_target", "1", null),
                ("0b000000-0000-4000-8000-000000000003", "A06_scaling_target", "1", null), ("0b000000-0000-4000-8000-000000000004", "A35_Target", "1", null),
                ("0b000000-0000-4000-8000-000000000005", "A37_scaling_rand", "1", null), ("0b000000-0000-4000-8000-000000000006", "Staff_23_hour_scaling_rand", "1", null),
                ("0b000000-0000-4000-8000-000000000007", "A31_interval", "1", null), ("0b000000-0000-4000-8000-000000000008", "A31_scaling_rand", "1", null),
                ("0b000000-0000-4000-8000-000000000009", "A31_target", "1", null));
            var driver = Env.Get<CentralJobConfigurationSyncInfoDriver>();

            // Reduces each returned id to its last character, sorted, so "12" means the ids ending
            // in 1 and 2.
            async Task<string> Mapped(string metric) => string.Concat((await driver.ScalingThresholdMapping(metric)).Select(id => id[^1]).OrderBy(c => c));

            // VisitDuration maps to A06_interval and A06_target but not to A06_scaling_target.
            Assert.Equal("12", await Mapped("VisitDuration"));
            Assert.Equal("45", await Mapped("Demographic"));
            Assert.Equal("6", await Mapped("RealtimeStaffIn"));
            // GroupCounting maps to A31_interval and A31_scaling_rand, not to A31_target.
            Assert.Equal("78", await Mapped("GroupCounting"));
            // A metric with no mapped types gives an empty result.
            Assert.Equal("", await Mapped("Footfall"));
        }
    }
}
