/*
 * Writes activity records to the ActivityLog table in the DatamanExternal database, one row per
 * call, marked Failed or Success. Each call opens its own connection and catches its own errors,
 * printing them to the console, so a logging failure does not reach the caller.
 */
using MySql.Data.MySqlClient;
using System;
using System.Threading.Tasks;

namespace SuperbugV2.Driver
{
    public class LoggingDriver
    {
        private readonly AppSettings _settings;
        /// <summary>
        /// Selected on each connection after opening, since the same connection string also serves
        /// the TelvodexExternal queue writes.
        /// </summary>
        private readonly string _databaseName = "DatamanExternal";

        public LoggingDriver(AppSettings settings)
        {
            _settings = settings;
        }

        public async Task LogErrorAsync(string action, string details)
        {
            try
            {
                using var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
                await conn.OpenAsync();

                await conn.ChangeDatabaseAsync(_databaseName);

                string insertQuery = @"
                INSERT INTO ActivityLog (Action, Status, Details, CreatedUtcDateTime)
                VALUES (@Action, @Status, @Details, @CreatedUtcDateTime);";

                using var cmd = new MySqlCommand(insertQuery, conn);

                // Caps stored details at 1000 characters plus "...", so a 1500-character message
                // is stored as 1003 characters. A null details throws here and is caught below.
                string safeDetails = details.Length > 1000
                    ? details.Substring(0, 1000) + "..."
                    : details;

                cmd.Parameters.AddWithValue("@Action", action);
                cmd.Parameters.AddWithValue("@Status", "Failed");
                cmd.Parameters.AddWithValue("@Details", safeDetails);
                cmd.Parameters.AddWithValue("@CreatedUtcDateTime", DateTime.UtcNow);

                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                // Only the exception message is printed; the action and details that were meant to
                // be logged are not written anywhere.
                Console.WriteLine("Logging Error: " + ex.Message);
            }
        }

        public async Task LogSuccessAsync(string action, string details)
        {
            try
            {
                using var conn = new MySqlConnection(_settings.ConnectionStrings.MariaDB);
                await conn.OpenAsync();

                await conn.ChangeDatabaseAsync(_databaseName);

                string insertQuery = @"
        INSERT INTO ActivityLog (Action, Status, Details, CreatedUtcDateTime)
        VALUES (@Action, @Status, @Details, @CreatedUtcDateTime);";

                using var cmd = new MySqlCommand(insertQuery, conn);

                string safeDetails = details.Length > 1000
                    ? details.Substring(0, 1000) + "..."
                    : details;

                cmd.Parameters.AddWithValue("@Action", action);
                // Same insert as LogErrorAsync but with status "Success", including the
                // 1000-character cap.
                cmd.Parameters.AddWithValue("@Status", "Success");
                cmd.Parameters.AddWithValue("@Details", safeDetails);
                cmd.Parameters.AddWithValue("@CreatedUtcDateTime", DateTime.UtcNow);

                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Logging Error: " + ex.Message);
            }
        }
    }
}
