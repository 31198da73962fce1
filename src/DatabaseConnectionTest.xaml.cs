/*
 * A diagnostic window runs checks against the MySQL database named by the saved connection string
 * setting and writes a text report into ResultTextBlock, coloured green, orange or red. The
 * connection test parses the string, opens a connection and runs two scalar queries. The tables
 * test looks up two tables in information_schema, describes one of them and counts its rows. Each
 * handler disables its own button while it runs, then restores it in finally, which also publishes
 * the report, so partial progress shows after a failure.
 */
using System;
using System.Windows;
using System.Windows.Media;
using MySql.Data.MySqlClient;
using System.Text;

namespace ixmevel
{
    /// <summary>
    /// Interaction logic for DatabaseConnectionTest.xaml
    /// </summary>
    public partial class DatabaseConnectionTest : Window
    {
        /// <summary>
        /// Read once in the constructor, so a settings change made while the window is open is not
        /// seen until a new window is created.
        /// </summary>
        private readonly string _connectionString;

        public DatabaseConnectionTest()
        {
            InitializeComponent();
            
            _connectionString = Properties.Settings.Default.DatabaseConnectionString;
        }

        private async void TestConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button stops a second click from starting an overlapping test during
            // the awaits below; finally enables it again.
            TestConnectionButton.IsEnabled = false;
            TestConnectionButton.Content = "Testing...";
            
            var result = new StringBuilder();
            result.AppendLine("=== DATABASE CONNECTION TEST ===");
            // Report lines build up here and are written to ResultTextBlock only in finally, so
            // the text appears once at the end, on success or failure.
            result.AppendLine($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            result.AppendLine();
            
            try
            {
                // Test 1: Parse connection string
                result.AppendLine("Step 1: Parsing connection string...");
                // Parsing comes first, so a malformed string throws here, before any network
                // attempt.
                var builder = new MySqlConnectionStringBuilder(_connectionString);
                result.AppendLine($"✓ Server: {builder.Server}");
                result.AppendLine($"✓ Database: {builder.Database}");
                result.AppendLine($"✓ User: {builder.UserID}");
                result.AppendLine($"✓ SSL Mode: {builder.SslMode}");
                result.AppendLine();
                
                // Test 2: Create connection
                result.AppendLine("Step 2: Attempting connection...");
                // using var disposes the connection and both commands when the try block exits, on
                // the normal path and on the exception path.
                using var connection = new MySqlConnection(_connectionString);
                
                await connection.OpenAsync();
                result.AppendLine("✓ Connection opened successfully!");
                result.AppendLine($"✓ Server Version: {connection.ServerVersion}");
                result.AppendLine($"✓ Database: {connection.Database}");
                result.AppendLine();
                
                // Test 3: Simple query
                result.AppendLine("Step 3: Testing basic query...");
                using var command = new MySqlCommand("SELECT 1 as test_value", connection);
                // ExecuteScalarAsync returns the first column of the first row, so the report
                // shows 1 when the round trip works.
                var queryResult = await command.ExecuteScalarAsync();
                result.AppendLine($"✓ Query test successful! Result: {queryResult}");
                result.AppendLine();
                
                // Test 4: Check current time
                result.AppendLine("Step 4: Testing server time...");
                using var timeCommand = new MySqlCommand("SELECT NOW() as server_time", connection);
                // NOW() is evaluated by the server, so this shows the server's clock, not the
                // local machine's.
                var serverTime = await timeCommand.ExecuteScalarAsync();
                result.AppendLine($"✓ Server Time: {serverTime}");
                result.AppendLine();
                
                result.AppendLine("🎉 CONNECTION TEST SUCCESSFUL!");
                ResultTextBlock.Foreground = Brushes.Green;
            }
            catch (MySqlException mysqlEx)
            {
                // This handler must come before the general Exception catch, since MySqlException
                // is also an Exception; it adds the error number and SQL state to the report.
                result.AppendLine($"❌ MySQL Error: {mysqlEx.Message}");
                result.AppendLine($"   Error Number: {mysqlEx.Number}");
                result.AppendLine($"   SQL State: {mysqlEx.SqlState}");
                result.AppendLine();
                
                // Common error interpretations
                switch (mysqlEx.Number)
                {
                    // Only these four numbers get a hint line; any other number prints just the
                    // message, number and state above.
                    case 1045:
                        result.AppendLine("💡 This usually means incorrect username or password.");
                        break;
                    case 1049:
                        result.AppendLine("💡 Database doesn't exist or access denied to database.");
                        break;
                    case 2003:
                        result.AppendLine("💡 Can't connect to MySQL server. Check server address and port.");
                        break;
                    case 1130:
                        result.AppendLine("💡 Host not allowed to connect. Check IP whitelist.");
                        break;
                }
                
                ResultTextBlock.Foreground = Brushes.Red;
            }
            catch (Exception ex)
            {
                result.AppendLine($"❌ General Error: {ex.Message}");
                result.AppendLine($"   Type: {ex.GetType().Name}");
                
                // Only the first inner exception is reported; deeper nesting is not walked.
                if (ex.InnerException != null)
                {
                    result.AppendLine($"   Inner Exception: {ex.InnerException.Message}");
                }
                
                ResultTextBlock.Foreground = Brushes.Red;
            }
            finally
            {
                // Runs on success and failure alike; for example, if the first query fails, the
                // report shows steps 1 and 2 followed by the error.
                TestConnectionButton.IsEnabled = true;
                TestConnectionButton.Content = "Test Connection";
                ResultTextBlock.Text = result.ToString();
            }
        }

        private async void TestTablesButton_Click(object sender, RoutedEventArgs e)
        {
            TestTablesButton.IsEnabled = false;
            TestTablesButton.Content = "Testing...";
            
            var result = new StringBuilder();
            result.AppendLine("=== DATABASE TABLES TEST ===");
            result.AppendLine($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            result.AppendLine();
            
            try
            {
                // The tables test opens its own connection and does not reuse one from the
                // connection test.
                using var connection = new MySqlConnection(_connectionString);
                await connection.OpenAsync();
                result.AppendLine("✓ Connected to database");
                result.AppendLine();
                
                // Check if registered_devices table exists
                result.AppendLine("Checking for 'registered_devices' table...");
                // The schema name is fixed in the query text, so the lookup checks that schema
                // whatever database the connection string names.
                using var checkTable = new MySqlCommand(@"
                    SELECT COUNT(*) FROM information_schema.tables 
                    WHERE table_schema = 'app_tool_organizer' 
                    AND table_name = 'registered_devices'", connection);
                
                // Convert.ToInt32 turns the boxed COUNT(*) value into an int, and any count above
                // zero means the table exists.
                var tableExists = Convert.ToInt32(await checkTable.ExecuteScalarAsync()) > 0;
                
                if (tableExists)
                {
                    result.AppendLine("✓ Table 'registered_devices' exists");
                    
                    // Get table structure
                    using var describeCommand = new MySqlCommand("DESCRIBE registered_devices", connection);
                    // DESCRIBE returns one row per column, and the loop below reads its Field,
                    // Type and Null values by name.
                    using var reader = await describeCommand.ExecuteReaderAsync();
                    
                    result.AppendLine("Table structure:");
                    while (await reader.ReadAsync())
                    {
                        // The Null column holds YES or NO; only NO is shown as NOT NULL, and every
                        // other value is shown as NULL.
                        result.AppendLine($"  - {reader["Field"]}: {reader["Type"]} {(reader["Null"].ToString() == "NO" ? "NOT NULL" : "NULL")}");
                    }
                    // The reader is closed before the count query because a MySQL connection can
                    // serve only one open reader at a time.
                    reader.Close();
                    
                    // Count records
                    using var countCommand = new MySqlCommand("SELECT COUNT(*) FROM registered_devices", connection);
                    var recordCount = await countCommand.ExecuteScalarAsync();
                    result.AppendLine($"✓ Records in table: {recordCount}");
                }
                else
                {
                    result.AppendLine("❌ Table 'registered_devices' does not exist!");
                    result.AppendLine("💡 You need to run the database_schema.sql script first.");
                }
                
                result.AppendLine();
                
                // Check if access_logs table exists
                result.AppendLine("Checking for 'access_logs' table...");
                using var checkLogsTable = new MySqlCommand(@"
                    SELECT COUNT(*) FROM information_schema.tables 
                    WHERE table_schema = 'app_tool_organizer' 
                    AND table_name = 'access_logs'", connection);
                
                // access_logs is only checked for existence; its structure and row count are not
                // reported.
                var logsTableExists = Convert.ToInt32(await checkLogsTable.ExecuteScalarAsync()) > 0;
                result.AppendLine(logsTableExists ? "✓ Table 'access_logs' exists" : "❌ Table 'access_logs' does not exist!");
                
                // Orange marks a reachable database with at least one of the two tables missing;
                // red is kept for exceptions.
                ResultTextBlock.Foreground = tableExists && logsTableExists ? Brushes.Green : Brushes.Orange;
            }
            catch (Exception ex)
            {
                // Unlike the connection test, every failure here, whether from MySQL or not,
                // prints only its message.
                result.AppendLine($"❌ Error: {ex.Message}");
                ResultTextBlock.Foreground = Brushes.Red;
            }
            finally
            {
                TestTablesButton.IsEnabled = true;
                TestTablesButton.Content = "Test Tables";
                ResultTextBlock.Text = result.ToString();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
