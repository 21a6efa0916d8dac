/*
 * The ways the tool can run: silent, with a GUI, or headless.
 */
namespace ReadinessCheck.Models
{
    public enum RunMode
    {
        Silent,
        Gui,
        Headless
    }
}
