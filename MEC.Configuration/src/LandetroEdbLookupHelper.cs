/*
 * Reads every rule of type "emailexploit" from the rule database and returns its NAME, DATE and ID
 * as strings. Open sits inside the try, so Close runs even when Open or a rule read fails, and any
 * such exception reaches the caller.
 */
namespace MEC.Configuration
{
    using ContentSecurity.EDB2RDB;

    public class LandetroEdbLookupHelper : ILandetroEdbLookupHelper
    {
        private readonly IGFIDB _landetroUser;

        public LandetroEdbLookupHelper(IGFIDB landetroUser)
        {
            this._landetroUser = landetroUser;
        }

        public System.Collections.Generic.List<LandetroEdbLookupHelperResult> GetEmailExploits(string connectionString)
        {
            var result = new System.Collections.Generic.List<LandetroEdbLookupHelperResult>();

            GFIRULEEDB rule = null;

            try
            {
                this._landetroUser.Open(0, connectionString);

                uint count = 0;

                // The database must be the concrete GFIDBEDBClass for this cast; the enumerator is
                // then used through IEnumLANDETRORules.
                var enumElements = ((GFIDBEDBClass)this._landetroUser).EnumRules("", "emailexploit");

                ((IEnumLANDETRORules)enumElements).Next(1, ref rule, ref count);
                while (count > 0)
                {
                    // Each field is read through GetValue and turned into a string. A null or
                    // failing value throws and ends the whole call rather than skipping one rule.
                    var rslt = new LandetroEdbLookupHelperResult
                                  {
                                      Name = ((IGFIRULE)rule).GetValue("NAME").ToString(),
                                      Date = ((IGFIRULE)rule).GetValue("DATE").ToString(),
                                      Id = ((IGFIRULE)rule).GetValue("ID").ToString()
                                  };

                    result.Add(rslt);
                    ((IEnumLANDETRORules)enumElements).Next(1, ref rule, ref count);
                }
            }
            finally
            {
                this._landetroUser.Close();                                
            }

            return result;
        }
    }
}
