// Stand-in for the game's ConfigNode and GameDatabase, written for this project from what src/
// calls; not the game's code. It really reads and writes the game's config text format: named
// nodes in braces, "key = value" lines and "//" comments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// Parses config text line by line, keeping values and child nodes in the order they appear. Braces
/// can share a line with a name, and a "//" cuts off the rest of the line. Load returns a node
/// named root whose children are the file's top-level nodes. GameDatabase.LoadDirectory reads every
/// .cfg file in ordinal path order. It files each top-level node under its type, with a url made
/// from the relative path without ".cfg" plus the node's name value, or the node's own name when it
/// has none.
/// </summary>
public class ConfigNode
{
    public class Value
    {
        public string name, value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public class ValueList : IEnumerable<Value>
    {
        internal readonly List<Value> list = new List<Value>();
        public int Count => list.Count;
        public Value this[int i] => list[i];
        public IEnumerator<Value> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }

    public class ConfigNodeList : IEnumerable<ConfigNode>
    {
        internal readonly List<ConfigNode> list = new List<ConfigNode>();
        public int Count => list.Count;
        public ConfigNode this[int i] => list[i];
        public IEnumerator<ConfigNode> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }

    public string name = "";
    public string id = "";
    public readonly ValueList values = new ValueList();
    public readonly ConfigNodeList nodes = new ConfigNodeList();

    public ConfigNode() { }
    public ConfigNode(string name) { this.name = name; }

    public bool HasValue(string key) => values.list.Any(v => v.name == key);
    public bool HasNode(string key) => nodes.list.Any(n => n.name == key);
    public string GetValue(string key) => values.list.FirstOrDefault(v => v.name == key)?.value;
    public string[] GetValues(string key) => values.list.Where(v => v.name == key).Select(v => v.value).ToArray();
    public ConfigNode GetNode(string key) => nodes.list.FirstOrDefault(n => n.name == key);
    public ConfigNode[] GetNodes(string key) => nodes.list.Where(n => n.name == key).ToArray();
    public ConfigNode[] GetNodes() => nodes.list.ToArray();
    public int CountValues => values.Count;
    public int CountNodes => nodes.Count;

    public void AddValue(string key, object value) => values.list.Add(new Value(key, Format(value)));
    public ConfigNode AddNode(string key) { var n = new ConfigNode(key); nodes.list.Add(n); return n; }
    public ConfigNode AddNode(ConfigNode n) { nodes.list.Add(n); return n; }
    public ConfigNode AddNode(string key, ConfigNode n) { n.name = key; nodes.list.Add(n); return n; }
    public bool SetValue(string key, object value, bool createIfNotFound = false)
    {
        Value v = values.list.FirstOrDefault(x => x.name == key);
        if (v != null) { v.value = Format(value); return true; }
        if (createIfNotFound) { AddValue(key, value); return true; }
        return false;
    }
    public void RemoveValue(string key) => values.list.RemoveAll(v => v.name == key);
    public void RemoveValues(string key) => RemoveValue(key);
    public void RemoveNode(string key) { ConfigNode n = GetNode(key); if (n != null) nodes.list.Remove(n); }
    public void RemoveNodes(string key) => nodes.list.RemoveAll(n => n.name == key);
    public void ClearData() { values.list.Clear(); nodes.list.Clear(); }

    public ConfigNode CreateCopy()
    {
        var c = new ConfigNode(name) { id = id };
        foreach (Value v in values) c.values.list.Add(new Value(v.name, v.value));
        foreach (ConfigNode n in nodes) c.nodes.list.Add(n.CreateCopy());
        return c;
    }

    static string Format(object value) => value switch
    {
        null => "",
        bool b => b ? "True" : "False",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    /// <summary>Reads a config file: the returned node holds the file's top-level values and nodes.</summary>
    public static ConfigNode Load(string path) => File.Exists(path) ? Parse(File.ReadAllText(path)) : null;

    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pendingName = null;
        foreach (string rawLine in text.Replace("\r", "").Split('\n'))
        {
            string line = rawLine;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            // Braces may share a line with a name or a value: split the line around them.
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                char ch = i < line.Length ? line[i] : '\n';
                if (ch != '{' && ch != '}' && ch != '\n') continue;
                string piece = line.Substring(start, i - start).Trim();
                start = i + 1;
                if (piece.Length > 0)
                {
                    int eq = piece.IndexOf('=');
                    if (eq >= 0) { stack.Peek().AddValue(piece.Substring(0, eq).Trim(), piece.Substring(eq + 1).Trim()); pendingName = null; }
                    else pendingName = piece;
                }
                if (ch == '{') { stack.Push(stack.Peek().AddNode(pendingName ?? "")); pendingName = null; }
                else if (ch == '}' && stack.Count > 1) stack.Pop();
            }
        }
        return root;
    }

    /// <summary>Writes the node's contents (not its own name) in the game's text format.</summary>
    public bool Save(string path)
    {
        File.WriteAllText(path, ToString());
        return true;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        WriteBody(sb, 0);
        return sb.ToString();
    }

    void WriteBody(StringBuilder sb, int depth)
    {
        string pad = new string('\t', depth);
        foreach (Value v in values) sb.Append(pad).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            sb.Append(pad).Append(n.name).Append('\n').Append(pad).Append("{\n");
            n.WriteBody(sb, depth + 1);
            sb.Append(pad).Append("}\n");
        }
    }

    /// <summary>"r, g, b[, a]" with parts 0..1.</summary>
    public static Color ParseColor(string s)
    {
        float[] p = (s ?? "").Split(',').Select(x => float.TryParse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f).ToArray();
        return new Color(p.Length > 0 ? p[0] : 0, p.Length > 1 ? p[1] : 0, p.Length > 2 ? p[2] : 0, p.Length > 3 ? p[3] : 1);
    }
}

/// <summary>The game's database of loaded config files: LoadDirectory is how the stand-in host fills it.</summary>
public class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();
    public readonly List<UrlDir.UrlConfig> root = new List<UrlDir.UrlConfig>();
    /// <summary>No models are loaded here: every lookup finds nothing.</summary>
    public GameObject GetModelPrefab(string url) => null;

    /// <summary>Reads every .cfg file under a GameData folder.</summary>
    public void LoadDirectory(string gameData)
    {
        foreach (string file in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            string rel = Path.GetRelativePath(gameData, file).Replace('\\', '/');
            foreach (ConfigNode n in ConfigNode.Load(file).nodes)
                root.Add(new UrlDir.UrlConfig { type = n.name, url = rel.Substring(0, rel.Length - 4) + "/" + (n.GetValue("name") ?? n.name), config = n });
        }
    }

    public ConfigNode[] GetConfigNodes(string type) => root.Where(u => u.type == type).Select(u => u.config).ToArray();
    public UrlDir.UrlConfig[] GetConfigs(string type) => root.Where(u => u.type == type).ToArray();
}

public class UrlDir
{
    public class UrlConfig
    {
        public string type, url;
        public ConfigNode config;
    }
}
