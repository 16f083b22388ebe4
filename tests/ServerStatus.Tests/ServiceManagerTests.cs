/*
 * Checks how the form shows service state. Each test writes an XML list of services to a temp file
 * and points ServiceController at it through its config-file environment variable. It then runs
 * ServiceManager.CheckServiceStatus or RestartService against a MainForm whose handle exists.
 * Application.DoEvents lets the form's queued updates run before the named row's text is read. The
 * test then rewrites the file and checks that the row follows.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using Xunit;

namespace ServerStatus.Tests
{
    /// <summary>
    /// Drives the form's service checks and restarts (ServiceManager) against the service control
    /// manager stand-in, and reads what the form shows. ServiceManager keeps its last states in
    /// statics, so the tests of this class run one after another.
    /// </summary>
    public class ServiceManagerTests : IDisposable
    {
        /// <summary>
        /// There is one file per test instance, so tests never read each other's service states.
        /// </summary>
        private readonly string _servicesFile = Path.Combine(Path.GetTempPath(), "services-standin-" + Guid.NewGuid() + ".xml");

        public ServiceManagerTests()
        {
            Environment.SetEnvironmentVariable(ServiceController.ConfigFileVariable, _servicesFile);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(ServiceController.ConfigFileVariable, null);
            File.Delete(_servicesFile);
        }

        /// <summary>
        /// The caller passes the &lt;service&gt; elements; this wraps them in the single
        /// &lt;services&gt; root.
        /// </summary>
        private void WriteServices(string services) => File.WriteAllText(_servicesFile, $"<services>{services}</services>");

        private static MainForm NewForm()
        {
            var form = new MainForm();
            Assert.NotEqual(IntPtr.Zero, form.Handle);
            return form;
        }

        /// <summary>
        /// row is the name of the form control that shows this service, read after DoEvents has run
        /// the form's queued updates.
        /// </summary>
        private static string Check(MainForm form, string serviceName, string row)
        {
            ServiceManager.CheckServiceStatus(serviceName);
            Application.DoEvents();
            return form.Controls[row].Text;
        }

        [Fact]
        public void A_service_row_follows_its_state_in_the_service_managers_file()
        {
            using (var form = NewForm())
            {
                WriteServices("<service name=\"LordaVo Panel Service\" state=\"Running\" />");
                // The text is not asserted; this check records Running as the last state, so the
                // Stopped written next is a change.
                Check(form, MainForm._panelServiceName, "commServerStatusText");

                WriteServices("<service name=\"LordaVo Panel Service\" state=\"Stopped\" />");
                Assert.Equal("Panel service stopped", Check(form, MainForm._panelServiceName, "commServerStatusText"));

                WriteServices("<service name=\"LordaVo Panel Service\" state=\"Running\" />");
                Assert.Equal("Panel service running", Check(form, MainForm._panelServiceName, "commServerStatusText"));

                // A service that is not installed.
                WriteServices("<service name=\"RabbitMQ\" state=\"Running\" />");
                // Only RabbitMQ is listed now, so the panel service can't be found and its row
                // shows an error rather than a state.
                Assert.Equal("Panel service error", Check(form, MainForm._panelServiceName, "commServerStatusText"));
            }
        }

        [Fact]
        public void Restart_stops_and_starts_the_service()
        {
            using (var form = NewForm())
            {
                // Paused is neither Running nor Stopped, so the Running read after the restart
                // must come from the restart itself.
                WriteServices("<service name=\"RabbitMQ\" state=\"Paused\" />");
                Check(form, MainForm._rabbitMQName, "rabbitMQStatusText");

                ServiceManager.RestartService(MainForm._rabbitMQName, 5000);

                Assert.Contains("state=\"Running\"", File.ReadAllText(_servicesFile));
                Assert.Equal("RabbitMQ running", Check(form, MainForm._rabbitMQName, "rabbitMQStatusText"));
            }
        }
    }
}
