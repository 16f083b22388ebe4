// Stand-in for the Windows service control manager (System.ServiceProcess, not on this machine): reads and changes the services of a small XML file.
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace System.ServiceProcess
{
    /// <summary>
    /// The installed services stand in a file named by the SERVICES_STANDIN_FILE environment
    /// variable (default: services-standin.xml beside the program), for example:
    /// <code>
    /// &lt;services&gt;
    ///   &lt;service name="RabbitMQ" state="Running" /&gt;
    /// &lt;/services&gt;
    /// </code>
    /// Stop and Start write the new state back to that file; a name the file does not list is a
    /// service that is not installed.
    /// </summary>
    public class ServiceController : IDisposable
    {
        public const string ConfigFileVariable = "SERVICES_STANDIN_FILE";

        private readonly string _name;

        public ServiceController(string name)
        {
            _name = name;
        }

        public ServiceControllerStatus Status =>
            Enum.TryParse((string)Find(Load()).Attribute("state"), true, out ServiceControllerStatus status) ? status : 0;

        public void Stop() => ChangeState(ServiceControllerStatus.Stopped);

        public void Start() => ChangeState(ServiceControllerStatus.Running);

        /// <summary>Reads the file every 250 ms until the service is in that state.</summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= until)
                    throw new System.TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        private void ChangeState(ServiceControllerStatus state)
        {
            var document = Load();
            Find(document).SetAttributeValue("state", state.ToString());
            document.Save(FilePath);
        }

        private XElement Find(XDocument document) =>
            document.Root?.Elements("service").FirstOrDefault(e => (string)e.Attribute("name") == _name)
            ?? throw new InvalidOperationException($"Service {_name} was not found on computer '.'.");

        private static XDocument Load() => XDocument.Load(FilePath);

        private static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable(ConfigFileVariable);
                return string.IsNullOrEmpty(path) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "services-standin.xml") : path;
            }
        }

        public void Dispose()
        {
        }
    }
}
