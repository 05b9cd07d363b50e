using MailEssentials.Utilities;

namespace MEC.Configuration
{
    /// <summary>
    /// Factory for getting the license service object based on licensing execute info
    /// </summary>
    public class LicensingServiceFactory : ILicensingServiceFactory
    {
        /// <summary>
        /// Get the licensing service object
        /// </summary>
        /// <param name="productId">product id</param>
        /// <param name="licenseKey">license key</param>
        /// <returns>Used to get licensing check out obejct</returns>
        public ILicensingService GetLicenseService(int productId, string licenseKey)
        {
            // A new service is built on every call, and Execute runs before it is returned, so
            // callers get one already run for productId and licenseKey.
            ILicensingService ls = new LicensingService();
            ls.Execute(productId, licenseKey);
            return ls;
        }
    }
}
