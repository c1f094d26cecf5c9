/*
 * Names two variations, Edition and Specialty, implicitly numbered 0 and 1.
 */
namespace Bradano.RenreRix.Services.PubMedia
{
    public enum Variation
    {
        Edition,
        Specialty
    }
}
