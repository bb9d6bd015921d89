// Stand-in for WMI, which Mono's System.Management does not implement. It answers WQL queries of
// the form "select A,B from Class where P like 'pattern' or P like '...'" over the instances in
// the text file named by ZENLELIX_WMI: one instance per line, its class first, then
// Property=Value pairs, all separated by tabs. Without that file there are no instances.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// Only the selected properties are there; any other name throws.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            return _properties[propertyName];
        }
    }

    /// <summary>
    /// Holds no handle here, so disposing it releases nothing.
    /// </summary>
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects) : base(objects)
        {
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Select = new Regex(@"^\s*select\s+(?<properties>.+?)\s+from\s+(?<class>\w+)(\s+where\s+(?<where>.*?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Like = new Regex(@"\G\s*(?<property>\w+)\s+like\s+'(?<pattern>(?:[^'\\]|\\.)*)'\s*(?:or\b|$)",
            RegexOptions.IgnoreCase);

        private readonly SelectQuery _query;

        public ManagementObjectSearcher(SelectQuery query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Find());
        }

        public void Dispose()
        {
        }

        private IEnumerable<ManagementObject> Find()
        {
            var select = Select.Match(_query.QueryString);
            if (!select.Success)
            {
                throw new ArgumentException("Invalid query: " + _query.QueryString);
            }
            var conditions = ParseWhere(select.Groups["where"].Value);
            var properties = select.Groups["properties"].Value.Split(',').Select(p => p.Trim()).ToList();
            var path = Environment.GetEnvironmentVariable("ZENLELIX_WMI");
            var lines = path != null && File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            foreach (var line in lines)
            {
                var fields = line.Split('\t');
                if (!fields[0].Equals(select.Groups["class"].Value, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var instance = fields.Skip(1).Select(f => f.Split(new[] { '=' }, 2)).Where(kv => kv.Length == 2)
                    .ToDictionary(kv => kv[0], kv => kv[1], StringComparer.OrdinalIgnoreCase);
                if (conditions.Count == 0 || conditions.Any(c => instance.TryGetValue(c.Key, out var value) && c.Value.IsMatch(value)))
                {
                    yield return new ManagementObject(properties.Where(instance.ContainsKey).ToDictionary(p => p, p => (object)instance[p]));
                }
            }
        }

        /// <summary>
        /// Turns "P like 'x' or Q like 'y'" into one pattern per condition. In a pattern % is any
        /// run of characters, _ any one character, and a backslash takes the next one as it is.
        /// </summary>
        private static List<KeyValuePair<string, Regex>> ParseWhere(string where)
        {
            var conditions = new List<KeyValuePair<string, Regex>>();
            var position = 0;
            while (position < where.Length)
            {
                var like = Like.Match(where, position);
                if (!like.Success || like.Length == 0)
                {
                    throw new ArgumentException("Invalid where clause: " + where);
                }
                var pattern = new StringBuilder("^");
                var text = like.Groups["pattern"].Value;
                for (var i = 0; i < text.Length; i++)
                {
                    if (text[i] == '%')
                    {
                        pattern.Append(".*");
                    }
                    else if (text[i] == '_')
                    {
                        pattern.Append('.');
                    }
                    else
                    {
                        pattern.Append(Regex.Escape(text[text[i] == '\\' ? ++i : i].ToString()));
                    }
                }
                conditions.Add(new KeyValuePair<string, Regex>(like.Groups["property"].Value,
                    new Regex(pattern.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline)));
                position = like.Index + like.Length;
            }
            return conditions;
        }
    }
}
