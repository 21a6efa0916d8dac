/*
 * Distinguishes a product installation with the web component from one without.
 */
namespace ReadinessCheck.Models
{
    public enum ProductExtension
    {
        WithoutWeb,
        WithWeb
    }
}
