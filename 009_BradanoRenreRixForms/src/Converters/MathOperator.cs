namespace Bradano.RenreRix.Forms.Converters
{
    /// <summary>
    /// What MathConverter does with the bound value and its operand.
    /// </summary>
    public enum MathOperator
    {
        Add,
        Subtract,
    }
}
