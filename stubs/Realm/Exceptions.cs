// Stand-in for the Realm .NET exception types (package Realm), written from this app's callers.
using System;

namespace Realms.Exceptions
{
    public class RealmException : Exception
    {
        public RealmException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>The realm file cannot be created, read or parsed.</summary>
    public class RealmFileAccessErrorException : RealmException
    {
        public RealmFileAccessErrorException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>The stored schema differs from the classes and the file may not be deleted.</summary>
    public class RealmMigrationNeededException : RealmException
    {
        public RealmMigrationNeededException(string message) : base(message)
        {
        }
    }

    /// <summary>Add with update: false met an object of the same type and primary key.</summary>
    public class RealmDuplicatePrimaryKeyValueException : RealmException
    {
        public RealmDuplicatePrimaryKeyValueException(string message) : base(message)
        {
        }
    }

    /// <summary>Add or Remove outside Write, or Write inside Write.</summary>
    public class RealmInvalidTransactionException : RealmException
    {
        public RealmInvalidTransactionException(string message) : base(message)
        {
        }
    }
}
