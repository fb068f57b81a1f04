/*
 * Defines an enumeration with exactly two region values, US and EU.
 */
namespace Core.Configuration.Enums
{
    public enum Regions
    {
        US,
        EU
    }
}
