/*
 * Holds one category record: its Id, its name and an optional parent category Id. Equality and
 * hashing use Id alone, so these objects can serve as dictionary keys.
 */
namespace Zalvetor.UFEDPermissionManager.DataObjects
{
    public class Category
    {
        public int Id { get; private set; }
        public string Name { get; private set; }
        public int? CategoryId { get; private set; }
        
        internal Category(int id, string name, int? categoryId)
        {
            Id = id;
            Name = name;
            CategoryId = categoryId;
        }

        /// <summary>
        /// Two categories with the same Id are equal even if their name or parent differ. Null or
        /// any non-Category object is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var other = obj as Category;
            if (other == null)
            {
                return false;
            }

            return other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
