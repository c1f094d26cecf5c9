/*
 * Checks a stream's signature for a named asset and returns true when it is valid.
 */
using System.IO;

namespace Bradano.Meps.Mediator.Entity
{
    public interface ISignatureValidator
    {
        bool IsSignatureValid(Stream stream, string assetName);
    }
}
