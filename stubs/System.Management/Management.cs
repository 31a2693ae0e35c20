// Stand-in for WMI's System.Management (a part of the Windows host), used by every build not made
// on Windows: under Wine the real package can't reach WMI. Only the members the project calls.
// ManagementObjectSearcher answers the project's WQL from the JSON file named by the environment
// variable WMI_DATA: class name -> array of instances (property -> value).
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// This exception carries only a message, while the ManagementException of System.Management
    /// also has an ErrorCode, such as NotFound or InvalidClass.
    /// </summary>
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object?> _properties;

        internal ManagementBaseObject(Dictionary<string, object?> properties)
        {
            _properties = properties;
        }

        // As in WMI, a property outside the query's selection is "Not found".
        public object? this[string propertyName] =>
            _properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found");
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object?> properties) : base(properties) { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        // Reads the WMI_DATA file on each call, as WMI answers from the machine's current state.
        public ManagementObjectCollection Get()
        {
            var query = new WqlQuery(_query);
            var path = Environment.GetEnvironmentVariable("WMI_DATA");
            // When WMI_DATA is unset or names no file, every query throws Invalid class here,
            // whereas the real searcher asks the host's WMI service.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new ManagementException("Invalid class");

            using var data = JsonDocument.Parse(File.ReadAllText(path));
            var instances = data.RootElement.EnumerateObject()
                .FirstOrDefault(c => string.Equals(c.Name, query.ClassName, StringComparison.OrdinalIgnoreCase));
            if (instances.Value.ValueKind != JsonValueKind.Array)
                throw new ManagementException("Invalid class");

            var results = new List<ManagementBaseObject>();
            foreach (var instance in instances.Value.EnumerateArray())
            {
                var properties = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                // ToValue turns every whole number into a long or ulong, whatever type the class
                // declares. WMI instead boxes each property as its CIM type, such as UInt32 or
                // UInt16, so a cast to such a type fails here.
                foreach (var property in instance.EnumerateObject())
                    properties[property.Name] = ToValue(property.Value);

                if (!query.Where(properties)) continue;

                // The result holds only the selected properties; one the instance lacks is null.
                var selected = query.Properties == null
                    ? properties
                    : query.Properties.ToDictionary(p => p, p => properties.GetValueOrDefault(p), StringComparer.OrdinalIgnoreCase);
                results.Add(new ManagementObject(selected));
            }
            return new ManagementObjectCollection(results);
        }

        public void Dispose() { }

        // Whole numbers come back as integers and arrays as arrays, like WMI's typed values.
        private static object? ToValue(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.TryGetInt64(out var l) ? l : value.TryGetUInt64(out var u) ? u : value.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Array => value.EnumerateArray().Select(ToValue).ToArray(),
            JsonValueKind.Null => null,
            _ => value.GetRawText()
        };
    }

    // SELECT * | properties FROM class [WHERE conditions with =, LIKE, IS NOT NULL, AND, OR, ( )].
    internal class WqlQuery
    {
        private static readonly Regex Token = new Regex(
            @"\G\s*(?:(?<str>'(?:\\.|[^'\\])*')|(?<num>-?\d+(?:\.\d+)?)|(?<word>\w+)|(?<sym>[*,()=]))\s*");

        private readonly List<(string Kind, string Text)> _tokens = new List<(string Kind, string Text)>();
        private int _position;

        public string ClassName { get; }
        public List<string>? Properties { get; }
        public Func<IDictionary<string, object?>, bool> Where { get; } = _ => true;

        public WqlQuery(string query)
        {
            query = query.Trim();
            for (var position = 0; position < query.Length;)
            {
                var match = Token.Match(query, position);
                if (!match.Success) throw new ManagementException("Invalid query");
                var kind = new[] { "str", "num", "word", "sym" }.First(k => match.Groups[k].Success);
                _tokens.Add((kind, match.Groups[kind].Value));
                position += match.Length;
            }

            Expect("SELECT");
            if (!Accept("*"))
            {
                Properties = new List<string> { Word() };
                while (Accept(",")) Properties.Add(Word());
            }
            Expect("FROM");
            ClassName = Word();
            if (Accept("WHERE")) Where = Or();
            if (_position != _tokens.Count) throw new ManagementException("Invalid query");
        }

        private Func<IDictionary<string, object?>, bool> Or()
        {
            var left = And();
            while (Accept("OR"))
            {
                var first = left;
                var second = And();
                left = p => first(p) || second(p);
            }
            return left;
        }

        private Func<IDictionary<string, object?>, bool> And()
        {
            var left = Condition();
            while (Accept("AND"))
            {
                var first = left;
                var second = Condition();
                left = p => first(p) && second(p);
            }
            return left;
        }

        private Func<IDictionary<string, object?>, bool> Condition()
        {
            if (Accept("("))
            {
                var inner = Or();
                Expect(")");
                return inner;
            }

            var name = Word();
            Func<IDictionary<string, object?>, object?> read = p => p.TryGetValue(name, out var value) ? value : null;
            if (Accept("IS"))
            {
                Expect("NOT");
                Expect("NULL");
                return p => read(p) != null;
            }
            if (Accept("LIKE"))
            {
                var pattern = new Regex("^" + string.Concat(Literal().Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()))) + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return p => read(p) is object value && pattern.IsMatch(value.ToString()!);
            }

            // Only =, LIKE and IS NOT NULL are handled, so <, >, <>, IS NULL and NOT, which WQL
            // has, end as Invalid query. LIKE also treats [ and ] as plain characters, where WQL
            // reads them as a set.
            Expect("=");
            if (Peek().Kind == "num")
            {
                var number = decimal.Parse(_tokens[_position++].Text, CultureInfo.InvariantCulture);
                return p => decimal.TryParse(Convert.ToString(read(p), CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value == number;
            }
            var text = Literal();
            return p => string.Equals(Convert.ToString(read(p), CultureInfo.InvariantCulture), text, StringComparison.OrdinalIgnoreCase);
        }

        // A quoted string, where \\ stands for one backslash and \' for a quote.
        private string Literal()
        {
            if (Peek().Kind != "str") throw new ManagementException("Invalid query");
            var text = _tokens[_position++].Text;
            return Regex.Replace(text.Substring(1, text.Length - 2), @"\\([\\'])", "$1");
        }

        private string Word()
        {
            if (Peek().Kind != "word") throw new ManagementException("Invalid query");
            return _tokens[_position++].Text;
        }

        private (string Kind, string Text) Peek() => _position < _tokens.Count ? _tokens[_position] : ("end", "");

        private bool Accept(string text)
        {
            if (Peek().Kind == "str" || !string.Equals(Peek().Text, text, StringComparison.OrdinalIgnoreCase)) return false;
            _position++;
            return true;
        }

        private void Expect(string text)
        {
            if (!Accept(text)) throw new ManagementException("Invalid query");
        }
    }
}
