using System;

namespace MailEssentials.Utilities
{
    /// <summary>
    /// Stand-in for the maker's licence check: it has no means to verify a key, so it never
    /// finds a valid licence and names no edition. A key given to Execute is refused with
    /// LicenseKeyServiceException, and so is any key, empty or not, that a second Execute asks it
    /// to check; set up with no key, the product reads as an expired evaluation with every part
    /// unlicensed.
    /// </summary>
    public class LicensingService : ILicensingService
    {
        public void Execute(int productId, string licenseKey)
        {
            bool check = ProductKey != null;
            ProductId = productId;
            ProductKey = licenseKey ?? string.Empty;
            if (check || ProductKey.Length > 0)
                throw new LicenseKeyServiceException("The licence key cannot be verified on this installation");
        }

        public bool CheckIfAVEngineLicensed(LicenseKeyFlags engine)
        {
            return false;
        }

        public int CurrentUsers { get { return 0; } }
        public int LicensedUsers { get { return 0; } }
        public bool IsAboveUserLimit { get { return false; } }
        public bool IsGracePeriodExpired { get { return true; } }
        public DateTime GracePeriodExpiryDate { get { return DateTime.MinValue; } }
        public DateTime LastCountedTime { get { return DateTime.MinValue; } }

        public bool IsEvaluation { get { return true; } }
        public bool IsEvaluationExpired { get { return true; } }
        public int EvaluationDaysLeft { get { return 0; } }
        public DateTime ExpiryDate { get { return DateTime.MinValue; } }
        public int EvaluationPeriod { get { return 0; } }
        public bool IsAboutToExpire { get { return false; } }
        public bool IsPartialEvaluation { get { return false; } }
        public bool IsPartialEvaluationExpired { get { return true; } }
        public int PartialEvaluationDaysLeft { get { return 0; } }
        public bool IsExtendedEvaluation { get { return false; } }

        public bool IsProductUnlicensed { get { return true; } }
        public bool IsAntiMalwareUnlicensed { get { return true; } }
        public bool IsAntiSpamUnlicensed { get { return true; } }

        public bool IsSubscribed { get { return false; } }
        public DateTime SubscriptionExpiry { get { return DateTime.MinValue; } }
        public int SubscriptionDaysLeft { get { return 0; } }
        public bool IsSubscriptionPardoned { get { return false; } }
        public int SubscriptionPardonPeriod { get { return 0; } }
        public DateTime SubscriptionPardonExpiry { get { return DateTime.MinValue; } }
        public int SubscriptionPardonDaysLeft { get { return 0; } }

        public bool IsNFR { get { return false; } }
        public DateTime InstallDateTime { get { return DateTime.MinValue; } }
        public DateTime PurchasedDate { get { return DateTime.MinValue; } }
        public int ProductId { get; private set; }
        public string ProductKey { get; private set; }
        public ProductEdition ProductEdition { get { return (ProductEdition)(-1); } }
    }
}
