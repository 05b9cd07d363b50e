
namespace MEC.Configuration.CentralizedConstants
{
    public interface ICentralizedConstants
    {
        /// <summary>
        /// Names are plain strings, so a misspelt name is not caught when compiling.
        /// </summary>
        string Get(string constantName);
    }
}
