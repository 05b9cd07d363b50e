namespace MEC.AutoUpdate.Base
{
    /// <summary>How a vendor plug-in's download ended (parm["DOWNLOADFINALSTATE"]).</summary>
    public enum DOWNLOADFINALSTATE
    {
        Merged,
        ContentTypeError,
        ProtocolError,
        WebRequestError,
        OtherError
    }
}
