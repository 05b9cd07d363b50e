namespace MEC.AutoUpdate.AuBase
{
    /// <summary>The auto-update driver's encoding of stored proxy credentials (Rule://autoupdate/&lt;global&gt; PROXYUSER, PROXYPW).</summary>
    public interface IAuUpdateComponent
    {
        string Enc(string str);
        string Dec(string str);
    }
}
