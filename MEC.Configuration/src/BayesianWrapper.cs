/*
 * Calls the native Bayesian weights-file check and returns its four counters through out
 * parameters.
 */
namespace MEC.Configuration
{
    public class BayesianWrapper : IBayesianWrapper
    {
        unsafe public uint FilterableWeightsFile(string szFile, out uint lpFlag, out uint lpHamCount, out uint lpSpamCount, out uint lpThreshold)
        {
            uint flag, HamCount, SpamCount, Threshold;
            // The call writes through pointers to locals, and the values are copied into the out
            // parameters afterwards.
            uint retVal = IMAPT.Bayesian.FilterableWeightsFile(szFile, &flag, &HamCount, &SpamCount, &Threshold);
            lpFlag = flag;
            lpHamCount = HamCount;
            lpSpamCount = SpamCount;
            lpThreshold = Threshold;
            return retVal;
        }
    }
}
