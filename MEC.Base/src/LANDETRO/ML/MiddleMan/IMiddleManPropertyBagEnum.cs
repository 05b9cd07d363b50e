namespace LANDETRO.ML.MiddleMan
{
    /// <summary>The property bag of a scanned message as the scanning chain queues it.</summary>
    public interface IMiddleManPropertyBagEnum
    {
        /// <summary>The next property of the bag; false after the last.</summary>
        bool Next(out string name, out object value);
    }
}
