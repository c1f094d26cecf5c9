/*
 * Wraps raw integer and string identifiers in small read-only structs, so that a document id,
 * paragraph index, verse id, book number, track, language index and key symbol can't be swapped by
 * accident. Each struct compares, hashes and prints by its one Value. The conversions differ:
 * MepsDocumentId, BibleVerseId and MepsLanguageIndex turn into int implicitly, the rest need a
 * cast either way, and every conversion from a raw value is explicit.
 */
using System;

namespace Bradano.Meps.Jwpub.Entity
{
    public readonly struct MepsDocumentId : IEquatable<MepsDocumentId>
    {
        public MepsDocumentId(int value) => Value = value;

        public int Value { get; }

        public static implicit operator int(MepsDocumentId id) => id.Value;
        public static explicit operator MepsDocumentId(int value) => new MepsDocumentId(value);
        /// <summary>
        /// Only this struct defines == and !=; for the other structs, comparison goes through
        /// Equals.
        /// </summary>
        public static bool operator ==(MepsDocumentId left, MepsDocumentId right) => left.Value == right.Value;
        public static bool operator !=(MepsDocumentId left, MepsDocumentId right) => left.Value != right.Value;

        public bool Equals(MepsDocumentId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is MepsDocumentId other && Equals(other);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();
    }

    /// <summary>
    /// A paragraph's position in its document, counted from 1.
    /// </summary>
    public readonly struct ParagraphIndex : IEquatable<ParagraphIndex>
    {
        /// <summary>
        /// The constructor takes any int and does not check the counting from 1, so 0 or a negative
        /// value is kept as given.
        /// </summary>
        public ParagraphIndex(int value) => Value = value;

        public int Value { get; }

        public static explicit operator int(ParagraphIndex index) => index.Value;
        public static explicit operator ParagraphIndex(int value) => new ParagraphIndex(value);

        public bool Equals(ParagraphIndex other) => Value == other.Value;
        public override bool Equals(object obj) => obj is ParagraphIndex other && Equals(other);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();
    }

    /// <summary>
    /// A verse id of the MEPS unit's numbering for the publication's Bible edition.
    /// </summary>
    public readonly struct BibleVerseId : IEquatable<BibleVerseId>, IComparable<BibleVerseId>
    {
        public BibleVerseId(int value) => Value = value;

        public int Value { get; }

        public static implicit operator int(BibleVerseId id) => id.Value;
        public static explicit operator BibleVerseId(int value) => new BibleVerseId(value);

        public bool Equals(BibleVerseId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is BibleVerseId other && Equals(other);
        public override int GetHashCode() => Value;
        /// <summary>
        /// Orders by the raw number, so verse ids can be sorted and compared as ranges; no other
        /// identifier here is comparable.
        /// </summary>
        public int CompareTo(BibleVerseId other) => Value.CompareTo(other.Value);
        public override string ToString() => Value.ToString();
    }

    public readonly struct BibleBookNumber : IEquatable<BibleBookNumber>
    {
        public BibleBookNumber(int value) => Value = value;

        public int Value { get; }

        public static explicit operator int(BibleBookNumber number) => number.Value;
        public static explicit operator BibleBookNumber(int value) => new BibleBookNumber(value);

        public bool Equals(BibleBookNumber other) => Value == other.Value;
        public override bool Equals(object obj) => obj is BibleBookNumber other && Equals(other);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();
    }

    public readonly struct TrackNumber : IEquatable<TrackNumber>
    {
        public TrackNumber(int value) => Value = value;

        public int Value { get; }

        public static explicit operator int(TrackNumber track) => track.Value;
        public static explicit operator TrackNumber(int value) => new TrackNumber(value);

        public bool Equals(TrackNumber other) => Value == other.Value;
        public override bool Equals(object obj) => obj is TrackNumber other && Equals(other);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();
    }

    public readonly struct MepsLanguageIndex : IEquatable<MepsLanguageIndex>
    {
        public MepsLanguageIndex(int value) => Value = value;

        public int Value { get; }

        public static implicit operator int(MepsLanguageIndex index) => index.Value;
        /// <summary>
        /// The cast is unchecked by default, so a negative index wraps: -1 becomes 4294967295.
        /// </summary>
        public static explicit operator uint(MepsLanguageIndex index) => (uint)index.Value;
        public static explicit operator MepsLanguageIndex(int value) => new MepsLanguageIndex(value);

        public bool Equals(MepsLanguageIndex other) => Value == other.Value;
        public override bool Equals(object obj) => obj is MepsLanguageIndex other && Equals(other);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();
    }

    public readonly struct KeySymbol : IEquatable<KeySymbol>
    {
        /// <summary>
        /// A default KeySymbol holds a null Value; it then equals another null-valued symbol,
        /// hashes to 0 and prints as null.
        /// </summary>
        public KeySymbol(string value) => Value = value;

        public string Value { get; }

        public static implicit operator string(KeySymbol symbol) => symbol.Value;
        public static explicit operator KeySymbol(string value) => new KeySymbol(value);

        /// <summary>
        /// Uses string equality, which is ordinal and case-sensitive, so "ABC" and "abc" differ.
        /// </summary>
        public bool Equals(KeySymbol other) => Value == other.Value;
        public override bool Equals(object obj) => obj is KeySymbol other && Equals(other);
        public override int GetHashCode() => Value?.GetHashCode() ?? 0;
        public override string ToString() => Value;
    }
}
