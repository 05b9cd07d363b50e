/*
 * Implements IVendorUpdater as a MarshalByRefObject, so callers in other application domains reach
 * it through a proxy; Init always reports success.
 */
namespace MEC.AutoUpdate.BITDEFENDER
{
    using System;
    using LANDETRO.Common.AutoUpdate;

    public class Bitdefender : MarshalByRefObject, IVendorUpdater
    {
        public void DoWork(ref CONTEXT ctx)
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
