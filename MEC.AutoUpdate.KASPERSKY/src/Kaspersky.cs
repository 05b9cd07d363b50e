/*
 * Provides a vendor updater behind the IVendorUpdater interface; deriving from MarshalByRefObject
 * lets callers in other application domains reach it through a proxy.
 */
using System;

namespace MEC.AutoUpdate.KASPERSKY
{
    public class Kaspersky : MarshalByRefObject, LANDETRO.Common.AutoUpdate.IVendorUpdater
    {
        public Kaspersky()
        {
        }
        public void DoWork(ref LANDETRO.Common.AutoUpdate.CONTEXT ctx)
        {
        }
        public bool Init()
        {
            // Init always reports success.
            return true;
        }
        public void Uninit()
        {
        }
    }
}
