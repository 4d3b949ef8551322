using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using SuperbugV2;
using SuperbugV2.Factory;
using SuperbugV2.ViewModel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuperbugV2.Tests
{
    /// <summary>
    /// What the tests share: the service's settings and services joined as Program joins them,
    /// MariaDB (with the stand-ins' rccp and log databases) and the HTTP stand-in's files in .run/.
    /// </summary>
    public static class Env
    {
        public static readonly string Root = FindRoot();
        public static readonly AppSettings Settings = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(Root, "src", "appsettings.json")).Build().Get<AppSettings>();
        public static readonly IServiceProvider Services = new ServiceCollection().AddSuperbugV2(Settings).BuildServiceProvider();
        static string RequestLog => Path.Combine(Root, ".run", "requests.jsonl");
        static long _nextId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 100;

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "start.sh"))) dir = dir.Parent;
            return dir.FullName;
        }

        public static T Get<T>() => Services.GetRequiredService<T>();

        /// <summary>Runs the job as Quartz would fire it.</summary>
        public static Task Run<T>() where T : IJob => Get<T>().Execute(null);

        /// <summary>A job id no earlier run has used, so the HTTP stand-in holds no status for it.</summary>
        public static long NewId() => Interlocked.Increment(ref _nextId);

        public static void Exec(string sql, params object[] values)
        {
            using var conn = new MySqlConnection(Settings.ConnectionStrings.MariaDB);
            conn.Open();
            using var cmd = new MySqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue($"@p{i}", values[i] ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        public static List<Dictionary<string, object>> Rows(string sql, params object[] values)
        {
            using var conn = new MySqlConnection(Settings.ConnectionStrings.MariaDB);
            conn.Open();
            using var cmd = new MySqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue($"@p{i}", values[i]);
            using var reader = cmd.ExecuteReader();
            var rows = new List<Dictionary<string, object>>();
            while (reader.Read())
            {
                rows.Add(Enumerable.Range(0, reader.FieldCount)
                    .ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i)));
            }
            return rows;
        }

        public static void Clear(params string[] tables)
        {
            foreach (var table in tables) Exec($"DELETE FROM {table}");
        }

        /// <summary>Queues a row in status New, as the drivers do, and gives its Id.</summary>
        public static int Enqueue(string type, object details)
        {
            string json = details as string ?? JsonConvert.SerializeObject(details);
            Exec(@"INSERT INTO TelvodexExternal.MessageQueues (Type, Details, Status, Message, CreatedUtcDateTime, UpdatedUtcDateTime)
                   VALUES (@p0, @p1, 'New', 'Test', UTC_TIMESTAMP(), UTC_TIMESTAMP())", type, json);
            return Convert.ToInt32(Rows("SELECT MAX(Id) AS Id FROM TelvodexExternal.MessageQueues")[0]["Id"]);
        }

        /// <summary>
        /// Queues a row for each Details and hands them to the handler of the Type, as the factory
        /// gives it, in one batch; gives the row Ids.
        /// </summary>
        public static async Task<int[]> RunBatch(string type, params object[] details)
        {
            var rows = details.Select(d => new MessageQueueVM { Id = Enqueue(type, d), Type = type, Details = d as string ?? JsonConvert.SerializeObject(d), Status = "New" }).ToList();
            await Get<QueueHandlerFactory>().GetHandler(type).ProcessQueuesInBulkAsync(rows);
            return rows.Select(r => r.Id).ToArray();
        }

        /// <summary>Runs a batch of rows that post to the central server; gives the one body it received.</summary>
        public static async Task<JToken> SentInBatch(string type, string pathEnd, params object[] details)
        {
            int mark = RequestMark();
            var ids = await RunBatch(type, details);
            Assert.All(ids, id => Assert.Equal("Done", QueueRow(id)["Status"]));
            return Bodies(mark, pathEnd).Single();
        }

        public static Dictionary<string, object> QueueRow(int id) =>
            Rows("SELECT * FROM TelvodexExternal.MessageQueues WHERE Id = @p0", id).Single();

        /// <summary>A configuration job for this server, as the central server hands it out.</summary>
        public static object Job(long id, string type, string action, long companyId, string entityId, object payload, int maxRetry = 3) => new
        {
            ServerGuid = Settings.ServerGuid,
            Id = id,
            Type = type,
            Action = action,
            CompanyId = companyId,
            EntityType = "Site",
            EntityId = entityId,
            Payload = JsonConvert.SerializeObject(payload),
            RetryCount = 0,
            MaxRetry = maxRetry,
            IncludeInReporting = 1
        };

        /// <summary>Puts these jobs into the HTTP stand-in's jobs file, which it reads on each call.</summary>
        public static void WriteJobs(params object[] jobs) =>
            File.WriteAllText(Path.Combine(Root, ".run", "jobs.json"), JsonConvert.SerializeObject(jobs));

        /// <summary>Where the HTTP stand-in's request log ends now.</summary>
        public static int RequestMark() => RequestLines().Length;

        static string[] RequestLines() => File.Exists(RequestLog) ? File.ReadAllLines(RequestLog) : [];

        /// <summary>Requests the HTTP stand-in received since the mark whose path ends with the given text.</summary>
        public static List<JObject> Requests(int mark, string pathEnd) => RequestLines().Skip(mark)
            .Select(JObject.Parse).Where(r => ((string)r["path"]).EndsWith(pathEnd)).ToList();

        /// <summary>The request bodies as JSON, in the order they arrived.</summary>
        public static List<JToken> Bodies(int mark, string pathEnd) =>
            Requests(mark, pathEnd).Select(r => JToken.Parse((string)r["body"])).ToList();

        /// <summary>The statuses reported for a job through UpdateJobStatus since the mark, in order.</summary>
        public static List<string> Statuses(int mark, long jobId) => Bodies(mark, "/UpdateJobStatus")
            .SelectMany(b => b).Where(s => (long)s["Id"] == jobId).Select(s => (string)s["Status"]).ToList();
    }
}
