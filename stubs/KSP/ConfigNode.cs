// Stand-in for the game's ConfigNode: a reader and writer of .cfg text (values, nested nodes,
// // comments, and nodes written on one line).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

public class ConfigNode
{
    public string name;
    public class Value { public string name, value; }
    internal readonly List<Value> values = new List<Value>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    public void AddValue(string name, object value) =>
        values.Add(new Value { name = name, value = Convert.ToString(value, CultureInfo.InvariantCulture) });
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public bool HasValue(string name) => values.Exists(v => v.name == name);
    public string GetValue(string name) => values.Find(v => v.name == name)?.value;
    public ConfigNode GetNode(string name) => nodes.Find(n => n.name == name);
    public ConfigNode[] GetNodes(string name) => nodes.FindAll(n => n.name == name).ToArray();
    public ConfigNode[] GetNodes() => nodes.ToArray();

    public bool TryGetValue(string name, ref float value)
    {
        if (!float.TryParse(GetValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return false;
        value = f;
        return true;
    }
    public bool TryGetValue(string name, ref bool value)
    {
        if (!bool.TryParse(GetValue(name), out bool b)) return false;
        value = b;
        return true;
    }
    public bool TryGetValue(string name, ref string value)
    {
        if (!HasValue(name)) return false;
        value = GetValue(name);
        return true;
    }

    /// <summary>The file's top-level values and nodes under a nameless node, or null when there is no file.</summary>
    public static ConfigNode Load(string path) => File.Exists(path) ? Read(File.ReadAllText(path)) : null;

    /// <summary>Text holding a single node, as ToString writes one, gives that node; other text gives a nameless node holding it all.</summary>
    public static ConfigNode Parse(string text)
    {
        ConfigNode root = Read(text);
        return root.values.Count == 0 && root.nodes.Count == 1 ? root.nodes[0] : root;
    }

    /// <summary>Writes this node's values and nodes, under a comment line.</summary>
    public bool Save(string path, string header)
    {
        File.WriteAllText(path, "// " + header + "\n\n" + Body(0));
        return true;
    }

    public override string ToString() => name.Length == 0 ? Body(0) : name + "\n{\n" + Body(1) + "}\n";

    string Body(int depth)
    {
        var sb = new StringBuilder();
        string indent = new string('\t', depth);
        foreach (Value v in values) sb.Append(indent).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes)
            sb.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n").Append(n.Body(depth + 1)).Append(indent).Append("}\n");
        return sb.ToString();
    }

    static ConfigNode Read(string text)
    {
        var root = new ConfigNode();
        var open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = null; // a node name waiting for its '{'
        var buf = new StringBuilder();
        foreach (string raw in text.Split('\n'))
        {
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            string line = comment >= 0 ? raw.Substring(0, comment) : raw;
            foreach (char c in line)
            {
                if (c == '{')
                {
                    string named = buf.ToString().Trim();
                    buf.Clear();
                    open.Push(open.Peek().AddNode(new ConfigNode(named.Length > 0 ? named : pending ?? "")));
                    pending = null;
                }
                else if (c == '}')
                {
                    Flush(open.Peek(), buf);
                    if (open.Count > 1) open.Pop();
                    pending = null;
                }
                else buf.Append(c);
            }
            pending = Flush(open.Peek(), buf) ?? pending;
        }
        return root;
    }

    // A "key = value" line becomes a value (split at the first '='); other text is returned as a node name.
    static string Flush(ConfigNode node, StringBuilder buf)
    {
        string s = buf.ToString().Trim();
        buf.Clear();
        int eq = s.IndexOf('=');
        if (eq < 0) return s.Length > 0 ? s : null;
        node.AddValue(s.Substring(0, eq).Trim(), s.Substring(eq + 1).Trim());
        return null;
    }
}
