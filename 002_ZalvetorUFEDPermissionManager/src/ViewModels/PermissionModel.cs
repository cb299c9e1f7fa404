using System.ComponentModel;
using Zalvetor.Exodus.Utilities.Commands;
using Zalvetor.UFEDPermissionManager.DataObjects;
using Exodus.Controls;
using Exodus.Controls.ExtensionMethods;

namespace Zalvetor.UFEDPermissionManager.ViewModels
{
	/// <summary>
	/// Encapsulates a single permission for the category.
	/// </summary>
	public class PermissionModel : INotifyPropertyChanged {
		private bool _isAllowed;


		/// <summary>
		/// Gets the category.
		/// </summary>
		/// <value>The category.</value>
		public CategoryModel Category { get; private set; }

		/// <summary>
		/// Gets the permission.
		/// </summary>
		/// <value>The permission.</value>
		public Permission Permission { get; private set; }

		/// <summary>
		/// Gets a value indicating whether this instance is allowed.
		/// </summary>
		/// <value><c>true</c> if this instance is allowed; otherwise, <c>false</c>.</value>
		public bool IsAllowed {
			get { return _isAllowed; }
			internal set {
				// Only a real change notifies and recalculates the category, so assigning the same
				// value again does nothing.
				if ( _isAllowed != value ) {
					_isAllowed = value;
					PropertyChanged.Raise( this, "IsAllowed" );
					// Runs after the new value is stored so the category sees the current state.
					// Category must be non-null by the time the value first changes.
					Category.CalculateIsAllowed();
				}
			}
		}

		/// <summary>
		/// PropertyChanged event raised when property value changed
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Initializes a new instance of the <see cref="PermissionModel"/> class.
		/// </summary>
		/// <param name="permission">The permission.</param>
		/// <param name="category">The category.</param>
		public PermissionModel( Permission permission, CategoryModel category ) {
			Permission = permission;
			Category = category;
		}

	}
}
