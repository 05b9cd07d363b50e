using System;

namespace MEC.Configuration.Base
{
    /// <summary>Dashboard log entry of one scanned message; Id is set when the entry is stored.</summary>
    [Serializable]
    public class EmailLog
    {
        public int Id { get; set; }
        public string MessageId { get; set; }
        public DateTime ScanDateTime { get; set; }
        public DateTime ReceivedDateTime { get; set; }
        public string Sender { get; set; }
        public string Recipient { get; set; }
        public string Subject { get; set; }
        public SCANRESULT ScanResult { get; set; }
        public SCANDIRECTION ScanDirection { get; set; }
        /// <summary>
        /// A plain int, so no enum type limits the value stored here.
        /// </summary>
        public int ScanAction { get; set; }
        public SCANACTIONCAT ScanActionCat { get; set; }
        /// <summary>
        /// Holds -1 when no module decided the result.
        /// </summary>
        public SCANMODULE ScanModule { get; set; }
        public string Guid { get; set; }
        public bool IsDkimSigned { get; set; }
    }
}
