/*
 * Checks how QueueDriver settles each row of TelvodexExternal.MessageQueues. Each test clears the
 * queue and enqueues rows by type through Env. Some rows are then marked Failed with a retry
 * count. The test runs the driver once and reads back each row's Status, its RetryCount and the
 * HTTP requests made since a mark.
 */
using SuperbugV2.Driver;

namespace SuperbugV2.Tests
{
    public class QueueDriverTests
    {
        [Fact]
        public async Task HandledRowReachesItsHandlerAndEndsDone_UnhandledTypeStaysNew()
        {
            Env.Clear("TelvodexExternal.MessageQueues");
            // The mark taken before the run lets Requests return only calls made after it, so the
            // empty check below ignores earlier tests.
            int mark = Env.RequestMark();
            // This row carries a ServerGuid other than this server's, so it should end Done
            // without posting to /StartV9CompanyV2.
            int forAnotherServer = Env.Enqueue("V9CompanyCreationSyncInfo", new[]
            {
                new { Id = 1, ServerGuid = "another-server", RequestFinancialEntityName = "Acme", UserEmailAddress = "it@acme.example" }
            });
            int versionRequest = Env.Enqueue("SuperbugVersioningSyncInfo", new[] { new { Version = "9.9.9" } });

            await Env.Run<QueueDriver>();

            Assert.Equal("Done", Env.QueueRow(forAnotherServer)["Status"]);
            // A versioning row is not handled in this run, so it keeps New rather than ending Done
            // or Failed.
            Assert.Equal("New", Env.QueueRow(versionRequest)["Status"]);
            Assert.Empty(Env.Requests(mark, "/StartV9CompanyV2"));
        }

        [Fact]
        public async Task FailedRowsRunAgainUnderThreeRetries_ARowThatThrowsDoesNotStopTheRest()
        {
            Env.Clear("TelvodexExternal.MessageQueues");
            var companies = new[] { new { ID = 1, Name = "Acme" } };
            int throws = Env.Enqueue("JobConfigurationSyncInfo", "not json");
            int retried = Env.Enqueue("CompanySyncInfo", companies);
            int exhausted = Env.Enqueue("CompanySyncInfo", companies);
            // With RetryCount 2 the row is under three retries, so it runs again and ends Done;
            // the next row, already at 3, is passed over and keeps Failed with its count
            // unchanged.
            Env.Exec("UPDATE TelvodexExternal.MessageQueues SET Status = 'Failed', RetryCount = 2 WHERE Id = @p0", retried);
            Env.Exec("UPDATE TelvodexExternal.MessageQueues SET Status = 'Failed', RetryCount = 3 WHERE Id = @p0", exhausted);

            await Env.Run<QueueDriver>();

            // The row whose body is not JSON throws while handled, yet stays New, and the two rows
            // enqueued after it are still processed.
            Assert.Equal("New", Env.QueueRow(throws)["Status"]);
            Assert.Equal("Done", Env.QueueRow(retried)["Status"]);
            Assert.Equal("Failed", Env.QueueRow(exhausted)["Status"]);
            Assert.Equal(3, Env.QueueRow(exhausted)["RetryCount"]);
        }
    }
}
