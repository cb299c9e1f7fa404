/*
 * Holds a crime type's name and description; Id starts at -1 for a new instance and only the
 * internal constructor sets another value.
 */
namespace Zalvetor.UFEDPermissionManager.DataObjects
{
    public class CrimeType
    {
        public int Id { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public CrimeType()
        {
            Id = -1;
        }

        internal CrimeType(int id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }
    }
}
