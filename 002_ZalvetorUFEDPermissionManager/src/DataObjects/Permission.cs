/*
 * Holds one permission record: its Id, its name and an optional owning category Id. It has no
 * equality override, so instances compare by reference.
 */
namespace Zalvetor.UFEDPermissionManager.DataObjects
{
    public class Permission
    {
        public int Id { get; private set; }
        public string Name { get; private set; }
        public int? CategoryId { get; private set; }

        internal Permission(int id, string name, int? categoryId)
        {
            Id = id;
            Name = name;
            CategoryId = categoryId;
        }
    }
}
