/*
 * Declares a contract for switching end-user elevation on or off and for handling its logo image,
 * icon and company name.
 */
namespace Core.Configuration
{
    public interface IEndUserElevationConfiguration
    {
        bool IsEndUserElevationEnabled();

        void SetEndUserElevationConfig(bool enabled);
        void ProcessImage(string imageName);
        void ProcessIcon(string iconName);
        void ProcessCompanyName(string companyName);
        string GetLogoPath();
        string GetIconPath();
        string GetCompanyName();
    }
}
