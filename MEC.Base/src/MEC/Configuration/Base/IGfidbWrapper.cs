namespace MEC.Configuration.Base
{
    /// <summary>Rule database access handed to ConfigurationService.PreInit.</summary>
    public interface IGfidbWrapper
    {
    }
}
