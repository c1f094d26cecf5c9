/*
 * Parses a stream of size-prefixed, big-endian atoms into a tree of Atom objects. ReadAtom decodes
 * one header and tags it with flags from a fixed name table. ParseAtoms then recurses into
 * containers, reads the payloads of data atoms and seeks past everything else. All reads advance
 * one shared stream position, so atoms are handled strictly in file order. The public ParseAtoms
 * runs this parse once through a Lazy and caches the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Bradano.Meps.XPlat.Media.Parser
{
    public class AtomReader
    {
        /// <summary>
        /// Code page 28591 (ISO-8859-1) maps every byte to one character, so names with bytes above
        /// 0x7F, such as ©nam, match the table keys.
        /// </summary>
        private static readonly Encoding ASCII8Encoding = Encoding.GetEncoding(28591);
        
        /// <summary>
        /// Names absent from this table get Default flags and their payload is skipped.
        /// </summary>
        private static readonly Dictionary<string, AtomTypeFlags> Types = new Dictionary<string, AtomTypeFlags>
        {
            {"ftyp", AtomTypeFlags.Default},
            {"moov", AtomTypeFlags.Container},
            {"mvhd", AtomTypeFlags.Data},
            {"trak", AtomTypeFlags.Container},
            {"tkhd", AtomTypeFlags.Data},
            {"mdia", AtomTypeFlags.Container},
            {"minf", AtomTypeFlags.Container},
            {"stbl", AtomTypeFlags.Container},
            {"stsd", AtomTypeFlags.Data},
            {"udta", AtomTypeFlags.Container},
            {"©nam", AtomTypeFlags.Container},
            {"જpy", AtomTypeFlags.Container},
            {"meta", AtomTypeFlags.Container | AtomTypeFlags.SkipInitialBytes},
            {"ilst", AtomTypeFlags.Container},
            {"data", AtomTypeFlags.Data},
            {"mdat", AtomTypeFlags.Default},
        };
        
        private readonly Stream _stream;
        private readonly byte[] _buffer = new byte[8];

        private readonly Lazy<IReadOnlyList<Atom>> _parsedAtoms;
        private Atom _currentAtom;

        public AtomReader(Stream stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            // Parses from the stream's current position with no size limit. ToList drives the
            // iterator to the end, so the tree is complete before it is returned.
            _parsedAtoms = new Lazy<IReadOnlyList<Atom>>(() => ParseAtoms(-1).ToList());
        }

        public IReadOnlyList<Atom> ParseAtoms()
        {
            return _parsedAtoms.Value;
        }
        
        /// <summary>
        /// A negative size reads until ReadAtom returns null; otherwise the loop stops once the
        /// summed sizes of sibling atoms reach size. A parent is yielded before its children are
        /// read, which works because every caller enumerates to the end.
        /// </summary>
        private IEnumerable<Atom> ParseAtoms(long size)
        {
            var bytesRead = 0L;
            var diveIntoMoov = false;
            
            Atom atom;
            while (size < 0 || bytesRead < size)
            {
                _currentAtom = atom = ReadAtom();
                // Once one moov has been fully parsed, a later moov stops this level.
                if (atom == null || (diveIntoMoov && atom.Name == "moov"))
                {
                    break;
                }

                // Counts the full size, header included: a parent with a 100-byte payload holding
                // atoms of 40 and 60 bytes ends after those two.
                bytesRead += atom.Size;
                
                yield return atom;

                if (atom.Flags.HasFlag(AtomTypeFlags.Container))
                {
                    var atomSize = atom.DataSize;

                    // meta has four extra bytes before its children, so they are skipped and taken
                    // off the size the child loop consumes.
                    if (atom.Flags.HasFlag(AtomTypeFlags.SkipInitialBytes))
                    {
                        atomSize -= 4; // Skip 0s
                        Skip(4);
                    }
                    
                    foreach (var child in ParseAtoms(atomSize))
                    {
                        atom.AddChild(child);
                    }

                    if (atom.Name == "moov")
                    {
                        diveIntoMoov = true;
                    }
                }
                else if (atom.Flags.HasFlag(AtomTypeFlags.Data))
                {
                    // If no bytes come back, Data stays null.
                    var atomSize = (int)GetReadableSize(atom.DataSize);
                    if (TryReadBytes(atomSize, out var data) > 0)
                    {
                        atom.SetData(data);
                    }
                }
                else
                {
                    SkipCurrentAtom();
                }
            }
        }

        private Atom ReadAtom()
        {
            if (!TryReadUint(out uint atomSize))
            {
                return null;
            }

            long size;
            if (atomSize == 0)
            {
                // size == 0 implies the atom extends to end of file; calculate its length from stream
                
                var computedAtomSize = _stream.Length - _stream.Position + 4;
                // The added 4 is the size field already consumed: with a length of 1000 and a
                // position of 504, an atom starting at 500 gets size 500.
                if (computedAtomSize <= 0)
                {
                    throw new Exception(
                        $"Error reading atom: Found invalid calculated size of {computedAtomSize} bytes for implicitly sized atom.");
                }

                atomSize = (uint)computedAtomSize;
            }

            // Sizes 2 to 7 cannot hold the 8-byte header and end this level; a size of 1 means a
            // 64-bit size follows the name.
            if (atomSize != 1 && atomSize < 8)
            {
                return null;
            }
            
            size = atomSize;
            
            var dataSize = size - 8;
            var name = ReadAsciiStr(4);
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            
            // The 64-bit form makes the header 16 bytes long; values under 16 or above
            // long.MaxValue are rejected.
            if (atomSize == 1)
            {
                if (!TryReadUlong(out ulong size64))
                {
                    return null;
                }

                if (size64 < 16 || size64 > long.MaxValue)
                {
                    return null;
                }

                size = (long)size64;
                dataSize = size - 16;
            }

            var flags = AtomTypeFlags.Default;
            if (Types.TryGetValue(name, out var type))
            {
                flags = type;
            }
            
            return new Atom(name, flags, size, dataSize);
        }

        private void SkipCurrentAtom()
        {
            Skip(_currentAtom.DataSize);
        }

        private long GetReadableSize(long size)
        {
            // Clamps to the bytes left on a seekable stream and trusts the declared size
            // otherwise, keeping the result within 0 and int.MaxValue; a 5000-byte payload with
            // 1200 bytes left reads 1200.
            var available = _stream.CanSeek ? Math.Max(0L, _stream.Length - _stream.Position) : size;
            return Math.Max(0L, Math.Min(Math.Min(size, available), int.MaxValue));
        }

        private bool TryReadUint(out uint value)
        {
            var num = _stream.Read(_buffer, 0, 4);

            value = 0;
            if (num < 4)
            {
                return false;
            }

            Array.Reverse(_buffer, 0, 4);
            value = BitConverter.ToUInt32(_buffer, 0);

            return true;
        }

        private bool TryReadUlong(out ulong value)
        {
            var num = _stream.Read(_buffer, 0, _buffer.Length);

            value = 0;
            if (num < 8)
            {
                return false;
            }

            Array.Reverse(_buffer);
            value = BitConverter.ToUInt64(_buffer, 0);

            return true;
        }

        private int TryReadBytes(int size, out byte[] bytes)
        {
            var buffer = new byte[size];
            var result = _stream.Read(buffer, 0, size);
            bytes = buffer;
            return result;
        }

        private string ReadAsciiStr(int size)
        {
            // Decodes only the bytes actually read, so at the end of the stream this is empty and
            // ReadAtom stops.
            var out_size = TryReadBytes(size, out var buffer);
            return ASCII8Encoding.GetString(buffer, 0, out_size);
        }

        private void Skip(long size)
        {
            _stream.Seek(size, SeekOrigin.Current);
        }
    }
}
