using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ServerStatus.Tests
{
    /// <summary>
    /// Runs the form's database check (the one its timer runs each second) on PostgreSQL, which the
    /// monitor's appsettings.json selects with "DatabaseType", and reads what the form shows.
    /// </summary>
    public class DbConnectionTests : IDisposable
    {
        private const string Server = "Host=localhost;Port=5432;Username=quadavan;Password=quadavan;Database=";

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ConnectionStrings__Default", null);
        }

        private static string Check(MainForm form, string database)
        {
            Environment.SetEnvironmentVariable("ConnectionStrings__Default", Server + database);
            typeof(MainForm).GetMethod("TestDbConnection", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { false });
            Application.DoEvents();
            return form.Controls["dbServerStatusText"].Text;
        }

        [Fact]
        public void The_database_check_shows_connected_then_an_error_for_a_missing_database()
        {
            using (var form = new MainForm())
            {
                Assert.NotEqual(IntPtr.Zero, form.Handle);
                Assert.Equal("Database connected", Check(form, "postgres"));
                Assert.Equal("Database connection error", Check(form, "quadavan_missing_" + Guid.NewGuid().ToString("N")));
            }
        }
    }
}
