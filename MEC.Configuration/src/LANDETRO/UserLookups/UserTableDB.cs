using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Runtime.InteropServices;
using LANDETRO.UserLookups;

namespace LDAPUserDBLib
{
    /// <summary>
    /// User locator over the SMTP user list (install type "ADO"): table usertable (guid, mail) of
    /// the database the OLE DB connection string names.
    /// </summary>
    [Guid("6b1f0b7e-3c55-4f0e-9a63-2d7f2c1e5a02")]
    public class ADOUserDBClass : LANDETROUserDB, IGFIUserLocator, IGFIUserLocator2
    {
        private OleDbConnection _conn;

        public void Open(int flags, string connectionString)
        {
            // Stays open until Close; every search uses this connection.
            _conn = new OleDbConnection(connectionString);
            _conn.Open();
        }

        public void Close()
        {
            _conn?.Close();
            _conn = null;
        }

        public IEnumLANDETROUsers FindUsers(SearchTypeEnum searchType, string searchString) => new UserList(Search(searchType, searchString));

        public IEnumLANDETROUsers FindUsersEx(SearchTypeEnum searchType, string searchString, bool async) => FindUsers(searchType, searchString);

        /// <summary>
        /// All matches are read, then the first is taken.
        /// </summary>
        public LANDETROUser FindUser(SearchTypeEnum searchType, string searchString) => Search(searchType, searchString).FirstOrDefault();

        /// <summary>By id (guid) for udbSearchDefault, else by address; '*' is a wildcard and an empty term lists all.</summary>
        private List<LANDETROUser> Search(SearchTypeEnum searchType, string term)
        {
            if (_conn == null)
                throw new InvalidOperationException("The user database is not open");
            // Only udbSearchDefault with a term that parses as a GUID searches by id; other
            // default terms search mail.
            var byId = searchType == SearchTypeEnum.udbSearchDefault && Guid.TryParse(term, out _);
            // Parameters are positional ("?"); OLE DB ignores their names.
            var sql = byId ? "SELECT [guid], [mail] FROM [usertable] WHERE [guid] = ?" : "SELECT [guid], [mail] FROM [usertable] WHERE [mail] LIKE ?";
            var users = new List<LANDETROUser>();
            using (var cmd = new OleDbCommand(sql, _conn))
            {
                // '*' becomes the LIKE wildcard: "*@example.com" becomes "%@example.com"; an empty
                // term becomes "%" and lists every row.
                cmd.Parameters.Add(new OleDbParameter("term", byId ? term : (string.IsNullOrEmpty(term) ? "*" : term).Replace('*', '%')));
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        users.Add(new SmtpUser(Convert.ToString(reader["guid"]), Convert.ToString(reader["mail"])));
                }
            }
            // Rows are fully read here, so the reader is closed before callers enumerate.
            return users;
        }
    }

    /// <summary>One row of the user list.</summary>
    internal class SmtpUser : LANDETROUser
    {
        private readonly string _id;
        private readonly string _mail;

        public SmtpUser(string id, string mail)
        {
            _id = id;
            _mail = mail;
        }

        public void Open() { }

        public object GetProp(string name)
        {
            // Mail is the only property a user-list row has.
            if (string.Equals(name, "Mail", StringComparison.OrdinalIgnoreCase))
                return _mail;
            throw new COMException($"The user list has no {name}");
        }

        public string GetID() => _id;
    }
}
