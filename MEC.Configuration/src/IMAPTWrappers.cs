/*
 * Builds wrappers around the IMAPT test and scan objects. Each wrapper creates its own IMAPT
 * object in its constructor and passes every call straight through, returning the result
 * unchanged.
 */
namespace MEC.Configuration
{
    public class IMAPTObjectsFactory : IIMAPTObjectsFactory
    {
        /// <summary>
        /// Each call returns a new wrapper and so a separate IMAPTTest object. State is not shared
        /// between wrappers.
        /// </summary>
        public IIMAPTTestWrapper buildIMAPTTest()
        {
            return new IMAPTTestWrapper();
        }

        public IIMAPScanWrapper buildIMAPScan()
        {
            return new IMAPScanWrapper();
        }
        
        public IMAPIScanWrapper buildMAPIScan()
        {
            return new MAPIScanWrapper();
        }
    }

    public class IMAPTTestWrapper : IIMAPTTestWrapper
    {
        /// <summary>
        /// The same IMAPTTest instance serves StartTest, CancelTest and GetLastError. A cancel or
        /// an error query therefore applies only to a test started through this wrapper.
        /// </summary>
        private IMAPT.IMAPTTest imapTest;

        public IMAPTTestWrapper()
        {
            imapTest = new IMAPT.IMAPTTest();
        }

        public uint CancelTest()
        {
            return imapTest.CancelTest();
        }

        public string GetLastError()
        {
            return imapTest.GetLastError();
        }

        public uint SetProductFolder(string lpszFolder)
        {
            return imapTest.SetProductFolder(lpszFolder);
        }

        /// <summary>
        /// Server, credentials, port and SSL flag go through unchanged. The uint result is the code
        /// returned by IMAPTTest.StartTest.
        /// </summary>
        public uint StartTest(string lpszServer, string lpszUser, string lpszPassword, int iPort, bool bUseSSL)
        {
            return imapTest.StartTest(lpszServer, lpszUser, lpszPassword, iPort, bUseSSL);
        }
    }

    public class IMAPScanWrapper : IIMAPScanWrapper
    {
        private IMAPT.IMAPScan imapScan;

        public IMAPScanWrapper()
        {
            imapScan = new IMAPT.IMAPScan();
        }

        public bool ScanNow(string lpszServer, string lpszUser, string lpszPassword, int iPort, bool bUseSSL)
        {
            return imapScan.ScanNow(lpszServer, lpszUser, lpszPassword, iPort, bUseSSL);
        }
    }

    public class MAPIScanWrapper : IMAPIScanWrapper
    {
        private IMAPT.MAPIScan mapiScan;

        public MAPIScanWrapper()
        {
            mapiScan = new IMAPT.MAPIScan();
        }

        /// <summary>
        /// Takes no connection settings, unlike IMAPScanWrapper.ScanNow, and returns the underlying
        /// boolean result.
        /// </summary>
        public bool ScanNow()
        {
            return mapiScan.ScanNow();
        }
    }
}
