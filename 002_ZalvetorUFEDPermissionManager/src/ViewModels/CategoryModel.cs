using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Zalvetor.UFEDPermissionManager.DataObjects;
using Zalvetor.UFEDPermissionManager.Managers;
using Exodus.Controls.ExtensionMethods;

namespace Zalvetor.UFEDPermissionManager.ViewModels
{
	/// <summary>
	/// Encapsulates a category with its permissions and sub-categories.
	/// </summary>
	public class CategoryModel : INotifyPropertyChanged {
		private readonly CategoryModel _parent;
		private bool? _isAllowed;

		public Category Category { get; private set; }

		/// <summary>
		/// Gets the sub-categories; null when the category has none.
		/// </summary>
		public IEnumerable<CategoryModel> Categories { get; private set; }

		public IEnumerable<PermissionModel> Permissions { get; private set; }

		/// <summary>
		/// True when every permission under the category is allowed, false when none is, else null.
		/// </summary>
		public bool? IsAllowed {
			get { return _isAllowed; }
			private set {
				if ( _isAllowed != value ) {
					_isAllowed = value;
					PropertyChanged.Raise( this, "IsAllowed" );
				}
			}
		}

		/// <summary>
		/// PropertyChanged event raised when property value changed
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		public CategoryModel( Category category ) : this( category, null ) {
		}

		private CategoryModel( Category category, CategoryModel parent ) {
			Category = category;
			_parent = parent;
			var subCategories = PermissionsCache.GetSubCategories( category );
			if ( subCategories != null && subCategories.Any() ) {
				Categories = subCategories.Select( c => new CategoryModel( c, this ) ).ToArray();
			}
			Permissions = PermissionsCache.GetSubPermissions( category ).Select( p => new PermissionModel( p, this ) ).ToArray();
			// A new PermissionModel is not allowed, so neither is its category.
			_isAllowed = false;
		}

		/// <summary>
		/// Gets the category's own permissions, then those of its sub-categories.
		/// </summary>
		public IEnumerable<PermissionModel> GetFlatPermissions() {
			if ( Categories == null ) {
				return Permissions;
			}
			return Permissions.Concat( Categories.SelectMany( c => c.GetFlatPermissions() ) );
		}

		/// <summary>
		/// Recalculates IsAllowed from the permissions under the category, then that of the parent.
		/// </summary>
		internal void CalculateIsAllowed() {
			var permissions = GetFlatPermissions().ToArray();
			IsAllowed = permissions.All( p => p.IsAllowed ) ? true : permissions.Any( p => p.IsAllowed ) ? (bool?)null : false;
			if ( _parent != null ) {
				_parent.CalculateIsAllowed();
			}
		}
	}
}
