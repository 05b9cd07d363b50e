using System;
using System.Collections.Generic;

namespace MEC.Configuration.Base
{
    [Serializable]
    public class User
    {
        public string Sid { get; set; }
        public string Username { get; set; }
        public bool IsGroup { get; set; }
        public bool Locked { get; set; }
        public List<string> RoleName { get; set; } = new List<string>();
    }

    [Serializable]
    public class ADSettings
    {
        public bool IsLocalAD { get; set; }
        public RemoteADSettings RemoteAD { get; set; } = new RemoteADSettings();
    }

    [Serializable]
    public class RemoteADSettings
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool IsSSL { get; set; }
        public bool IsLANDETRODirectory { get; set; }
    }

    /// <summary>Access-control list of the configuration (the ACL XML file).</summary>
    [Serializable]
    public class UserManagement
    {
        /// <summary>
        /// Declaring the bool constructor removes the implicit one. This keeps parameterless
        /// creation, and UsingActiveDirectory then starts false.
        /// </summary>
        public UserManagement()
        {
        }

        public UserManagement(bool usingActiveDirectory)
        {
            UsingActiveDirectory = usingActiveDirectory;
        }

        public List<User> UserList { get; set; } = new List<User>();
        public bool UsingActiveDirectory { get; set; }

        public void AddUser(string sid, string role, bool isGroup, bool locked)
        {
            // There is no check for an existing Sid, so a repeat call adds a second entry.
            // Username stays null, and the role list holds one name.
            var user = new User { Sid = sid, IsGroup = isGroup, Locked = locked };
            user.RoleName.Add(role);
            UserList.Add(user);
        }
    }

    [Serializable]
    public class UserNotFoundException : Exception
    {
        public UserNotFoundException(string message) : base(message)
        {
        }

        /// <summary>
        /// This is the serialization constructor. Without it, the exception cannot be rebuilt when
        /// it is serialized across a boundary.
        /// </summary>
        protected UserNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>An address of the SMTP user list.</summary>
    [Serializable]
    public class SmtpUser
    {
        public string Mail { get; set; }
    }
}
