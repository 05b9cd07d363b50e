namespace MEC.Configuration
{
    /// <summary>
    /// Values start at 1; zero is not a defined member.
    /// </summary>
    internal enum KeyType : int
    {
        Exchange = 1,
        Signature = 2
    }
}
