/*
 * Vendor updater usable across application domains by reference, whose Init always reports success
 * and whose other calls do nothing.
 */
using System;
using LANDETRO.Common.AutoUpdate;

namespace MEC.AutoUpdate.CYREN
{
    public class Cyren : MarshalByRefObject, IVendorUpdater
    {
        public void DoWork(ref CONTEXT ctx) {}
        public bool Init() { return true; }
        public void Uninit() {}
    }
}
