/*
 * Sends connected-sensor records from the RccpDB SQL Server database into the MariaDB
 * MessageQueues table, and runs as a Quartz job. GetConnectedSensorAsync joins each sensor to its
 * camera and branch and returns every result row as a column-name-to-value dictionary. Execute
 * splits that list into chunks of AppSettings.BatchSize. InsertIntoQueue writes each chunk as one
 * JSON array in a queue row of Type ConnectedSensorSyncInfo, Message RccpConnectedSensor and
 * Status New. A failed read aborts the run before anything is queued, while a failed insert is
 * logged and skipped so the remaining chunks are still attempted.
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
    public class ConnectedSensorSyncInfoDriver : IJob
    {
        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient;
        private readonly IScheduler _scheduler;
        private readonly LoggingDriver _logger;

        public ConnectedSensorSyncInfoDriver(AppSettings settings, IHttpClientFactory factory, IScheduler scheduler)
        {
            _settings = settings;
            _httpClient = factory.CreateClient("DefaultClient");
            _scheduler = scheduler;
            // The logger is built from the same settings and is used only by InsertIntoQueue.
            _logger = new LoggingDriver(settings);
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                Console.WriteLine("Sync job started...");
                // A read failure throws from GetConnectedSensorAsync to the catch below, so the run
                // queues no partial set.
                var connectedSensor = await GetConnectedSensorAsync();

                // With no sensors the run ends here and opens no MariaDB connection.
                if (connectedSensor == null || connectedSensor.Count == 0)
                {
                    Console.WriteLine("No connected sensor found to insert into queue.");
                    return;
                }

                var batchSize = _settings.BatchSize;

                var total = connectedSensor.Count;
                // The loop needs a positive BatchSize, since i grows by it. With 7 rows and a
                // BatchSize of 3, the batches hold 3, 3 and 1 rows and print as 3/7, 6/7 and 7/7.
                for (int i = 0; i < total; i += batchSize)
                {
                    var batch = connectedSensor.Skip(i).Take(batchSize).ToList();

                    await InsertIntoQueue(batch);

                    // This prints even if the insert for this batch failed, because
                    // InsertIntoQueue does not rethrow.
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

            // Execute never sends an empty batch, because Take runs only while i is below the
            // total; this check covers other callers.
            if (payload == null || payload.Count == 0)
            {
                Console.WriteLine("No data to insert into the queue.");
                return;
            }

            try
            {
                using var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
                await conn.OpenAsync();
                // Switches to TelvodexExternal so that the unqualified MessageQueues name in the
                // INSERT resolves there.
                await conn.ChangeDatabaseAsync("TelvodexExternal");

                string insertQuery = @"
            INSERT INTO MessageQueues (Type, Details, Status, Message, CreatedUtcDateTime, UpdatedUtcDateTime)
            VALUES (@Type, @Details, @Status, @Message, @CreatedUtcDateTime, @UpdatedUtcDateTime);";

                // A single INSERT runs under this transaction and is committed only after it
                // succeeds; a throw skips the commit and jumps to the catch.
                using var transaction = await conn.BeginTransactionAsync();

                using var cmd = new MySqlCommand(insertQuery, conn, transaction);

                cmd.Parameters.Add("@Type", MySqlDbType.VarChar);
                cmd.Parameters.Add("@Details", MySqlDbType.Text);
                cmd.Parameters.Add("@Status", MySqlDbType.VarChar);
                cmd.Parameters.Add("@Message", MySqlDbType.VarChar);
                cmd.Parameters.Add("@CreatedUtcDateTime", MySqlDbType.DateTime);
                cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.DateTime);

                // One queue row carries the whole batch as an indented JSON array of row objects,
                // with null for database nulls.
                cmd.Parameters["@Details"].Value = JsonConvert.SerializeObject(payload, Formatting.Indented);
                cmd.Parameters["@Type"].Value = "ConnectedSensorSyncInfo";
                cmd.Parameters["@Status"].Value = "New";
                cmd.Parameters["@Message"].Value = "RccpConnectedSensor";
                // UtcNow is read twice, so the created and updated stamps can differ by a few
                // ticks.
                cmd.Parameters["@CreatedUtcDateTime"].Value = DateTime.UtcNow;
                cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;

                await cmd.ExecuteNonQueryAsync();
                await transaction.CommitAsync();
                await _logger.LogSuccessAsync("Done InsertIntoQueue ConnectedSensorSyncInfo Data", JsonConvert.SerializeObject(payload, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error inserting into queue: {ex}");
                // Only the message text is logged and the exception is swallowed, so the caller's
                // loop keeps going.
                await _logger.LogErrorAsync("Insert into MessageQueue", ex.Message);
            }
        }

        private async Task<List<Dictionary<string, object>>> GetConnectedSensorAsync()
        {
            var connectedSensor = new List<Dictionary<string, object>>();

            try
            {
                using var conn = new System.Data.SqlClient.SqlConnection(_settings.ConnectionStrings.RccpDB);
                await conn.OpenAsync();
                // The aliases in this query become the JSON property names. The inner joins drop
                // any sensor without a matching camera, and any camera without a matching branch.
                // The ServerGuid subquery has no correlation, so every row repeats the same value,
                // or null if serveridentifications is empty.
                string query = @"select 
                    (select top 1 Guid from serveridentifications) as ServerGuid,cs.SensorType,b.CompanyId,
                    cs.SensorSerial,cs.CreatedUtcDateTime as CreatedDateTime, c.Serial as ParentSerial,
                    c.CompanySerial as ParentDeviceSerial, cs.Channel from ConnectedSensors cs 
                    inner join FFCameras c 
                    on cs.FFCameraId = c.Id
                    inner join FFBranches b
                    on c.BranchId = b.Id";
                using var cmd = new System.Data.SqlClient.SqlCommand(query, conn);
                using var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var row = new Dictionary<string, object>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var colName = reader.GetName(i);
                        // DBNull is mapped to null so that Json.NET writes JSON null.
                        var colValue = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        row[colName] = colValue;
                    }
                    connectedSensor.Add(row);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching Connected Sensor: {ex}");
                // Rethrowing lets Execute's catch end the run with nothing queued.
                throw;
            }

            return connectedSensor;
        }
    }
}
