using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using Zalvetor.Exodus.Utilities.Commands;
using Exodus.Controls;
using Exodus.Controls.ExtensionMethods;
using System.Windows;
using System.Linq;

namespace Zalvetor.UFEDPermissionManager
{
    /// <summary>
    /// Interaction logic for DirectoryEntriesView.xaml
    /// </summary>
    public partial class DirectoryEntriesView : Window, INotifyPropertyChanged
    {
        private Principal _selectedPrincipal;

		/// <summary>
		/// Gets the Selected user.
		/// </summary>
		/// <value>The Selected user.</value>
		public Principal SelectedPrincipal
		{
			get { return _selectedPrincipal; }
			set {
				_selectedPrincipal = value;
				// Also re-evaluates the OK command, whose CanExecute depends on this property, so
				// the button enables as soon as an entry is picked.
				PropertyChanged.Raise(this, "SelectedPrincipal");
                OkCommand.RaiseCanExecuteChanged();
			}
		}

	    /// <summary>
		/// gets the user type User or Group
		/// </summary>
        public string EntryType { get; set; }
        
		/// <summary>
		/// Gets the application users or all groups, depending on the entry type
		/// </summary>
		public IEnumerable<Principal> Entries {
		    
            get
            {
                // Matching is exact and case-sensitive, and any other EntryType yields null. The
                // list is queried and sorted again on every read, ordered by lowercase name.
                if (EntryType == "User")
                    return PermissionsExtensions.ApplicationUsers.OrderBy(e => e.Name.ToLower());
                if (EntryType == "Group")
                    return PermissionsExtensions.AllGroups.OrderBy(e => e.Name.ToLower());

                return null;
            }
        }

        public DelegateCommand OkCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }

		/// <summary>
		/// PropertyChanged event raised when property value changed
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Initializes a new instance of the <see cref="DirectoryEntriesView"/> class.
		/// </summary>
        public DirectoryEntriesView(string entryType)
        {
            EntryType = entryType;
            // The commands are created before DataContext is set because these properties raise no
            // change notification.
            OkCommand = new DelegateCommand(Ok, () => SelectedPrincipal != null);
            CancelCommand = new DelegateCommand(Cancel, () => true);

			InitializeComponent();
			DataContext = this;
		}

		private void Ok() {
			if ( SelectedPrincipal != null ) {
				DialogResult = true;
				Close();
			}
		}

		private void Cancel() {
			// Clearing the selection means callers read null after a cancelled dialog.
			SelectedPrincipal = null;
			DialogResult = false;
			Close();
		}
	}
}
