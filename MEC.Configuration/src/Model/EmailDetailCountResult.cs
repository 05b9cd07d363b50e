namespace MEC.Configuration.Model
{
    public class EmailDetailCountResult
    {
        public int Legitimate { get; set; }
        public int Spam { get; set; }
        public int Failed { get; set; }
        public int Malware { get; set; }
        public int Content { get; set; }

        /// <summary>
        /// Failed is left out, e.g. 5 legitimate, 3 spam, 2 failed gives 8.
        /// </summary>
        public int Processed { get { return Legitimate + Spam + Malware + Content; } }
    }
}
