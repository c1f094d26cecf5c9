namespace Bradano.RenreRix.Forms
{
    /// <summary>
    /// Validation's Requires checks called on the value itself.
    /// </summary>
    public static class RequiresExtensions
    {
        public static void RequiresNotNull<T>(this T value, string parameterName) where T : class =>
            Validation.Requires.NotNull(value, parameterName);
    }
}
