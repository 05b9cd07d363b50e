/*
 * Creates the auto-update core by type name from a named assembly and wraps it in AuCore. Each
 * AuCore member forwards to that inner object, so callers work through the IAUCore interface only.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using LANDETRO.Common.AutoUpdate.Base;

namespace MEC.Configuration
{
    public class AuCoreHelper : IAuCoreHelper
    {
        public IAUCore GetAuCore()
        {
            // Activate AU core
           ObjectHandle oh = Activator.CreateInstance("landetro.common.autoupdate.aucore",
                                                                 "LANDETRO.Common.AutoUpdate.AuCore");
            
            // Unwrap returns the object held by the handle. The cast throws InvalidCastException
            // if that object does not implement IAUCore.
            return new AuCore((IAUCore) oh.Unwrap());
        }
    }

    public class AuCore : IAUCore
    {
        private readonly IAUCore _core;

        public AuCore(IAUCore core)
        {
            _core = core;
        }

        #region IAUCore Members

        public bool Init()
        {
            return _core.Init();
        }

        public void Uninit()
        {
            _core.Uninit();
        }

        /// <summary>
        /// The table is passed on by reference, so a table the inner core swaps in also reaches the
        /// caller.
        /// </summary>
        public void DoUpdate(ref Hashtable parm)
        {
            _core.DoUpdate(ref parm);
        }

        public Hashtable GetStatus()
        {
            return _core.GetStatus();
        }

        #endregion
    }
}
