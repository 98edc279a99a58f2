// Stand-in for KSP's ConfigNode: it really reads and writes the game's cfg text, nodes written as
// NAME { key = value ... } with braces on their own lines or not, and // comments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public sealed class ConfigNode {
    public sealed class Value {
        public string name, value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "root") { this.name = name; }

    public string GetValue(string key) {
        var found = values.Find(v => v.name == key);
        return found == null ? null : found.value;
    }
    public ConfigNode GetNode(string key) { return nodes.Find(n => n.name == key); }
    public ConfigNode[] GetNodes(string key) { return nodes.FindAll(n => n.name == key).ToArray(); }
    public void AddValue(string key, string value) { values.Add(new Value(key, value)); }
    public ConfigNode AddNode(string key) {
        var node = new ConfigNode(key);
        nodes.Add(node);
        return node;
    }

    /// <summary>
    /// Returns the file's top level as the children and values of a root node, or null when the
    /// file is missing or its braces don't balance.
    /// </summary>
    public static ConfigNode Load(string path) {
        if (!File.Exists(path)) return null;
        var open = new Stack<ConfigNode>();
        open.Push(new ConfigNode());
        string pendingName = null;
        foreach (var rawLine in File.ReadAllLines(path)) {
            int comment = rawLine.IndexOf("//", StringComparison.Ordinal);
            string line = comment >= 0 ? rawLine.Substring(0, comment) : rawLine;
            int start = 0;
            for (int i = 0; i <= line.Length; i++) {
                if (i < line.Length && line[i] != '{' && line[i] != '}') continue;
                string text = line.Substring(start, i - start).Trim();
                start = i + 1;
                int equals = text.IndexOf('=');
                if (equals >= 0) open.Peek().AddValue(text.Substring(0, equals).Trim(), text.Substring(equals + 1).Trim());
                else if (text.Length > 0) pendingName = text;
                if (i == line.Length) break;
                if (line[i] == '{') { open.Push(open.Peek().AddNode(pendingName ?? "")); pendingName = null; }
                else if (open.Count == 1) return null;
                else open.Pop();
            }
        }
        return open.Count == 1 ? open.Pop() : null;
    }

    public bool Save(string path) {
        var text = new StringBuilder();
        Write(text, "");
        try { File.WriteAllText(path, text.ToString()); return true; }
        catch (IOException) { return false; }
    }

    void Write(StringBuilder text, string indent) {
        foreach (var v in values) text.Append(indent).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (var n in nodes) {
            text.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n");
            n.Write(text, indent + "\t");
            text.Append(indent).Append("}\n");
        }
    }
}
