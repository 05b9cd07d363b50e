using LANDETRO.Common.AutoUpdate.Base;

namespace MEC.Configuration
{
    /// <summary>
    /// Single point from which callers obtain the auto-update core object.
    /// </summary>
    public interface IAuCoreHelper
    {
        IAUCore GetAuCore();
    }
}
