/*
 * Stand-in of Microsoft.Web.Administration, the web server's configuration API, with only the
 * members that WellaRix calls. Sites and their bindings are read from one applicationHost.config
 * style XML file (configuration/system.applicationHost/sites/site/bindings/binding), whose path
 * the APPLICATIONHOST_CONFIG environment variable gives (default: applicationHost.config in the
 * current folder); CommitChanges writes them back. Starting or stopping a site only records its
 * state in the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private readonly string path;
        private readonly XDocument document;

        public ServerManager()
        {
            path = Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG") ?? "applicationHost.config";
            document = XDocument.Load(path);
            Sites = new SiteCollection(document.Descendants("sites").Elements("site").Select(e => new Site(e)).ToList());
        }

        public SiteCollection Sites { get; }

        public void CommitChanges()
        {
            document.Save(path);
        }

        // Nothing to release: the file is read whole and closed in the constructor.
        public void Dispose()
        {
        }
    }

    public class SiteCollection : IEnumerable<Site>
    {
        private readonly List<Site> sites;

        internal SiteCollection(List<Site> sites)
        {
            this.sites = sites;
        }

        public Site this[string name] => sites.FirstOrDefault(s => s.Name == name);

        public int Count => sites.Count;

        public IEnumerator<Site> GetEnumerator() => sites.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Site
    {
        private readonly XElement element;

        internal Site(XElement element)
        {
            this.element = element;
            XElement bindings = element.Element("bindings");
            if (bindings == null)
                element.Add(bindings = new XElement("bindings"));
            Bindings = new BindingCollection(bindings);
        }

        public string Name => (string)element.Attribute("name");

        public BindingCollection Bindings { get; }

        public void Start()
        {
            element.SetAttributeValue("state", "Started");
        }

        public void Stop()
        {
            element.SetAttributeValue("state", "Stopped");
        }
    }
}
