/*
 * Keeps a static registry of publication types, each with its MEPS id and English name. Types can
 * be looked up by id or by name, and two types are equal when their ids are equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bradano.RenreRix.Meps.Unit
{
    /// <summary>
    /// A publication type: its MEPS id and its English name.
    /// </summary>
    public sealed class PublicationType : IEquatable<PublicationType>
    {
        /// <summary>
        /// This must be declared above Bible. Static field initializers run in textual order, so
        /// Add would otherwise find Known still null.
        /// </summary>
        private static readonly List<PublicationType> Known = new List<PublicationType>();

        public static readonly PublicationType Bible = Add(1, "Bible");

        /// <summary>
        /// The static constructor body runs after the field initializers, so Bible is already first
        /// in Known when the rest are added.
        /// </summary>
        static PublicationType()
        {
            foreach (var (value, name) in new[]
            {
                (0, "Unspecified"), (2, "Book"), (3, "Brochure"), (4, "Booklet"), (5, "Calendar"), (6, "Index"), (7, "Kingdom Ministry"),
                (8, "Talk"), (9, "Tour Item"), (10, "Tract"), (11, "Video"), (12, "Form"), (13, "Awake!"), (14, "Magazine"),
                (15, "Audio"), (16, "Letter"), (17, "Manual/Guidelines"), (18, "Information Packet"), (20, "Curriculum"), (22, "Web"),
                (30, "Meeting Workbook"), (31, "Program"), (32, "Broadcast Program"),
            })
            {
                Add(value, name);
            }
        }

        private PublicationType(int value, string name)
        {
            Value = value;
            Name = name;
        }

        public int Value { get; }

        public string Name { get; }

        /// <summary>
        /// A value with no known name gets its number as its name.
        /// </summary>
        public static PublicationType FromValue(int value) =>
            Known.FirstOrDefault(type => type.Value == value) ?? new PublicationType(value, value.ToString());

        /// <summary>
        /// Null for a name that is no known type's.
        /// </summary>
        public static PublicationType FromString(string name) =>
            Known.FirstOrDefault(type => string.Equals(type.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Only Value is compared. An unknown id passed twice to FromValue gives two separate
        /// objects that are still equal.
        /// </summary>
        public bool Equals(PublicationType other) => other is { } && other.Value == Value;

        public override bool Equals(object obj) => Equals(obj as PublicationType);

        /// <summary>
        /// The hash is the id itself, which keeps it consistent with Equals.
        /// </summary>
        public override int GetHashCode() => Value;

        public override string ToString() => Name;

        private static PublicationType Add(int value, string name)
        {
            var type = new PublicationType(value, name);
            Known.Add(type);
            return type;
        }
    }
}
