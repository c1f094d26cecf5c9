/*
 * Nullable image URLs in three shapes (wide, extra wide and square), each with a plain and a
 * full-size variant.
 */
namespace Bradano.Meps.Mediator.Entity
{
    public interface IImages
    {
        string? WideImageUrl { get; }
        string? WideFullSizeImageUrl { get; }
        string? ExtraWideImageUrl { get; }
        string? ExtraWideFullSizeImageUrl { get; }
        string? SquareImageUrl { get; }
        string? SquareFullSizeImageUrl { get; }
    }
}
