using System;
using MEC.ConfigurationServices;
using LANDETRO.Common.AutoUpdate.Base;
using MailEssentials.Utilities;
using MEC.Configuration.Base;


namespace MEC.Configuration.Model
{
    public class GetUpdateModel
    {
        /// <summary>
        /// Only the two service references are checked for null; the flags and default values are
        /// stored as given.
        /// </summary>
        public GetUpdateModel (ConfigurationService configurationService, ILicensingService licensingService, bool isLicenced, UpdateStatusMessage defaultStatus, LicensingStatus defaultLicense)
        {
            if (configurationService == null)
                throw new ArgumentNullException("configurationService");

            if (licensingService == null)
                throw new ArgumentNullException("licensingService");

            this.ConfigurationService = configurationService;
            this.LicensingService = licensingService;
            this.IsLicensed = isLicenced;
            this.DefaultStatus = defaultStatus;
            this.DefaultLicense = defaultLicense;
        }

        /// <summary>
        /// Setters are public, so the non-null guarantee of the constructor holds only until a
        /// caller reassigns these properties.
        /// </summary>
        public ConfigurationService ConfigurationService { get; set; }

        public ILicensingService LicensingService { get; set; }

        public bool IsLicensed { get; set; }

        public UpdateStatusMessage DefaultStatus { get; set; }

        public LicensingStatus DefaultLicense { get; set; }
    }
}
