using MEC.Configuration.Base;

namespace MailEssentials.ControlLists.ContentFiltering.ContentChecking
{
    /// <summary>
    /// The keyword-filtering store (its store is picked by the setup type): body and subject
    /// keywords (words and operand code) of each rule, keyed by the rule's display name.
    /// </summary>
    public class CContCheck_DBHandler : ControlListDb
    {
        public CContCheck_DBHandler(SetupType setupType) : base(setupType)
        {
        }

        public void AddBody(ContentFilteringRules.CCBody body)
        {
            Execute("INSERT OR IGNORE INTO keyword_body (words, operand, rule) VALUES (@p0, @p1, @p2)", body.Words, body.Operand, body.RuleDisplayName ?? string.Empty);
        }

        public void DeleteBody(ContentFilteringRules.CCBody body)
        {
            Execute("DELETE FROM keyword_body WHERE words = @p0 AND operand = @p1 AND rule = @p2", body.Words, body.Operand, body.RuleDisplayName ?? string.Empty);
        }

        public void AddSubject(ContentFilteringRules.CCSubject subject)
        {
            Execute("INSERT OR IGNORE INTO keyword_subject (words, operand, rule) VALUES (@p0, @p1, @p2)", subject.Words, subject.Operand, subject.RuleDisplayName ?? string.Empty);
        }

        public void DeleteSubject(ContentFilteringRules.CCSubject subject)
        {
            Execute("DELETE FROM keyword_subject WHERE words = @p0 AND operand = @p1 AND rule = @p2", subject.Words, subject.Operand, subject.RuleDisplayName ?? string.Empty);
        }
    }
}
