/*
 * Copies every row of the Companies table from the RccpDB SQL Server database into the MariaDB
 * MessageQueues table as JSON, and runs as a Quartz job. Execute calls GetCompaniesAsync, which
 * turns each row into a dictionary keyed by column name. Execute then cuts that list into chunks
 * of AppSettings.BatchSize and passes each chunk to InsertIntoQueue. Each chunk becomes one queue
 * row of Type CompanySyncInfo and Status New. A read failure ends the whole run, while a failed
 * insert is logged and the run moves on to the next chunk.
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
    public class CompanySyncInfoDriver : IJob
    {
        private readonly AppSettings _settings;
        private readonly HttpClient _httpClient;
        private readonly IScheduler _scheduler;
        private readonly LoggingDriver _logger;

        public CompanySyncInfoDriver(AppSettings settings, IHttpClientFactory factory, IScheduler scheduler)
        {
            _settings = settings;
            _httpClient = factory.CreateClient("DefaultClient");
            _scheduler = scheduler;
            // Each job instance builds its own LoggingDriver from the same settings, and
            // InsertIntoQueue sends its success and error entries through it.
            _logger = new LoggingDriver(settings);
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                Console.WriteLine("Sync job started...");
                // If the read fails, GetCompaniesAsync throws to the catch below, so a run never
                // queues a partial set.
                var companyInfos = await GetCompaniesAsync();

                // An empty table returns here before MariaDB is opened, so no queue row holding an
                // empty array is ever written.
                if (companyInfos == null || companyInfos.Count == 0)
                {
                    Console.WriteLine("No device activation found to insert into queue.");
                    return;
                }

                var batchSize = _settings.BatchSize;

                var total = companyInfos.Count;
                // BatchSize must be positive, because i advances by it. With 250 rows and a
                // BatchSize of 100, i takes the values 0, 100 and 200, and the last Take yields
                // the remaining 50 rows.
                for (int i = 0; i < total; i += batchSize)
                {
                    var batch = companyInfos.Skip(i).Take(batchSize).ToList();

                    await InsertIntoQueue(batch);

                    // InsertIntoQueue catches its own errors, so this line prints and the loop
                    // goes on even when a batch was not stored. The counter shows rows handled so
                    // far, for example batch 3 (250/250).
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
                await conn.ChangeDatabaseAsync("TelvodexExternal");

                string insertQuery = @"
            INSERT INTO MessageQueues (Type, Details, Status, Message, CreatedUtcDateTime, UpdatedUtcDateTime)
            VALUES (@Type, @Details, @Status, @Message, @CreatedUtcDateTime, @UpdatedUtcDateTime);";

                // The single INSERT runs inside a transaction, and the commit is reached only if
                // ExecuteNonQueryAsync returns without throwing.
                using var transaction = await conn.BeginTransactionAsync();

                using var cmd = new MySqlCommand(insertQuery, conn, transaction);

                cmd.Parameters.Add("@Type", MySqlDbType.VarChar);
                cmd.Parameters.Add("@Details", MySqlDbType.Text);
                cmd.Parameters.Add("@Status", MySqlDbType.VarChar);
                cmd.Parameters.Add("@Message", MySqlDbType.VarChar);
                cmd.Parameters.Add("@CreatedUtcDateTime", MySqlDbType.DateTime);
                cmd.Parameters.Add("@UpdatedUtcDateTime", MySqlDbType.DateTime);

                // The whole batch is stored as one JSON array in one queue row, so a consumer has
                // to unpack Details to reach individual companies. Database nulls appear as JSON
                // null.
                cmd.Parameters["@Details"].Value = JsonConvert.SerializeObject(payload, Formatting.Indented);
                cmd.Parameters["@Type"].Value = "CompanySyncInfo";
                cmd.Parameters["@Status"].Value = "New";
                cmd.Parameters["@Message"].Value = "RccpCompanies";
                cmd.Parameters["@CreatedUtcDateTime"].Value = DateTime.UtcNow;
                cmd.Parameters["@UpdatedUtcDateTime"].Value = DateTime.UtcNow;

                await cmd.ExecuteNonQueryAsync();
                await transaction.CommitAsync();
                await _logger.LogSuccessAsync("Done InsertIntoQueue CompanySyncInfo Data", JsonConvert.SerializeObject(payload, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error inserting into queue: {ex}");
                // Only ex.Message reaches the log; the full exception goes to the console. The
                // error is not rethrown, so Execute continues with the next batch.
                await _logger.LogErrorAsync("Insert into MessageQueue", ex.Message);
            }
        }

        private async Task<List<Dictionary<string, object>>> GetCompaniesAsync()
        {
            var companies = new List<Dictionary<string, object>>();

            try
            {
                using var conn = new System.Data.SqlClient.SqlConnection(_settings.ConnectionStrings.RccpDB);
                await conn.OpenAsync();
                // SELECT * makes the dictionary keys whatever columns Companies has at run time,
                // so a schema change alters the queued JSON with no code change.
                string query = "SELECT * FROM Companies";
                using var cmd = new System.Data.SqlClient.SqlCommand(query, conn);
                using var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var row = new Dictionary<string, object>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var colName = reader.GetName(i);
                        // DBNull becomes null here so that Json.NET writes it as JSON null rather
                        // than as a serialized DBNull object.
                        var colValue = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        row[colName] = colValue;
                    }
                    companies.Add(row);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching companies: {ex}");
                // Rethrown so that Execute's catch stops the run before any batch is queued.
                throw;
            }

            return companies;
        }
    }
}
