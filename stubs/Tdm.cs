// Stand-in for the NI.USI library, which no package registry serves: see README.md.
// It keeps a store of elements in memory and writes it on CommitTransaction as XML of its own,
// not in the real TDM layout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace NI.USI
{
    /// <summary>
    /// Opens, builds, reads and writes one store of elements: a root, its channel groups and their
    /// channels, each with properties, and each channel with values of one type.
    /// </summary>
    public class Tdm : IDisposable
    {
        /// <summary>
        /// The root, a channel group or a channel; only a channel has values.
        /// </summary>
        private class Element
        {
            public readonly Dictionary<string, object> Properties = new Dictionary<string, object>();
            public readonly List<Element> Children = new List<Element>();
            public int Key;
            public tUsiType Type;
            public Array Values;
        }

        public Tdm(uint clientId)
        {
        }

        #region public methods

        public DataPlugin[] GetDataPlugins()
        {
            return new[] { new DataPlugin { name = "TDM", description = "Stores of channel groups and channels", extensions = new[] { "tdm" } } };
        }

        public void Open(string path, string storeType, tUsiOpenMode mode, out int store, out int root)
        {
            if (!GetDataPlugins().Any(plugin => plugin.name == storeType))
            {
                throw new ApplicationException("No data plugin has the store type " + storeType);
            }

            Close();
            Element rootElement = new Element();
            if (mode == tUsiOpenMode.eUSI_OPENMODE_READ)
            {
                try
                {
                    XElement xml = XDocument.Load(path, LoadOptions.PreserveWhitespace).Root;
                    if (xml.Name != "element")
                    {
                        throw new ApplicationException("Not a " + storeType + " file: " + path);
                    }
                    rootElement = FromXml(xml);
                }
                catch (Exception e) when (!(e is ApplicationException))
                {
                    throw new ApplicationException(e.Message, e);
                }
            }
            else
            {
                rootElement.Properties["name"] = Path.GetFileNameWithoutExtension(path);
                Register(rootElement);
            }

            this.path = path;
            this.mode = mode;
            root = rootKey = rootElement.Key;
            store = storeKey = ++lastKey;
        }

        public void Open(string path, out string storeType, tUsiOpenMode mode, out int store, out int root)
        {
            string extension = Path.GetExtension(path).TrimStart('.');
            DataPlugin found = GetDataPlugins().FirstOrDefault(plugin => plugin.extensions.Contains(extension, StringComparer.OrdinalIgnoreCase));
            if (found == null)
            {
                throw new ApplicationException("No data plugin reads files with the extension " + extension);
            }

            storeType = found.name;
            Open(path, storeType, mode, out store, out root);
        }

        public object ElementGetPropertyValue(int element, string name)
        {
            object value;
            return Get(element).Properties.TryGetValue(name, out value) ? value : new object();
        }

        public bool ElementDoesPropertyExist(int element, string name)
        {
            return Get(element).Properties.ContainsKey(name);
        }

        public string[] ElementPropertyNames(int element)
        {
            return Get(element).Properties.Keys.ToArray();
        }

        public void ElementSetStringProperty(int element, string name, string value)
        {
            CheckWritable();
            Get(element).Properties[name] = value;
        }

        public int[] ElementGetRelations(int element, string relation)
        {
            return Get(element).Children.Select(child => child.Key).ToArray();
        }

        public void CreateChannelGroup(int root, string name, out int group, out int matrix)
        {
            Element created = Create(root, name);
            group = created.Key;
            matrix = Register(created);
        }

        public void CreateChannel(int matrix, string name, tUsiType type, out int channel, out int bulk)
        {
            Element created = Create(matrix, name);
            created.Type = type;
            created.Values = Array.CreateInstance(valueTypes[(int)type], 0);
            channel = created.Key;
            bulk = Register(created);
        }

        public void SetChannelUnit(int bulk, string unit)
        {
            CheckWritable();
            Channel(bulk).Properties["unit_string"] = unit;
        }

        public void ChannelGetTypeAndSize(int channel, out tUsiType type, out ulong count)
        {
            Element found = Channel(channel);
            type = found.Type;
            count = (ulong)found.Values.Length;
        }

        public object ChannelGetValues(int channel, ulong index, ulong count)
        {
            Array values = Channel(channel).Values;
            if (index + count > (ulong)values.Length)
            {
                throw new ApplicationException("The channel holds " + values.Length + " values");
            }

            Array result = Array.CreateInstance(values.GetType().GetElementType(), (long)count);
            Array.Copy(values, (long)index, result, 0, (long)count);
            return count == 1 ? result.GetValue(0) : result;
        }

        public bool ChannelGetWaveFormProperties(int channel, out int samples, out double increment, out double startOffset, out string xname, out string xunitString, out string timePreference, out object startTime)
        {
            Dictionary<string, object> properties = Channel(channel).Properties;
            samples = 0;
            increment = 0;
            startOffset = 0;
            xname = xunitString = timePreference = null;
            startTime = null;
            string[] names = { "wf_samples", "wf_increment", "wf_start_offset", "wf_xname", "wf_xunit_string", "wf_time_preference", "wf_start_time" };
            if (!names.All(properties.ContainsKey))
            {
                return false;
            }

            xname = properties["wf_xname"].ToString();
            xunitString = properties["wf_xunit_string"].ToString();
            timePreference = properties["wf_time_preference"].ToString();
            startTime = properties["wf_start_time"];
            return int.TryParse(properties["wf_samples"].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out samples)
                && double.TryParse(properties["wf_increment"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out increment)
                && double.TryParse(properties["wf_start_offset"].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out startOffset);
        }

        public void SetData(ref int container, int bulk, Array values)
        {
            WriteValues(bulk, values, false);
        }

        public void AppendData(ref int container, int bulk, Array values)
        {
            WriteValues(bulk, values, true);
        }

        public void SetFileTime(int root, double seconds)
        {
            CheckWritable();
            Get(root).Properties["hd_start_time"] = epoch.AddSeconds(seconds);
        }

        public void CommitTransaction(int store)
        {
            CheckWritable();
            if (store != storeKey)
            {
                throw new ApplicationException("Unknown store " + store);
            }

            new XDocument(ToXml(Get(rootKey))).Save(path);
        }

        public void Close()
        {
            elements.Clear();
            storeKey = rootKey = 0;
            mode = tUsiOpenMode.eUSI_OPENMODE_READ;
        }

        public void Dispose()
        {
            Close();
        }

        #endregion public methods

        #region private methods

        private int Register(Element element)
        {
            elements[++lastKey] = element;
            if (element.Key == 0)
            {
                element.Key = lastKey;
            }
            return lastKey;
        }

        private Element Get(int key)
        {
            Element element;
            if (!elements.TryGetValue(key, out element))
            {
                throw new ApplicationException("Unknown key " + key);
            }
            return element;
        }

        private Element Channel(int key)
        {
            Element element = Get(key);
            if (element.Values == null)
            {
                throw new ApplicationException("Not a channel: " + key);
            }
            return element;
        }

        private Element Create(int parent, string name)
        {
            CheckWritable();
            Element created = new Element();
            created.Properties["name"] = name;
            Get(parent).Children.Add(created);
            Register(created);
            return created;
        }

        private void CheckWritable()
        {
            if (mode != tUsiOpenMode.eUSI_OPENMODE_CREATE_OR_REPLACE)
            {
                throw new ApplicationException("The store is not open for writing");
            }
        }

        private void WriteValues(int bulk, Array values, bool append)
        {
            CheckWritable();
            Element channel = Channel(bulk);
            Type type = channel.Values.GetType().GetElementType();
            if (values.GetType().GetElementType() != type)
            {
                throw new ApplicationException("The channel holds values of type " + channel.Type);
            }

            int kept = append ? channel.Values.Length : 0;
            Array joined = Array.CreateInstance(type, kept + values.Length);
            Array.Copy(channel.Values, joined, kept);
            Array.Copy(values, 0, joined, kept, values.Length);
            channel.Values = joined;
        }

        private static XElement ToXml(Element element)
        {
            return new XElement("element",
                element.Properties.Select(property => new XElement("property",
                    new XAttribute("name", property.Key),
                    new XAttribute("type", property.Value.GetType().Name),
                    ToText(property.Value))),
                element.Children.Select(ToXml),
                element.Values == null ? null : new XElement("values",
                    new XAttribute("type", element.Type),
                    element.Values.Cast<object>().Select(value => new XElement("value", ToText(value)))));
        }

        private Element FromXml(XElement xml)
        {
            Element element = new Element();
            Register(element);
            foreach (XElement property in xml.Elements("property"))
            {
                element.Properties[(string)property.Attribute("name")] = (string)property.Attribute("type") == nameof(DateTime)
                    ? DateTime.Parse(property.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    : property.Value;
            }
            foreach (XElement child in xml.Elements("element"))
            {
                element.Children.Add(FromXml(child));
            }

            XElement values = xml.Element("values");
            if (values != null)
            {
                element.Type = (tUsiType)Enum.Parse(typeof(tUsiType), (string)values.Attribute("type"));
                Type type = valueTypes[(int)element.Type];
                object[] read = values.Elements("value").Select(value => Convert.ChangeType(value.Value, type, CultureInfo.InvariantCulture)).ToArray();
                element.Values = Array.CreateInstance(type, read.Length);
                Array.Copy(read, element.Values, read.Length);
            }
            return element;
        }

        private static string ToText(object value)
        {
            return value is DateTime ? ((DateTime)value).ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        #endregion private methods

        #region members

        /// <summary>
        /// Seconds given to SetFileTime count from here.
        /// </summary>
        private static readonly DateTime epoch = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The value type of each <see cref="tUsiType"/>, in its order.
        /// </summary>
        private static readonly Type[] valueTypes = { typeof(double), typeof(int), typeof(long), typeof(string) };

        /// <summary>
        /// Every element of the open store under each of its keys; a group is also under its matrix
        /// key and a channel under its bulk key.
        /// </summary>
        private readonly Dictionary<int, Element> elements = new Dictionary<int, Element>();

        private int lastKey;

        private int storeKey;

        private int rootKey;

        private string path;

        private tUsiOpenMode mode;

        #endregion members
    }
}
