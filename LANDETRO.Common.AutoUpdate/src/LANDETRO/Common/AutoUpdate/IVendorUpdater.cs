namespace LANDETRO.Common.AutoUpdate
{
    /// <summary>One engine vendor's update plug-in, as the update core runs it.</summary>
    public interface IVendorUpdater
    {
        bool Init();
        void DoWork(ref CONTEXT ctx);
        void Uninit();
    }
}
