/*
 * Collects device activity events and queues them as JSON in the MariaDB MessageQueues table, and
 * runs as a Quartz job. GetDeviceActivationAsync reads the DorisDB connection through the MySQL
 * client. Its single query spans several catalogs and turns each DeviceIsActive event into a
 * dictionary of ServerGuid, CompanyId, CreatedDateTime, DeviceSerial and IsActive. Execute slices
 * the result into chunks of AppSettings.BatchSize. InsertIntoQueue stores each chunk as one queue
 * row of Type DeviceActivationSyncInfo and Status New. A read error stops the run before any
 * insert, while an insert error is logged and the next chunk is still tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Quartz;
using SuperbugV2.Dto;
using SuperbugV2.Driver;

namespace SuperbugV2.Driver
{
    public class DeviceActivationSyncInfoDriver : IJob
    {
        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient;
        private readonly IScheduler _scheduler;
        private readonly LoggingDriver _logger;
        public DeviceActivationSyncInfoDriver(AppSettings settings, IHttpClientFactory factory, IScheduler scheduler)
        {
            _settings = settings;
            _httpClient = factory.CreateClient("DefaultClient");
            _scheduler = scheduler;
            // InsertIntoQueue writes its success and error entries through this logger, which is
            // built from the same settings.
            _logger = new LoggingDriver(settings);
        }
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                Console.WriteLine("Sync job started...");
                // If the query fails, GetDeviceActivationAsync throws to the catch below, so no
                // partial set is queued.
                var deviceActivation = await GetDeviceActivationAsync();

                // Nothing is written to the queue when no activity rows come back.
                if (deviceActivation == null || deviceActivation.Count == 0)
                {
                    Console.WriteLine("No device activation found to insert into queue.");
                    return;
                }

                var batchSize = _settings.BatchSize;

                var total = deviceActivation.Count;
                // i advances by BatchSize, which has to be positive. With 5 rows and a BatchSize
                // of 2, i is 0, 2 and 4, and the last batch holds 1 row.
                for (int i = 0; i < total; i += batchSize)
                {
                    var batch = deviceActivation.Skip(i).Take(batchSize).ToList();

                    await InsertIntoQueue(batch);

                    // The count is rows handled so far, not rows stored: a batch whose insert
                    // failed inside InsertIntoQueue is still counted here.
                    Console.WriteLine($"Inserted batch {(i / batchSize) + 1} ({i + batch.Count}/{total})");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error running sync job: {ex}");
            }
        }

        private async Task InsertIntoQueue(List<Dictionary<string, object>> payload)
        {

            if (payload == null || payload.Count == 0)
            {
                Console.WriteLine("No data to insert into the queue.");
                return;
            }

            try
            {
                using var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
                await conn.OpenAsync();
                // The queue table lives in TelvodexExternal, so the connection switches there
                // before the unqualified INSERT runs.
                await conn.ChangeDatabaseAsync("TelvodexExternal");

                string insertQuery = @"
            INSERT INTO MessageQueues (Type, Details, Status, Message, CreatedUtcDateTime, UpdatedUtcDateTime)
            VALUES (@Type, @Details, @Status, @Message, @CreatedUtcDateTime, @UpdatedUtcDateTime);";

                // The commit is reached only if the INSERT returns; any exception skips it and
                // goes to the catch.
                using var transaction = await conn.BeginTransactionAsync();

                using var cmd = new MySqlCommand(insertQuery, conn, transaction);

                cmd.Parameters.Add("@Type", MySqlDbType.VarChar);
                cmd.Parameters.Add("@Details", MySqlDbType.Text);
                cmd.Parameters.Add("@Status", MySqlDbType.VarChar);
                cmd.Parameters.Add("@Message", MySqlDbType.VarChar);
                cmd.Parameters.Add("@CreatedUtcDateTime", MySqlDbType.DateTime);
                cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.DateTime);

                // All rows of the batch go into a single Details value as one JSON array.
                cmd.Parameters["@Details"].Value = JsonConvert.SerializeObject(payload, Formatting.Indented);
                cmd.Parameters["@Type"].Value = "DeviceActivationSyncInfo";
                cmd.Parameters["@Status"].Value = "New";
                cmd.Parameters["@Message"].Value = "RccpDeviceActivation";
                // The two UtcNow reads can differ slightly, so created and updated need not be
                // equal.
                cmd.Parameters["@CreatedUtcDateTime"].Value = DateTime.UtcNow;
                cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;

                await cmd.ExecuteNonQueryAsync();
                await transaction.CommitAsync();
                await _logger.LogSuccessAsync("Done InsertIntoQueue DeviceActivationSyncInfo Data", JsonConvert.SerializeObject(payload, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error inserting into queue: {ex}");
                // Only ex.Message is logged and nothing is rethrown, so Execute's loop continues.
                await _logger.LogErrorAsync("Insert into MessageQueue", ex.Message);
            }
        }

        private async Task<List<Dictionary<string, object>>> GetDeviceActivationAsync()
        {
            var deviceActivation = new List<Dictionary<string, object>>();

            try
            {
                // Unlike the other sync jobs, the source read here uses the MySQL client on the
                // DorisDB connection string, and the query addresses tables by catalog, schema and
                // table name.
                using var conn = new MySqlConnection(_settings.ConnectionStrings.DorisDB);
                await conn.OpenAsync();
                // The left join keeps activity rows without a matching health-check serial, which
                // leaves CompanyId null. If several health-check rows share a serial, the event
                // repeats once for each. IsActive is 1 only when Detail is exactly 'True'; any
                // other value, including null, gives 0.
                string query = @"select 
                    (select Guid from rccp.dbo.ServerIdentifications limit 1) as ServerGuid,c.CompanyId,CreatedUtcDateTime as CreatedDateTime,DeviceSerial,case when Detail = 'True' then 1 else 0 end IsActive
                    from maria.log.device_activity_log mal
                    left join rccp.dbo.CounterHealthChecks c 
                    on mal.DeviceSerial = c.CompanySerial 
                    where mal.Message = 'DeviceIsActive'";
                using var cmd = new MySqlCommand(query, conn);
                using var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var row = new Dictionary<string, object>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var colName = reader.GetName(i);
                        var colValue = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        // DBNull is mapped to null so that Json.NET emits JSON null.
                        row[colName] = colValue;
                    }
                    deviceActivation.Add(row);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching device activation: {ex}");
                // The rethrow reaches Execute's catch, so a failed read queues nothing.
                throw;
            }

            return deviceActivation;
        }
    }
}
