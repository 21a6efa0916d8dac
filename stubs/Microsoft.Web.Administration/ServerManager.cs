// Stand-in for IIS's Microsoft.Web.Administration (not served by NuGet here): only the members that
// ReadinessCheck calls. It reads applicationHost.config from %windir%\system32\inetsrv\config, so a
// windir setting points it at a folder of this machine; with no such file it throws, as ServerManager
// does where IIS is missing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        private XDocument? _applicationHost;

        private XDocument ApplicationHost => _applicationHost ??= XDocument.Load(Path.Combine(
            Environment.GetEnvironmentVariable("windir") ?? @"C:\Windows", "system32", "inetsrv", "config", "applicationHost.config"));

        public IEnumerable<Site> Sites =>
            new Configuration(ApplicationHost).GetSection("system.applicationHost/sites").Elements("site").Select(e => new Site(e)).ToList();

        public Configuration GetApplicationHostConfiguration() => new Configuration(ApplicationHost);

        /// <summary>
        /// This stub's Dispose does nothing, unlike ServerManager, which releases its native
        /// configuration objects there.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class Site
    {
        internal Site(XElement element) => Name = (string?)element.Attribute("name") ?? string.Empty;

        public string Name { get; }
    }

    public sealed class Configuration
    {
        private readonly XDocument _document;

        internal Configuration(XDocument document) => _document = document;

        /// <summary>The section at a path such as "system.webServer/globalModules" (empty when absent).</summary>
        public ConfigurationSection GetSection(string sectionPath)
        {
            XElement? element = _document.Root;
            foreach (var name in sectionPath.Split('/'))
                element = element?.Element(name);
            return new ConfigurationSection(element ?? new XElement(sectionPath.Split('/').Last()));
        }
    }

    public sealed class ConfigurationSection
    {
        private readonly XElement _element;

        internal ConfigurationSection(XElement element) => _element = element;

        internal IEnumerable<XElement> Elements(string name) => _element.Elements(name);

        /// <summary>The section's &lt;add&gt; elements.</summary>
        public ConfigurationElementCollection GetCollection() => new(_element.Elements("add").Select(e => new ConfigurationElement(e)).ToList());
    }

    public sealed class ConfigurationElementCollection : IEnumerable<ConfigurationElement>
    {
        private readonly List<ConfigurationElement> _elements;

        internal ConfigurationElementCollection(List<ConfigurationElement> elements) => _elements = elements;

        public IEnumerator<ConfigurationElement> GetEnumerator() => _elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ConfigurationElement
    {
        internal ConfigurationElement(XElement element) => Attributes = new ConfigurationAttributeCollection(element);

        public ConfigurationAttributeCollection Attributes { get; }

        public object? this[string attributeName] => GetAttributeValue(attributeName);

        public object? GetAttributeValue(string attributeName) => Attributes[attributeName]?.Value;
    }

    public sealed class ConfigurationAttributeCollection
    {
        private readonly XElement _element;

        internal ConfigurationAttributeCollection(XElement element) => _element = element;

        public ConfigurationAttribute? this[string name] =>
            _element.Attribute(name) is XAttribute attribute ? new ConfigurationAttribute(attribute.Value) : null;
    }

    public sealed class ConfigurationAttribute
    {
        /// <summary>
        /// This stub always stores the attribute's text, while the real class gives values typed by
        /// the IIS schema, such as bool or long.
        /// </summary>
        internal ConfigurationAttribute(object value) => Value = value;

        public object Value { get; }
    }
}
