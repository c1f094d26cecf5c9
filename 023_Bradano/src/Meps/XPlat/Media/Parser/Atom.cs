/*
 * Holds one node of a parsed atom tree: its name, type flags, total and payload sizes, an optional
 * payload and its children. Only code in this assembly builds it, adding children and payload
 * through internal members, so outside callers see it read-only.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Bradano.Meps.XPlat.Media.Parser
{
    public class Atom
    {
        private readonly List<Atom> _children = new List<Atom>();

        internal Atom(string name, AtomTypeFlags flags = AtomTypeFlags.Default, long size = 0, long dataSize = 0)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Flags = flags;
            Size = size;
            DataSize = dataSize;
        }

        public string Name { get; }
        public AtomTypeFlags Flags { get; }
        public long Size { get; }
        public byte[] Data { get; internal set; }
        public string DataString { get; internal set; }
        public long DataSize { get; }

        public IReadOnlyList<Atom> Children => _children;

        internal void AddChild(Atom atom)
        {
            _children.Add(atom);
        }

        /// <summary>
        /// Stores the raw bytes together with their UTF-8 decoding, which is the form the
        /// metadata-string and sample-type lookups search.
        /// </summary>
        internal void SetData(byte[] data)
        {
            Data = data;
            DataString = Encoding.UTF8.GetString(data);
        }
    }
}
