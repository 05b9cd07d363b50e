/*
 * Holds an identifier, a name and a date, each stored as a string.
 */
namespace MEC.Configuration
{
    public class LandetroEdbLookupHelperResult
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Date { get; set; }
    }
}
