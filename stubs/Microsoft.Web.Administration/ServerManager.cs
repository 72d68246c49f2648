// Stand-in for IIS's configuration API (Microsoft.Web.Administration), used by the tests only:
// Cyvoto loads it by name, and on Windows the real one is loaded. It holds only the members that
// Cyvoto calls. Its state is applicationHost.config beside this assembly, in IIS's own layout.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ProcessModelIdentityType
    {
        LocalSystem = 0,
        LocalService = 1,
        NetworkService = 2,
        SpecificUser = 3,
        ApplicationPoolIdentity = 4
    }

    /// <summary>
    /// Reads applicationHost.config when created (a missing file holds no pools and no sites);
    /// CommitChanges writes it back.
    /// </summary>
    public sealed class ServerManager
    {
        static readonly string ConfigPath = Path.Combine(Path.GetDirectoryName(typeof(ServerManager).Assembly.Location), "applicationHost.config");
        readonly XDocument _config;

        /// <summary>
        /// Unlike the real ServerManager, this class does not implement IDisposable, and it reads
        /// the file beside its own assembly rather than IIS's configuration folder under the
        /// Windows system directory.
        /// </summary>
        public ServerManager()
        {
            _config = File.Exists(ConfigPath) ? XDocument.Load(ConfigPath) : new XDocument(new XElement("configuration"));
        }

        IEnumerable<XElement> Section(string name)
        {
            return _config.Root.Elements("system.applicationHost").Elements(name);
        }

        public IEnumerable<ApplicationPool> ApplicationPools
        {
            get { return Section("applicationPools").Elements("add").Select(e => new ApplicationPool(e)); }
        }

        public SiteCollection Sites
        {
            get { return new SiteCollection(Section("sites").Elements("site")); }
        }

        public void CommitChanges()
        {
            _config.Save(ConfigPath);
        }
    }

    public sealed class ApplicationPool
    {
        readonly XElement _element;

        internal ApplicationPool(XElement element)
        {
            _element = element;
        }

        public string Name
        {
            get { return (string)_element.Attribute("name"); }
        }

        public ApplicationPoolProcessModel ProcessModel
        {
            get { return new ApplicationPoolProcessModel((string)_element.Elements("processModel").Attributes("identityType").FirstOrDefault()); }
        }
    }

    public sealed class ApplicationPoolProcessModel
    {
        readonly string _identityType;

        internal ApplicationPoolProcessModel(string identityType)
        {
            _identityType = identityType;
        }

        /// <summary>
        /// ApplicationPoolIdentity when the pool sets none; a value IIS doesn't know throws.
        /// </summary>
        public ProcessModelIdentityType IdentityType
        {
            get { return _identityType == null ? ProcessModelIdentityType.ApplicationPoolIdentity : (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), _identityType); }
        }
    }

    public sealed class SiteCollection : IEnumerable<Site>
    {
        readonly List<Site> _sites;

        internal SiteCollection(IEnumerable<XElement> elements)
        {
            _sites = elements.Select(e => new Site(e)).ToList();
        }

        /// <summary>
        /// Null when there is no site of that name.
        /// </summary>
        public Site this[string name]
        {
            get { return _sites.FirstOrDefault(s => s.Name == name); }
        }

        public IEnumerator<Site> GetEnumerator()
        {
            return _sites.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class Site
    {
        readonly XElement _element;

        internal Site(XElement element)
        {
            _element = element;
        }

        public string Name
        {
            get { return (string)_element.Attribute("name"); }
        }

        public BindingCollection Bindings
        {
            get { return new BindingCollection(_element); }
        }
    }

    public sealed class BindingCollection : IEnumerable<Binding>
    {
        readonly XElement _site;

        internal BindingCollection(XElement site)
        {
            _site = site;
        }

        /// <summary>
        /// Adds an https binding that uses the certificate with this hash in that store.
        /// </summary>
        public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
        {
            if (_site.Element("bindings") == null)
            {
                _site.Add(new XElement("bindings"));
            }
            var binding = new Binding(new XElement("binding", new XAttribute("protocol", "https"), new XAttribute("bindingInformation", bindingInformation)));
            _site.Element("bindings").Add(binding.Element);
            binding.CertificateHash = certificateHash;
            binding.CertificateStoreName = certificateStoreName;
            return binding;
        }

        public void Remove(Binding binding)
        {
            binding.Element.Remove();
        }

        public IEnumerator<Binding> GetEnumerator()
        {
            return _site.Elements("bindings").Elements("binding").Select(e => new Binding(e)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class Binding
    {
        internal readonly XElement Element;

        internal Binding(XElement element)
        {
            Element = element;
        }

        public string Protocol
        {
            get { return (string)Element.Attribute("protocol"); }
        }

        public string BindingInformation
        {
            get { return (string)Element.Attribute("bindingInformation"); }
        }

        /// <summary>
        /// Kept as hex in the certificateHash attribute; null when there is none.
        /// </summary>
        public byte[] CertificateHash
        {
            get
            {
                var hex = (string)Element.Attribute("certificateHash");
                return hex == null ? null : SoapHexBinary.Parse(hex).Value;
            }
            set { Element.SetAttributeValue("certificateHash", value == null ? null : new SoapHexBinary(value).ToString()); }
        }

        public string CertificateStoreName
        {
            get { return (string)Element.Attribute("certificateStoreName"); }
            set { Element.SetAttributeValue("certificateStoreName", value); }
        }
    }
}
