/*
 * Runs the app's SQL against the MySQL database named by the DatabaseConnectionString setting.
 * Every method opens its own connection and disposes it on return, so no connection or other state
 * is kept between calls, and calls may come in any order. TestConnectionAsync turns any failure
 * into false. The other methods let connection and query exceptions reach their caller, and
 * LicenseVerificationService catches them there. Values are always bound as parameters, never
 * pasted into the SQL text.
 */
using System;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace ixmevel.Services
{
    /// <summary>
    /// One registered_devices row as read by GetDeviceRegistrationInfoAsync; Email starts empty
    /// until it is filled.
    /// </summary>
    public class DeviceRegistrationInfo
    {
        public string Email { get; set; } = "";
        public DateTime RegistrationDate { get; set; }
        public DateTime LastAccess { get; set; }
    }

    public class DatabaseService
    {
        // Read at each call, so a changed setting takes effect without a new service.
        private static string ConnectionString => Properties.Settings.Default.DatabaseConnectionString;

        /// <summary>
        /// True only when a connection opens; a bad connection string or an unreachable server
        /// gives false instead of an exception.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            try
            {
                using var connection = new MySqlConnection(ConnectionString);
                await connection.OpenAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<DeviceRegistrationInfo?> GetDeviceRegistrationInfoAsync(string deviceId)
        {
            using var connection = new MySqlConnection(ConnectionString);
            await connection.OpenAsync();

            using var command = new MySqlCommand(
                "SELECT email, registration_date, last_access FROM registered_devices WHERE device_id = @deviceId", connection);
            command.Parameters.AddWithValue("@deviceId", deviceId);

            using var reader = await command.ExecuteReaderAsync();
            // No matching device_id gives null. Otherwise only the first row is read, and its
            // columns are taken by position in the SELECT's order.
            if (!await reader.ReadAsync())
            {
                return null;
            }

            return new DeviceRegistrationInfo
            {
                Email = reader.GetString(0),
                RegistrationDate = reader.GetDateTime(1),
                LastAccess = reader.GetDateTime(2)
            };
        }

        public async Task RegisterDeviceAsync(string deviceId, string deviceName, string email)
        {
            using var connection = new MySqlConnection(ConnectionString);
            await connection.OpenAsync();

            // device_id is the primary key, so a device registered again updates its one row.
            using var command = new MySqlCommand(
                @"INSERT INTO registered_devices (device_id, device_name, email)
                  VALUES (@deviceId, @deviceName, @email)
                  ON DUPLICATE KEY UPDATE device_name = @deviceName, email = @email", connection);
            command.Parameters.AddWithValue("@deviceId", deviceId);
            command.Parameters.AddWithValue("@deviceName", deviceName);
            command.Parameters.AddWithValue("@email", email);
            // An error from opening the connection or running the statement propagates to the
            // caller.
            await command.ExecuteNonQueryAsync();
        }

        public async Task RecordAccessAsync(string deviceId)
        {
            using var connection = new MySqlConnection(ConnectionString);
            await connection.OpenAsync();

            // Both statements run in one command, UPDATE first, so a successful call stamps
            // last_access and appends one access_logs row.
            using var command = new MySqlCommand(
                @"UPDATE registered_devices SET last_access = NOW() WHERE device_id = @deviceId;
                  INSERT INTO access_logs (device_id) VALUES (@deviceId)", connection);
            command.Parameters.AddWithValue("@deviceId", deviceId);
            await command.ExecuteNonQueryAsync();
        }
    }
}
