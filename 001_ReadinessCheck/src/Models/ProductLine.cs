namespace ReadinessCheck.Models
{
    /// <summary>
    /// Represents the product line of the application.
    /// </summary>
    public enum ProductLine
    {
        Mcc,
        Mct
    }
}
