// Stand-in for the Microsoft.Web.Administration package (IIS, not on this machine): one site of the stand-in file and the collection of them.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class Site
    {
        private readonly ServerManager _manager;
        private readonly XElement _element;

        internal Site(ServerManager manager, XElement element)
        {
            _manager = manager;
            _element = element;
        }

        public string Name => (string)_element.Attribute("name");

        public ObjectState State => ServerManager.ReadState(_element);

        public ObjectState Start() => _manager.ChangeState(_element, ObjectState.Started);

        public ObjectState Stop() => _manager.ChangeState(_element, ObjectState.Stopped);
    }

    public sealed class SiteCollection : ReadOnlyCollection<Site>
    {
        internal SiteCollection(IEnumerable<Site> sites) : base(sites.ToList())
        {
        }

        /// <summary>The site of that name, or null when there is none.</summary>
        public Site this[string name] => this.FirstOrDefault(s => s.Name == name);
    }
}
