/*
 * Holds one lookup hit from the user lookup helpers as plain get/set properties over private
 * fields. Every string property starts as an empty string instead of null, so callers get an empty
 * value, not null, for anything a helper did not fill. ObjectClass starts at the enum's default
 * until a helper sets it.
 */
namespace MEC.Configuration
{
    public class LandetroUserLookupHelperResult
    {
        private string _mail = string.Empty;
        /// <summary>
        /// The AD helper adds to this with |= and tests it with HasFlag, so it is used as a set of
        /// flags.
        /// </summary>
        private LandetroUserLookupHelperObjectClass _objectClass;        
		private string _proxyAddresses = string.Empty;
        private string _displayName = string.Empty;
        private string _cn = string.Empty;
        private string _objectSid = string.Empty;
        private string _id = string.Empty;
       
        public string Mail
        {
            get
            {
                return this._mail;
            }
            set
            {
                this._mail = value;
            }
        }

        public LandetroUserLookupHelperObjectClass ObjectClass
        {
            get
            {
                return this._objectClass;
            }
            set
            {
                this._objectClass = value;
            }
        }

        /// <summary>
        /// Holds the single string returned by GetEmailAliases, not a list.
        /// </summary>
        public string ProxyAddresses
        {
            get
            {
                return this._proxyAddresses;
            }
            set
            {
                this._proxyAddresses = value;
            }
        }

        public string DisplayName
        {
            get
            {
                return this._displayName;
            }
            set
            {
                this._displayName = value;
            }
        }

        public string Cn
        {
            get
            {
                return this._cn;
            }
            set
            {
                this._cn = value;
            }
        }

        /// <summary>
        /// Only the AD helper's group branch sets this.
        /// </summary>
        public string ObjectSid
        {
            get
            {
                return this._objectSid;
            }
            set
            {
                this._objectSid = value;
            }
        }

        public string Id
        {
            get
            {
                return this._id;
            }
            set
            {
                this._id = value;
            }
        }
    }
}
