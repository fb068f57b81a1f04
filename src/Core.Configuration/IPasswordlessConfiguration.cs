/*
 * Declares a contract to query or toggle passwordless sign-in and set its logo image.
 */
namespace Core.Configuration
{
    public interface IPasswordlessConfiguration
    {
        bool IsPasswordlessEnabled();
        void SetPasswordlessConfig(bool enabled);
        void ProcessImage(string imageName);
    }
}
