/*
 * Supplies a remotable vendor updater whose work and teardown steps do nothing.
 */
using System;
using Microsoft.Win32;
using LANDETRO.Common.AutoUpdate;

namespace MEC.AutoUpdate.NORMAN
{
  public class Norman : MarshalByRefObject, IVendorUpdater
  {
    public Norman()
    {
    }

    public void DoWork(ref CONTEXT ctx)
    {

    }

    public bool Init()
    {
      // Always reports successful initialization.
      return true;
    }

    public void Uninit()
    {
    }
  }
}
