// Stand-in for the Microsoft.Web.Administration package (IIS, not on this machine): reads the sites and application pools from a small XML file.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// The IIS configuration stands in a file named by the IIS_STANDIN_FILE environment variable
    /// (default: iis-standin.xml beside the program), for example:
    /// <code>
    /// &lt;iis&gt;
    ///   &lt;site name="LordaVo Server" state="Started" /&gt;
    ///   &lt;applicationPool name="LordaVo Server App Pool" state="Started" /&gt;
    /// &lt;/iis&gt;
    /// </code>
    /// Start and Stop write the new state back to that file.
    /// </summary>
    public sealed class ServerManager : IDisposable
    {
        public const string ConfigFileVariable = "IIS_STANDIN_FILE";

        private readonly string _path;
        private readonly XDocument _document;

        public ServerManager()
        {
            _path = Environment.GetEnvironmentVariable(ConfigFileVariable);
            if (string.IsNullOrEmpty(_path))
            {
                _path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iis-standin.xml");
            }
            if (!File.Exists(_path))
            {
                throw new FileNotFoundException("The IIS configuration file was not found: " + _path, _path);
            }

            _document = XDocument.Load(_path);
            var root = _document.Root ?? throw new InvalidDataException("The IIS configuration file is empty: " + _path);
            Sites = new SiteCollection(root.Elements("site").Select(e => new Site(this, e)));
            ApplicationPools = new ApplicationPoolCollection(root.Elements("applicationPool").Select(e => new ApplicationPool(this, e)));
        }

        public SiteCollection Sites { get; }

        public ApplicationPoolCollection ApplicationPools { get; }

        internal ObjectState ChangeState(XElement element, ObjectState newState)
        {
            element.SetAttributeValue("state", newState.ToString());
            _document.Save(_path);
            return newState;
        }

        internal static ObjectState ReadState(XElement element)
        {
            return Enum.TryParse((string)element.Attribute("state"), true, out ObjectState state) ? state : ObjectState.Unknown;
        }

        public void Dispose()
        {
        }
    }
}
