/*
 * Stand-in of Microsoft.Web.Administration's bindings: each Binding is one <binding> element of
 * the configuration file that ServerManager loads, its certificate hash kept as hex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class BindingCollection : IEnumerable<Binding>
    {
        private readonly XElement element;
        private readonly List<Binding> bindings;

        internal BindingCollection(XElement element)
        {
            this.element = element;
            bindings = element.Elements("binding").Select(e => new Binding(e)).ToList();
        }

        public Binding this[int index] => bindings[index];

        public int IndexOf(Binding binding) => bindings.IndexOf(binding);

        public Binding CreateElement() => new Binding(new XElement("binding"));

        public void Add(Binding binding)
        {
            element.Add(binding.Element);
            bindings.Add(binding);
        }

        public void RemoveAt(int index)
        {
            bindings[index].Element.Remove();
            bindings.RemoveAt(index);
        }

        public IEnumerator<Binding> GetEnumerator() => bindings.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Binding
    {
        internal Binding(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; }

        public string Protocol
        {
            get => (string)Element.Attribute("protocol");
            set => Element.SetAttributeValue("protocol", value);
        }

        public string BindingInformation
        {
            get => (string)Element.Attribute("bindingInformation");
            set => Element.SetAttributeValue("bindingInformation", value);
        }

        public string CertificateStoreName
        {
            get => (string)Element.Attribute("certificateStoreName");
            set => Element.SetAttributeValue("certificateStoreName", value);
        }

        public byte[] CertificateHash
        {
            get
            {
                string hex = (string)Element.Attribute("certificateHash");
                if (string.IsNullOrEmpty(hex))
                    return null;
                return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
            }
            set => Element.SetAttributeValue("certificateHash", value == null ? null : BitConverter.ToString(value).Replace("-", ""));
        }

        /// <summary>
        /// Gives the raw attribute text for any name, or null when the attribute is absent; the
        /// real library returns schema-typed values, such as a number for sslFlags, instead of
        /// text.
        /// </summary>
        public object GetAttributeValue(string name) => (string)Element.Attribute(name);

        public void SetAttributeValue(string name, object value)
        {
            Element.SetAttributeValue(name, value);
        }
    }
}
