// Stand-in for the maker's web-service parser library: XHTMLAppStateParser turns the XHTML that
// the controller's web service sends into an AppState. Only the members
// src/RobApi2 calls are here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DRAVEVIO.Robotics.RobApi2.Parser.Forms;

namespace DRAVEVIO.Robotics.RobApi2.Parser
{
    public static class XHTMLAppStateParser
    {
        public static AppState ToAppState(string xhtml)
        {
            XElement root = XDocument.Parse(xhtml).Root;
            XElement div = root.Descendants().First(e => e.Name.LocalName == "div" && (string)e.Attribute("class") == "state");
            List<Link> links = Children(div, "a").Select(a => new Link(a)).ToList();
            List<XElement> forms = Children(div, "form").ToList();
            if (forms.Count > 0)
            {
                return new AppState(new FormResourceState(links, forms.Select(f => new Form(f))));
            }
            IEnumerable<Resource> resources = div.Descendants().Where(e => e.Name.LocalName == "li").Select(li => new Resource(li));
            return new AppState(new ResourceState(links, resources));
        }

        internal static IEnumerable<XElement> Children(XElement element, string localName)
        {
            return element.Elements().Where(e => e.Name.LocalName == localName);
        }

        /// <summary>
        /// Hrefs compare with their leading '/' ignored.
        /// </summary>
        internal static bool SameHref(string a, string b)
        {
            return a != null && b != null && a.TrimStart('/') == b.TrimStart('/');
        }
    }

    public class AppState
    {
        internal AppState(State state)
        {
            State = state;
        }

        public State State { get; private set; }

        public override string ToString()
        {
            return State.ToString();
        }
    }

    public abstract class State
    {
        private readonly List<Link> _links;

        internal State(List<Link> links)
        {
            _links = links;
        }

        public Link Self
        {
            get { return GetLink("self"); }
        }

        public Link Action
        {
            get { return GetLink("action"); }
        }

        public Link GetLink(string rel)
        {
            return _links.FirstOrDefault(l => l.Rel == rel);
        }
    }

    public class ResourceState : State
    {
        internal ResourceState(List<Link> links, IEnumerable<Resource> resources) : base(links)
        {
            Resources = resources.ToList();
        }

        public IList<Resource> Resources { get; private set; }

        public bool HasNext()
        {
            return GetLink("next") != null;
        }

        public string Next
        {
            get { return HasNext() ? GetLink("next").Href : null; }
        }

        /// <summary>
        /// The resource whose title is key, else the one whose self href is key.
        /// </summary>
        public Resource GetResource(string key)
        {
            return Resources.FirstOrDefault(r => r.InstanceName == key) ?? GetResourceBySelf(key);
        }

        public Resource GetResourceBySelf(string href)
        {
            return Resources.FirstOrDefault(r => r.Self != null && XHTMLAppStateParser.SameHref(r.Self.Href, href));
        }

        public override string ToString()
        {
            return string.Join("; ", Resources.Select(r => r.ToString()));
        }
    }

    public class FormResourceState : State
    {
        private readonly List<Form> _forms;

        internal FormResourceState(List<Link> links, IEnumerable<Form> forms) : base(links)
        {
            _forms = forms.ToList();
        }

        public Form GetForm(string id)
        {
            return _forms.FirstOrDefault(f => f.Id == id);
        }

        public override string ToString()
        {
            return string.Join("; ", _forms.Select(f => f.Id + " -> " + f.Action));
        }
    }

    public class Link
    {
        internal Link(XElement a)
        {
            Href = (string)a.Attribute("href");
            Rel = (string)a.Attribute("rel");
        }

        public string Href { get; private set; }

        public string Rel { get; private set; }
    }

    public class Resource
    {
        private readonly Dictionary<string, ResourceProperty> _properties = new Dictionary<string, ResourceProperty>();

        internal Resource(XElement li)
        {
            TypeName = (string)li.Attribute("class");
            InstanceName = (string)li.Attribute("title");
            Self = XHTMLAppStateParser.Children(li, "a").Select(a => new Link(a)).FirstOrDefault(l => l.Rel == "self");
            foreach (XElement span in XHTMLAppStateParser.Children(li, "span"))
            {
                _properties[(string)span.Attribute("class")] = new ResourceProperty(span.Value);
            }
        }

        public string TypeName { get; private set; }

        public string InstanceName { get; private set; }

        public Link Self { get; private set; }

        public ResourceProperty GetResourceProperty(string name)
        {
            ResourceProperty property;
            return _properties.TryGetValue(name, out property) ? property : null;
        }

        public bool HasResourceProperty(string name)
        {
            return _properties.ContainsKey(name);
        }

        public string this[string name]
        {
            get
            {
                ResourceProperty property = GetResourceProperty(name);
                return property == null ? null : property.Value;
            }
        }

        public override string ToString()
        {
            return TypeName + " " + InstanceName + ": " + string.Join(", ", _properties.Select(p => p.Key + "=" + p.Value.Value));
        }
    }

    public class ResourceProperty
    {
        internal ResourceProperty(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }
}

namespace DRAVEVIO.Robotics.RobApi2.Parser.Forms
{
    public class Form
    {
        private readonly List<FormField> _fields;

        internal Form(XElement form)
        {
            Id = (string)form.Attribute("id");
            Action = (string)form.Attribute("action");
            _fields = XHTMLAppStateParser.Children(form, "input").Select(i => (FormField)new InputFormField(i)).ToList();
        }

        public string Id { get; private set; }

        public string Action { get; private set; }

        public FormField GetFormField(string name)
        {
            return _fields.FirstOrDefault(f => f.Name == name);
        }
    }

    public abstract class FormField
    {
        public string Name { get; protected set; }
    }

    public class InputFormField : FormField
    {
        internal InputFormField(XElement input)
        {
            Name = (string)input.Attribute("name");
            Value = (string)input.Attribute("value");
        }

        public string Value { get; private set; }
    }
}
