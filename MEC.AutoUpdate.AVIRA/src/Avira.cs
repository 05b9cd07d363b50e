/*
 * Vendor updater whose initialisation always reports success, while its work and teardown calls do
 * nothing.
 */
namespace MEC.AutoUpdate.AVIRA
{
    using LANDETRO.Common.AutoUpdate;

    /// <summary>
    /// MarshalByRefObject lets other application domains call it through a proxy.
    /// </summary>
    public class Avira : System.MarshalByRefObject, IVendorUpdater
    {
        public Avira()
        {
        }

        public void DoWork(ref LANDETRO.Common.AutoUpdate.CONTEXT ctx)
        {
        }

        public bool Init()
        {
            return true;
        }

        public void Uninit()
        {
        }
    }
}
