/*
 * Profile record whose equality and hash code depend only on Id, so two profiles with different
 * names but the same Id compare equal.
 */
namespace Zalvetor.UFEDPermissionManager.DataObjects
{
    public class Profile
    {
        internal int Id { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// -1 marks a profile with no Id yet, so any two profiles built this way are equal under
        /// Equals.
        /// </summary>
        public Profile()
        {
            Id = -1;
        }

        internal Profile(int id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var other = obj as Profile;
            if (other == null)
            {
                return false;
            }

            return other.Id == this.Id;
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }
    }
}
