/*
 * A mutable record for one non-folder library entry that implements ILibraryItem, with IsFolder
 * fixed to false and CreatedDate exposed through the interface as a nullable that always holds a
 * value.
 */
using System;

namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// A single (non-folder) item in a library.
    /// </summary>
    public class LibraryItem : ILibraryItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string Owner { get; set; }

        public DateTime CreatedDate { get; set; }

        public DateTime ModifiedDate { get; set; }

        public string Description { get; set; }

        public string CatalogId { get; set; }

        public string CatalogType { get; set; }

        /// <summary>
        /// These are explicit implementations: code holding an ILibraryItem sees them, while code
        /// holding a LibraryItem sees the public non-nullable CreatedDate.
        /// </summary>
        bool ILibraryItem.IsFolder => false;

        DateTime? ILibraryItem.CreatedDate => CreatedDate;

        public string ThumbnailPath { get; set; } = string.Empty;

        public LibraryItem(
            string id,
            string name,
            string type,
            string owner,
            DateTime createdDate,
            string description,
            string catalogId = null,
            string catalogType = null)
        {
            // In this overload ModifiedDate starts equal to createdDate. Null catalog id and type
            // become empty strings, and other strings are stored as passed, null included.
            Id = id;
            Name = name;
            Type = type;
            Owner = owner;
            CreatedDate = createdDate;
            ModifiedDate = createdDate;
            Description = description;
            CatalogId = catalogId ?? "";
            CatalogType = catalogType ?? "";
        }

        public LibraryItem(
            string id,
            string name,
            string type,
            string owner,
            DateTime createdDate,
            DateTime modifiedDate,
            string description,
            string catalogId,
            string catalogType)
        {
            // Same as the overload above but with an explicit modified date, and catalogId and
            // catalogType have no defaults here.
            Id = id;
            Name = name;
            Type = type;
            Owner = owner;
            CreatedDate = createdDate;
            ModifiedDate = modifiedDate;
            Description = description;
            CatalogId = catalogId ?? "";
            CatalogType = catalogType ?? "";
        }
    }
}
