namespace Bradano.RenreRix.Forms.Converters
{
    /// <summary>
    /// How ComparisonConverter compares the bound value.
    /// </summary>
    public enum ComparisonOperator
    {
        Equal,
        NotEqual,
        GreaterThan,
        LessThan,
        NullOrEmpty,
        NotNullOrEmpty,
    }
}
