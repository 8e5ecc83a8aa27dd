/*
 * Holds one parsed configuration node as ordered key/value strings and child nodes; Get returns
 * the first value whose key matches ignoring case, or null.
 */
using System;
using System.Collections.Generic;

namespace KerbinFauna.Logic
{
    /// A KSP configuration node: values and subnodes, values as strings
    public sealed class CfgNode
    {
        public readonly List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();
        public readonly List<CfgNode> Nodes = new List<CfgNode>();
        public string Name = "";
        public string Source = "";  // where it came from, for messages

        /// <summary>
        /// Keys may repeat; only the first match comes back, so later duplicates are reachable only
        /// through Values.
        /// </summary>
        public string Get(string key)
        {
            foreach (var kv in Values)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

    }
}
