/*
 * Exception type carrying a caller-supplied message that only code in its own assembly can
 * construct.
 */
using System;
using Bradano.Meps.Mediator.Data;
using Bradano.Meps.Mediator.DataSdk;
using Bradano.Meps.Mediator.Entity;

namespace Bradano.Meps.Mediator.RemoteStore
{
    public sealed class IncompleteDataException : Exception
    {
        internal IncompleteDataException(string message) : base(message)
        {
        }

    }
}
