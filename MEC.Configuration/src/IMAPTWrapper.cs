using System.Security;
using System.Security.Permissions;

namespace MEC.Configuration
{
    /// <summary>
    /// Creates the test and scan wrappers so callers depend only on these interfaces.
    /// </summary>
    public interface IIMAPTObjectsFactory
    {
        IIMAPTTestWrapper buildIMAPTTest();
        IIMAPScanWrapper buildIMAPScan();
        IMAPIScanWrapper buildMAPIScan();
    }

    public interface IIMAPTTestWrapper
    {
        uint SetProductFolder(string lpszFolder);
        /// <summary>
        /// Outcomes come back as uint codes rather than exceptions; text is read separately through
        /// GetLastError.
        /// </summary>
        uint StartTest(string lpszServer, string lpszUser, string lpszPassword, int iPort, bool bUseSSL);
        string GetLastError();
        uint CancelTest();
    }

    public interface IIMAPScanWrapper
    {
        bool ScanNow(string lpszServer, string lpszUser, string lpszPassword, int iPort, bool bUseSSL);
    }

    public interface IMAPIScanWrapper
    {
        bool ScanNow();
    }

    /// <summary>
    /// Each direction has a string-returning form plus 32, 64 and Wrap forms that fill a
    /// caller-supplied StringBuilder and return a uint code.
    /// </summary>
    public interface IGFICryptoWrapper
    {
        string SimpleDecrypt(string szKey, string szEncryptedData);
        uint SimpleDecrypt32(string szKey, string szEncryptedData, System.Text.StringBuilder szData, out uint cchDataSize);
        uint SimpleDecrypt64(string szKey, string szEncryptedData, System.Text.StringBuilder szData, out uint cchDataSize);
        uint SimpleDecryptWrap(string szKey, string szEncryptedData, System.Text.StringBuilder szData, out uint cchDataSize);
        string SimpleEncrypt(string szKey, string szData);
        uint SimpleEncrypt32(string szKey, string szData, System.Text.StringBuilder szEncryptedData, out uint cchDataSize);
        uint SimpleEncrypt64(string szKey, string szData, System.Text.StringBuilder szEncryptedData, out uint cchDataSize);
        uint SimpleEncryptWrap(string szKey, string szData, System.Text.StringBuilder szEncryptedData, out uint cchDataSize);
    }

    public interface IBayesianWrapper
    {
        /// <summary>
        /// Flag, counts and threshold all come back through out parameters; the uint return carries
        /// the call result.
        /// </summary>
        uint FilterableWeightsFile(string szFile, out uint lpFlag, out uint lpHamCount, out uint lpSpamCount, out uint lpThreshold);
    }
}
