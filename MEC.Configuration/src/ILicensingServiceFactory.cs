using MailEssentials.Utilities;
namespace MEC.Configuration
{
    public interface ILicensingServiceFactory
    {
        /// <summary>
        /// Builds a licensing service from a product id and license key.
        /// </summary>
        ILicensingService GetLicenseService(int productId, string licenseKey);
    }
}
