/*
 * User account record holding display name, username, password, profile number, description and
 * enabled flag. Equality and hashing use only the internal Id, so edited copies still match their
 * source. Id is -1 until the internal constructor sets it.
 */
using System.Security;

namespace Zalvetor.UFEDPermissionManager.DataObjects
{
    public class User
    {
        internal int Id { get; private set; }
        public string DisplayName { get; set; }
        public string Username { get; set; }
        public SecureString Password { get; set; }
        public int ProfileId { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }

        public User()
        {
            Id = -1;
        }

        internal User(int id, string displayName, string username, SecureString password, int profileId, string description, bool enabled)
        {
            Id = id;
            DisplayName = displayName;
            Username = username;
            Password = password;
            ProfileId = profileId;
            Description = description;
            Enabled = enabled;
        }

        /// <summary>
        /// The copy keeps the source's Id, so it equals the original, and it holds the same
        /// SecureString reference for Password rather than a new one.
        /// </summary>
        public User(User user) :
            this(user.Id, user.DisplayName, user.Username, user.Password, user.ProfileId, user.Description, user.Enabled)
        {
            
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var other = obj as User;
            if (other == null)
            {
                return false;
            }

            // New users all share Id -1, so they compare equal to one another even when every
            // other field differs.
            return other.Id == this.Id;
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }
    }
}
