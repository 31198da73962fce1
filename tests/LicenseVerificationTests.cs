/*
 * Integration tests that run LicenseVerificationService and DatabaseService against a live local
 * database. Every instance on this machine shares one device ID, so each test deletes or
 * overwrites that same row and checks it with raw SQL through ExecuteAsync. The constructor writes
 * the connection setting because the last test replaces it with an unreachable server. xUnit
 * builds a new instance per test, so the next test starts with the working string again.
 */
using System;
using System.Threading.Tasks;
using ixmevel.Services;
using MySql.Data.MySqlClient;
using Xunit;

// The tests change the shared Properties.Settings.Default, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ixmevel.Tests
{
    public class LicenseVerificationTests
    {
        // The MariaDB on this machine that tests/run.sh starts and fills with database_schema.sql.
        private const string TestConnectionString =
            "Server=127.0.0.1;Port=3306;Database=app_tool_organizer;Uid=app_tool_organizer;Pwd=organizer_test;SslMode=Disabled;";

        public LicenseVerificationTests()
        {
            Properties.Settings.Default["DatabaseConnectionString"] = TestConnectionString;
        }

        private static async Task<long> ExecuteAsync(string sql, string deviceId)
        {
            using var connection = new MySqlConnection(TestConnectionString);
            await connection.OpenAsync();
            using var command = new MySqlCommand(sql, connection);
            command.Parameters.AddWithValue("@deviceId", deviceId);
            return Convert.ToInt64(await command.ExecuteScalarAsync());
        }

        [Fact]
        public async Task RegisteredDeviceIsLicensedOnTheNextStart()
        {
            var registration = new LicenseVerificationService();
            // Removing the row first makes RegisterDeviceAsync insert a new one, so
            // RegistrationDate is fresh.
            await ExecuteAsync("DELETE FROM registered_devices WHERE device_id = @deviceId", registration.CurrentDeviceId);
            // With the five-second margins, a database clock up to five seconds off from the
            // test's still passes the range checks below.
            var registeredAfter = DateTime.Now.AddSeconds(-5);

            var result = await registration.RegisterDeviceAsync("tester@gmail.com");
            Assert.True(result.Success, result.ErrorMessage);

            // A new service, as App.OnStartup makes at the next start, finds the same device.
            var startup = new LicenseVerificationService();
            // Counting before the check keeps the test independent of rows left by earlier runs: 3
            // rows before means exactly 4 after.
            long accessesBefore = await ExecuteAsync("SELECT COUNT(*) FROM access_logs WHERE device_id = @deviceId", startup.CurrentDeviceId);
            var status = await startup.VerifyLicenseAsync();

            Assert.True(status.IsValid);
            Assert.True(status.IsRegistered);
            Assert.Equal(accessesBefore + 1, await ExecuteAsync("SELECT COUNT(*) FROM access_logs WHERE device_id = @deviceId", startup.CurrentDeviceId));

            var databaseService = new DatabaseService();
            Assert.True(await databaseService.TestConnectionAsync());
            var info = await databaseService.GetDeviceRegistrationInfoAsync(startup.CurrentDeviceId);
            Assert.NotNull(info);
            Assert.Equal("tester@gmail.com", info.Email);
            Assert.InRange(info.RegistrationDate, registeredAfter, DateTime.Now.AddSeconds(5));
            // LastAccess comes from NOW() in RecordAccessAsync, which runs after registration, so
            // it must not be earlier than RegistrationDate.
            Assert.InRange(info.LastAccess, info.RegistrationDate, DateTime.Now.AddSeconds(5));
        }

        [Fact]
        public async Task DeviceRegisteredAgainKeepsOneRowWithTheNewEmail()
        {
            var service = new LicenseVerificationService();

            // No row is deleted first, so the first call may insert or update. The second call
            // must update that same row.
            Assert.True((await service.RegisterDeviceAsync("first@gmail.com")).Success);
            Assert.True((await service.RegisterDeviceAsync("second@gmail.com")).Success);

            Assert.Equal(1, await ExecuteAsync("SELECT COUNT(*) FROM registered_devices WHERE device_id = @deviceId", service.CurrentDeviceId));
            var info = await new DatabaseService().GetDeviceRegistrationInfoAsync(service.CurrentDeviceId);
            Assert.Equal("second@gmail.com", info?.Email);
        }

        [Fact]
        public async Task DeviceNotInTheTableIsNotRegistered()
        {
            var service = new LicenseVerificationService();
            // With the row gone, the lookup returns null and the status must not be registered.
            await ExecuteAsync("DELETE FROM registered_devices WHERE device_id = @deviceId", service.CurrentDeviceId);

            var status = await service.VerifyLicenseAsync();

            Assert.False(status.IsRegistered);
            Assert.Null(await new DatabaseService().GetDeviceRegistrationInfoAsync(service.CurrentDeviceId));
        }

        [Fact]
        public async Task UnreachableDatabaseGivesAnInvalidStatusNotAnException()
        {
            // A port that was free a moment ago: nothing answers there.
            int port = UpdateManagerTests.FreePort();
            // Connection Timeout=5 caps the wait at five seconds if the connection attempt hangs
            // instead of being refused.
            Properties.Settings.Default["DatabaseConnectionString"] =
                $"Server=127.0.0.1;Port={port};Database=app_tool_organizer;Uid=app_tool_organizer;Pwd=organizer_test;SslMode=Disabled;Connection Timeout=5;";
            var service = new LicenseVerificationService();

            var status = await service.VerifyLicenseAsync();
            // Registration goes through the same unreachable setting and must also fail with a
            // message rather than throw.
            var registration = await service.RegisterDeviceAsync("tester@gmail.com");

            Assert.False(status.IsValid);
            Assert.False(status.IsRegistered);
            Assert.NotEmpty(status.ErrorMessage);
            Assert.False(registration.Success);
            Assert.NotEmpty(registration.ErrorMessage);
            Assert.False(await new DatabaseService().TestConnectionAsync());
        }
    }
}
