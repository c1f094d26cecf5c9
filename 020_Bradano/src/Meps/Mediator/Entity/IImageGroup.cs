/*
 * Five image URI strings, one per size from extra small to extra large.
 */
namespace Bradano.Meps.Mediator.Entity
{
    public interface IImageGroup
    {
        string ExtraLargeImageUri { get; }
        string ExtraSmallImageUri { get; }
        string LargeImageUri { get; }
        string MediumImageUri { get; }
        string SmallImageUri { get; }
    }
}
