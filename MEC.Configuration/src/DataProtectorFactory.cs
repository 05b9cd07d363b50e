/*
 * Supplies IDataProtector instances by wrapping the given Store in a new DataProtector on every
 * buildDataProtector call.
 */
using System.ServiceModel;
using MEC.Configuration.Base;

namespace MEC.Configuration
{
    public class DataProtectorFactory : MEC.Configuration.Base.IDataProtectorFactory
    {
        public IDataProtector buildDataProtector(Store tempStore)
        {
            return new DataProtector(tempStore);
        }
    }
}
