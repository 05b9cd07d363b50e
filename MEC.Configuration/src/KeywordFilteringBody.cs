namespace MEC.Configuration
{
    /// <summary>
    /// Represents each row of keyword filter configuration options
    /// </summary>
    public class KeywordFilteringBody
    {
        /// <summary>
        /// Get or set the forbidden word in quotes
        /// </summary>
        public string Word { get; set; }

        /// <summary>
        /// Get or set the conditional operator (like or, not, and, "")
        /// </summary>
        public string Operand { get; set; }


        /// <summary>
        /// Get or set the boolean if the quotes have an operand extra.
        /// </summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// Leaves Word and Operand null and IsSelected false.
        /// </summary>
        public KeywordFilteringBody()
        {
        }

        /// <summary>
        /// Operand stays null.
        /// </summary>
        public KeywordFilteringBody(string word)
        {
            Word = word;
            IsSelected = false;
        }

        public KeywordFilteringBody(string word, string operand)
        {
            Word = word;
            Operand = operand;
            IsSelected = false;
        }

        /// <summary>
        /// Operand stays null with this overload.
        /// </summary>
        public KeywordFilteringBody(string word, bool isSelected)
        {
            Word = word;
            IsSelected = isSelected;
        }
    }
}
