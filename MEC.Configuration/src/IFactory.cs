namespace MEC.Configuration
{
    /// <summary>
    /// T is covariant, so a derived-type factory converts to a base-type one.
    /// </summary>
    public interface IFactory<out T>
    {
        T CreateInstance();
    }
}
