// Stand-in for the System.Management package (WMI, which this machine lacks): reads the WQL the callers send
// (SELECT props FROM class [WITHIN n] [WHERE conditions with = LIKE ISA, joined by OR] [GROUP WITHIN n]).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management;

internal class WqlQuery
{
    private static readonly Regex Tokens = new Regex(@"\s*('(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*""|[=,*]|[\w.]+)");
    private readonly List<string> _tokens;
    private int _position;
    private Func<ManagementBaseObject, bool> _where = o => true;

    public List<string> Properties { get; private set; }

    public string ClassName { get; private set; }

    public bool Grouped { get; private set; }

    private WqlQuery(string text)
    {
        _tokens = Tokens.Matches(text).Select(m => m.Groups[1].Value).ToList();
    }

    public static WqlQuery Parse(string text)
    {
        var query = new WqlQuery(text);
        query.Expect("SELECT");
        var properties = new List<string>();
        do
            properties.Add(query.Next());
        while (query.Accept(","));
        query.Properties = properties.Contains("*") ? null : properties;
        query.Expect("FROM");
        query.ClassName = query.Next();
        while (query._position < query._tokens.Count)
        {
            if (query.Accept("WITHIN"))
                query.Next();
            else if (query.Accept("WHERE"))
                query._where = query.Or();
            else if (query.Accept("GROUP"))
            {
                query.Expect("WITHIN");
                query.Next();
                query.Grouped = true;
            }
            else
                throw new ManagementException($"Invalid query near '{query.Next()}'");
        }

        return query;
    }

    public bool Matches(ManagementBaseObject instance) => _where(instance);

    /// <summary>The instance with only the selected properties, as WMI returns it.</summary>
    public ManagementObject Select(string className, IDictionary<string, object> properties) =>
        new ManagementObject(className, Properties == null ? properties : properties.Where(p => Properties.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(p => p.Key, p => p.Value));

    private Func<ManagementBaseObject, bool> Or()
    {
        var left = Condition();
        while (Accept("OR"))
        {
            var l = left;
            var r = Condition();
            left = o => l(o) || r(o);
        }

        return left;
    }

    private Func<ManagementBaseObject, bool> Condition()
    {
        var property = Next();
        var op = Next().ToUpperInvariant();
        var literal = Literal(Next());
        Func<object, bool> test = op switch
        {
            "=" => v => Text(v) != null && string.Equals(Text(v), literal, StringComparison.OrdinalIgnoreCase),
            "LIKE" => Like(literal),
            "ISA" => v => v is ManagementBaseObject o && string.Equals(o.ClassName, literal, StringComparison.OrdinalIgnoreCase),
            _ => throw new ManagementException($"Unsupported operator '{op}'")
        };
        return o => test(Value(o, property));
    }

    private static Func<object, bool> Like(string pattern)
    {
        var regex = new StringBuilder("^");
        foreach (var c in pattern)
            regex.Append(c switch { '%' => ".*", '_' => ".", _ => Regex.Escape(c.ToString()) });
        var like = new Regex(regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return v => Text(v) is { } text && like.IsMatch(text);
    }

    private static object Value(ManagementBaseObject instance, string path)
    {
        object value = instance;
        foreach (var name in path.Split('.'))
            value = value is ManagementBaseObject o && o.HasProperty(name) ? o[name] : null;
        return value;
    }

    private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

    private static string Literal(string token) =>
        token.Length > 1 && (token[0] == '\'' || token[0] == '"') ? Regex.Replace(token.Substring(1, token.Length - 2), @"\\(.)", "$1") : token;

    private string Next() => _position < _tokens.Count ? _tokens[_position++] : throw new ManagementException("Unexpected end of query");

    private bool Accept(string keyword)
    {
        if (_position >= _tokens.Count || !string.Equals(_tokens[_position], keyword, StringComparison.OrdinalIgnoreCase))
            return false;
        _position++;
        return true;
    }

    private void Expect(string keyword)
    {
        if (!Accept(keyword))
            throw new ManagementException($"Invalid query: '{keyword}' expected");
    }
}
