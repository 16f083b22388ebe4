/*
 * Checks how the form shows IIS state. Each test writes an XML file that stands in for IIS, and
 * points ServerManager at it through its config-file environment variable. It then builds a
 * MainForm with a window handle but without showing it, and runs IisWatchdog.CheckIISServerStatus.
 * Application.DoEvents then lets the form's queued updates run, so the test can read the IIS row
 * or the status strip label. Some tests change the file between checks, either through
 * ServerManager or by deleting it, to see how the text follows.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.Administration;
using quadavan.Services;
using Xunit;

namespace ServerStatus.Tests
{
    /// <summary>
    /// Drives the form's IIS check (IisWatchdog.CheckIISServerStatus) against the IIS stand-in,
    /// and reads what the form shows. The watchdog keeps its last states in statics, so the tests
    /// of this class run one after another.
    /// </summary>
    public class IisWatchdogTests : IDisposable
    {
        private const string Site = "LordaVo Server";
        private const string AppPool = "LordaVo Server App Pool";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own file name and no
        /// test reads another's IIS state.
        /// </summary>
        private readonly string _iisFile = Path.Combine(Path.GetTempPath(), "iis-standin-" + Guid.NewGuid() + ".xml");

        public IisWatchdogTests()
        {
            // This is set before any ServerManager is made, so every ServerManager in the test
            // reads this test's file.
            Environment.SetEnvironmentVariable(ServerManager.ConfigFileVariable, _iisFile);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(ServerManager.ConfigFileVariable, null);
            // The file may already be gone because a test deleted it; File.Delete does not throw
            // for a missing file.
            File.Delete(_iisFile);
        }

        private void WriteIis(string sites, string appPoolState)
        {
            // For example, WriteIis("<site name=\"X\" state=\"Started\" />", "Stopped") writes
            // <iis><site name="X" state="Started" /><applicationPool name="LordaVo Server App
            // Pool" state="Stopped" /></iis>.
            File.WriteAllText(_iisFile, $"<iis>{sites}<applicationPool name=\"{AppPool}\" state=\"{appPoolState}\" /></iis>");
        }

        /// <summary>A form with its window made (its updates go through BeginInvoke), not shown,
        /// so its own timers do not run.</summary>
        private static MainForm NewForm()
        {
            var form = new MainForm();
            Assert.NotEqual(IntPtr.Zero, form.Handle);
            return form;
        }

        private static string Check(MainForm form)
        {
            IisWatchdog.CheckIISServerStatus();
            // Without this pump, updates the form posted through BeginInvoke would not have run
            // yet, and the text read next would be the old one.
            Application.DoEvents();
            return form.Controls["iisServerStatusText"].Text;
        }

        private static string StatusLine(MainForm form) =>
            ((StatusStrip)form.Controls["statusStrip1"]).Items["statusLabel"].Text;

        [Fact]
        public void Stopping_and_starting_the_site_shows_its_new_state()
        {
            WriteIis($"<site name=\"{Site}\" state=\"Started\" />", "Started");
            using (var form = NewForm())
            {
                // The text is not asserted here; this check only gives the watchdog its last
                // state, Started, to compare the stop against.
                Check(form);

                new ServerManager().Sites[Site].Stop();
                Assert.Equal("IIS stopped", Check(form));
                Assert.Equal("IIS stopped", StatusLine(form));

                new ServerManager().Sites[Site].Start();
                Assert.Equal("IIS running", Check(form));
            }
        }

        [Fact]
        public void A_site_that_does_not_exist_is_not_shown_running_but_its_pool_state_is()
        {
            // The file has no site named Site, only another one, so the row shows the stopped pool
            // rather than "IIS running".
            WriteIis("<site name=\"Default Web Site\" state=\"Started\" />", "Stopped");
            using (var form = NewForm())
            {
                Assert.Equal("App pool stopped", Check(form));
            }
        }

        [Fact]
        public void A_failing_IIS_check_is_shown_as_an_error()
        {
            WriteIis($"<site name=\"{Site}\" state=\"Started\" />", "Started");
            using (var form = NewForm())
            {
                Check(form);
                new ServerManager().Sites[Site].Stop();
                Assert.Equal("IIS stopped", Check(form));

                // With the file gone the next check fails, and the failure shows in the status
                // line.
                File.Delete(_iisFile);
                Check(form);
                Assert.StartsWith("An error occurred while checking the status of the IIS server", StatusLine(form));
            }
        }

        [Fact]
        public void After_a_failing_IIS_check_the_unchanged_site_state_is_shown_again()
        {
            // The site stays Stopped throughout, so the last assertion shows that the state is
            // shown again after an error even though it never changed.
            WriteIis($"<site name=\"{Site}\" state=\"Stopped\" />", "Started");
            using (var form = NewForm())
            {
                Check(form);
                File.Delete(_iisFile);
                Check(form);

                WriteIis($"<site name=\"{Site}\" state=\"Stopped\" />", "Started");
                Check(form);
                Assert.Equal("IIS stopped", StatusLine(form));
            }
        }
    }
}
