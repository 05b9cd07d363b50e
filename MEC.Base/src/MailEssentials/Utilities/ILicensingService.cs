using System;

namespace MailEssentials.Utilities
{
    /// <summary>
    /// The licence of the product as read from its key by Execute.
    /// </summary>
    public interface ILicensingService
    {
        /// <summary>Reads the licence of productId from licenseKey; LicenseKeyServiceException when the key is refused.</summary>
        void Execute(int productId, string licenseKey);

        bool CheckIfAVEngineLicensed(LicenseKeyFlags engine);

        int CurrentUsers { get; }
        int LicensedUsers { get; }
        bool IsAboveUserLimit { get; }
        bool IsGracePeriodExpired { get; }
        DateTime GracePeriodExpiryDate { get; }
        DateTime LastCountedTime { get; }

        bool IsEvaluation { get; }
        bool IsEvaluationExpired { get; }
        int EvaluationDaysLeft { get; }
        DateTime ExpiryDate { get; }
        int EvaluationPeriod { get; }
        bool IsAboutToExpire { get; }
        bool IsPartialEvaluation { get; }
        bool IsPartialEvaluationExpired { get; }
        int PartialEvaluationDaysLeft { get; }
        bool IsExtendedEvaluation { get; }

        bool IsProductUnlicensed { get; }
        bool IsAntiMalwareUnlicensed { get; }
        bool IsAntiSpamUnlicensed { get; }

        bool IsSubscribed { get; }
        DateTime SubscriptionExpiry { get; }
        int SubscriptionDaysLeft { get; }
        bool IsSubscriptionPardoned { get; }
        int SubscriptionPardonPeriod { get; }
        DateTime SubscriptionPardonExpiry { get; }
        int SubscriptionPardonDaysLeft { get; }

        bool IsNFR { get; }
        DateTime InstallDateTime { get; }
        DateTime PurchasedDate { get; }
        int ProductId { get; }
        string ProductKey { get; }
        ProductEdition ProductEdition { get; }
    }

    /// <summary>
    /// Anti-virus engines a licence may cover (two spellings of each).
    /// </summary>
    [Flags]
    public enum LicenseKeyFlags
    {
        SasIsLicensed = 1,
        AntivirusSophosEngine = SasIsLicensed,
        AvlIsLicensed = 2,
        AntivirusAviraEngine = AvlIsLicensed,
        BdlIsLicensed = 4,
        AviraBitDefender = BdlIsLicensed
    }

    /// <summary>
    /// What a licence covers (two spellings of each edition).
    /// </summary>
    public enum ProductEdition
    {
        AntiSpam = 0,
        ANTISPAM = AntiSpam,
        EmailSecurity = 1,
        BUSINESS = EmailSecurity,
        Both = 2,
        ANTISPAMANDAV = Both
    }

    /// <summary>
    /// A licence key that cannot be accepted.
    /// </summary>
    [Serializable]
    public class LicenseKeyServiceException : Exception
    {
        public LicenseKeyServiceException(string message) : base(message)
        {
        }

        protected LicenseKeyServiceException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
