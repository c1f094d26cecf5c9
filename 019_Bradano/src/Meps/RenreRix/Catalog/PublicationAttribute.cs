/*
 * Immutable pairing of a name with a numeric id, both set at construction.
 */
namespace Bradano.Meps.RenreRix.Catalog
{
    public sealed class PublicationAttribute
    {
        public PublicationAttribute(string name, int id)
        {
            Name = name;
            Id = id;
        }

        public string Name { get; }

        public int Id { get; }
    }
}
