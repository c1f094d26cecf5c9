/*
 * Row of the KeyValue SQLite table: composed key as primary key, UTF-8 JSON bytes, and UTC write
 * time.
 */
using System;
using SQLite;

namespace Bradano.RenreRix.Core.Cache.DataTransfer
{
    [Table("KeyValue")]
    internal class KeyValueDto
    {
        [PrimaryKey, NotNull]
        public string Key { get; set; }
        [NotNull]
        public byte[] Value { get; set; }
        [NotNull]
        public DateTimeOffset LastModified { get; set; }
    }
}
