namespace LANDETRO.ML.MiddleMan
{
    /// <summary>The property bag of a scanned message as the scanning chain queues it.</summary>
    public interface IMiddleManPropertyBagEnum
    {
    }
}
