using System.Collections;

namespace LANDETRO.Common.AutoUpdate.Base
{
    /// <summary>The auto-update core: runs one engine's update as its parameters name it.</summary>
    public interface IAUCore
    {
        bool Init();
        void Uninit();
        void DoUpdate(ref Hashtable parm);
        Hashtable GetStatus();
    }
}
