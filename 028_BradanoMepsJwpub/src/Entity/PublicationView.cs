using System.Collections.Generic;
using Bradano.Meps.Jwpub.Database;

namespace Bradano.Meps.Jwpub.Entity
{
    /// <summary>
    /// A node of the publication's table of contents; -1 stands for no parent and no default
    /// document.
    /// </summary>
    public sealed class PublicationViewItem
    {
        internal PublicationViewItem(Row row, IEnumerable<PublicationViewSchemaDataType> schemaDataTypes)
        {
            PublicationViewItemId = row.Int("PublicationViewItemId");
            ParentPublicationViewItemId = row.Int("ParentPublicationViewItemId");
            Title = row.Text("Title");
            DefaultDocumentId = row.Int("DefaultDocumentId");
            SchemaType = (PublicationViewSchemaType)row.Int("SchemaType");
            ChildTemplateSchemaType = row.Int("ChildTemplateSchemaType");
            SchemaDataTypes = schemaDataTypes;
        }

        public int PublicationViewItemId { get; }
        public int ParentPublicationViewItemId { get; }
        public string Title { get; }
        public int DefaultDocumentId { get; }
        public PublicationViewSchemaType SchemaType { get; }
        public int ChildTemplateSchemaType { get; }
        public IEnumerable<PublicationViewSchemaDataType> SchemaDataTypes { get; }
    }

    /// <summary>
    /// One kind of data that view items of a schema type hold.
    /// </summary>
    public sealed class PublicationViewSchema
    {
        internal PublicationViewSchema(Row row)
        {
            SchemaType = (PublicationViewSchemaType)row.Int("SchemaType");
            DataType = (PublicationViewSchemaDataType)row.Int("DataType");
        }

        public PublicationViewSchemaType SchemaType { get; }
        public PublicationViewSchemaDataType DataType { get; }
    }

    /// <summary>
    /// A multimedia item and the document it belongs to (none for items of the whole
    /// publication).
    /// </summary>
    public sealed class DocumentMultimedia
    {
        internal DocumentMultimedia(Document document, Multimedia multimedia)
        {
            Document = document;
            Multimedia = multimedia;
        }

        public Document Document { get; }
        public Multimedia Multimedia { get; }
    }
}
