/*
 * Extension helpers for the local machine's accounts, reached two ways: through DirectoryEntry
 * objects, whose properties and native methods (SetPassword, Add, Members) are addressed by string
 * names, and through the AccountManagement Principal classes. The static constructor captures the
 * current Windows identity and one machine-scoped PrincipalContext, and every Principal lookup
 * here shares that context. Most DirectoryEntry setters first check SchemaClassName and do nothing
 * on the wrong kind of entry. None of the setters commit, so callers must call CommitChanges, as
 * CreateUserAccount and CreateGroup do.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace Zalvetor.UFEDPermissionManager
{
    public static class PermissionsExtensions
    {
        /// <summary>
        /// Runs once, on first use of the class, so WindowsPrincipal reflects the process identity
        /// at that moment and not any later one.
        /// </summary>
        static PermissionsExtensions()
        {
            var identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal = new WindowsPrincipal(identity);

            PrincipalContext = new PrincipalContext(ContextType.Machine);
        }

        public static WindowsPrincipal WindowsPrincipal { get; private set; }

        public static PrincipalContext PrincipalContext { get; private set; }

        /// <summary>
        /// Convert.ToString turns a null property value into an empty string, so unset properties
        /// read as empty text, not null.
        /// </summary>
        private static string GetStringProperty(this DirectoryEntry directoryEntry, string propertyName)
        {
            return Convert.ToString(directoryEntry.Properties[propertyName].Value);
        }

        /// <summary>
        /// Convert.ToInt32 of a null value gives 0, so an unset property reads as 0.
        /// </summary>
        private static int GetIntProperty(this DirectoryEntry directoryEntry, string propertyName)
        {
            return Convert.ToInt32(directoryEntry.Properties[propertyName].Value);
        }

        /// <summary>
        /// Only changes the cached property value; nothing reaches the store until CommitChanges is
        /// called on the entry.
        /// </summary>
        private static void SetProperty(this DirectoryEntry directoryEntry, string propertyName, object value)
        {
            directoryEntry.Properties[propertyName].Value = value;
        }
        
        /// <summary>
        /// Returns null for anything that is not a user. So null means the wrong kind of entry,
        /// while empty text means an unset name.
        /// </summary>
        public static string GetFullName(this DirectoryEntry directoryEntry)
        {
            if (IsUser(directoryEntry))
            {
                return directoryEntry.GetStringProperty("FullName");
            }

            return null;
        }

        public static void SetFullName(this DirectoryEntry directoryEntry, string value)
        {
            if (IsUser(directoryEntry))
            {
                directoryEntry.SetProperty("FullName", value);
            }
        }

        public static string GetName(this DirectoryEntry directoryEntry)
        {
            return directoryEntry.GetStringProperty("Name");
        }

        public static void SetName(this DirectoryEntry directoryEntry, string value)
        {
            directoryEntry.SetProperty("Name", value);
        }

        public static string GetDescription(this DirectoryEntry directoryEntry)
        {
            return directoryEntry.GetStringProperty("Description");
        }

        public static void SetDescription(this DirectoryEntry directoryEntry, string value)
        {
            directoryEntry.SetProperty("Description", value);
        }

        /// <summary>
        /// Reads the same Description property as GetDescription, but only for groups; any other
        /// entry gives null.
        /// </summary>
        public static string GetGroupDescription(this DirectoryEntry directoryEntry)
        {
            if (IsGroup(directoryEntry))
            {
                return directoryEntry.GetStringProperty("Description");
            }

            return null;
        }

        public static void SetGroupDescription(this DirectoryEntry directoryEntry, string value)
        {
            if (IsGroup(directoryEntry))
            {
                directoryEntry.SetProperty("Description", value);
            }
        }
        
        /// <summary>
        /// Calls the native object's method by name through Invoke instead of writing a property.
        /// </summary>
        public static void SetPassword(this DirectoryEntry directoryEntry, string password)
        {
            directoryEntry.Invoke("SetPassword", password);
        }
        
        public static void ChangePassword(this DirectoryEntry directoryEntry, string oldPassword, string newPassword)
        {
            directoryEntry.Invoke("ChangePassword", oldPassword, newPassword);
        }
        
        /// <summary>
        /// Removes the entry through its parent's Children collection, then closes both. The entry
        /// should not be used after this call.
        /// </summary>
        public static void Delete(this DirectoryEntry directoryEntry)
        {
            DirectoryEntry parent = directoryEntry.Parent;
            parent.Children.Remove(directoryEntry);
            parent.Close();

            directoryEntry.Close();
        }

        public static void AddUserToGroup(this DirectoryEntry groupEntry, DirectoryEntry userEntry)
        {
            // Passes the user's ADsPath to the group's native Add method. If either entry is the
            // wrong kind, the call does nothing and reports nothing.
            if (groupEntry.IsGroup() && userEntry.IsUser())
            {
                groupEntry.Invoke("Add", userEntry.Path);
            }
        }

        public static void RemoveUserFromGroup(this DirectoryEntry groupEntry, DirectoryEntry userEntry)
        {
            if (groupEntry.IsGroup() && userEntry.IsUser())
            {
                groupEntry.Invoke("Remove", userEntry.Path);
            }
        }

        /// <summary>
        /// Deferred: nothing runs, not even the Groups invocation, until the result is iterated.
        /// Each item is wrapped in a new DirectoryEntry, and a non-user gives an empty sequence.
        /// </summary>
        public static IEnumerable<DirectoryEntry> GetUserGroups(this DirectoryEntry directoryEntry)
        {
            if (directoryEntry.IsUser())
            {
                object groups = directoryEntry.Invoke("Groups");
                foreach (object member in (System.Collections.IEnumerable) groups)
                {
                    DirectoryEntry groupEntry = new DirectoryEntry(member);
                    yield return groupEntry;
                }
            }
        }

        /// <summary>
        /// Same pattern as GetUserGroups, applied to a group's Members. The members are not
        /// filtered by kind.
        /// </summary>
        public static IEnumerable<DirectoryEntry> GetGroupMembers(this DirectoryEntry directoryEntry)
        {
            if (directoryEntry.IsGroup())
            {
                object members = directoryEntry.Invoke("Members");
                foreach (object member in (System.Collections.IEnumerable) members)
                {
                    DirectoryEntry memberEntry = new DirectoryEntry(member);
                    yield return memberEntry;
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on SchemaClassName.
        /// </summary>
        public static bool IsUser(this DirectoryEntry directoryEntry)
        {
            return string.Equals(directoryEntry.SchemaClassName, "User");
        }

        public static bool IsGroup(this DirectoryEntry directoryEntry)
        {
            return string.Equals(directoryEntry.SchemaClassName, "Group");
        }

        public static bool IsUser(this Principal principal)
        {
            return principal is UserPrincipal;
        }

        public static bool IsGroup(this Principal principal)
        {
            return principal is GroupPrincipal;
        }

        public static void SetPassword(this UserPrincipal user, SecureString password)
        {
            user.SetPassword(password.ToUnsecureString());
        }
       
        /// <summary>
        /// Copies the secret into unmanaged memory and builds a managed string from it. The
        /// unmanaged copy is zeroed and freed in finally, even if the conversion throws. The
        /// returned string stays in managed memory until it is collected.
        /// </summary>
        public static string ToUnsecureString(this SecureString secureString)
        {
            IntPtr unmanagedPtr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
            try
            {
                return Marshal.PtrToStringUni(unmanagedPtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedPtr);
            }
        }

        /// <summary>
        /// Looks the group up by SamAccountName in the shared machine context, so an unsaved
        /// GroupPrincipal that carries only a name is enough.
        /// </summary>
        public static bool GroupExists(this GroupPrincipal groupPrincipal)
        {
            return GroupPrincipal.FindByIdentity(PrincipalContext, groupPrincipal.SamAccountName) != null;
        }

        public static bool MustChangePasswordAtNextLogon(this UserPrincipal user)
        {
            // Reads the first passwordExpired value of the underlying entry. Only a value of 1
            // gives true.
            DirectoryEntry underlyingEntry = user.GetUnderlyingObject() as DirectoryEntry;
            
            return Convert.ToInt32(underlyingEntry.Properties["passwordExpired"][0]) == 1;
        }

        /// <summary>
        /// Resolves the application group, then searches with a query-by-example GroupPrincipal
        /// carrying that group's SamAccountName. The members of every match are flattened, keeping
        /// only UserPrincipal members. The sequence is deferred, so members are read when it is
        /// iterated.
        /// </summary>
        public static IEnumerable<UserPrincipal> ApplicationUsers
        {
            get
            {
                GroupPrincipal applicationGroup = ApplicationGroupPrincipal;
 
                PrincipalSearcher principalSearcher = new PrincipalSearcher(new GroupPrincipal(PrincipalContext, applicationGroup.SamAccountName));
                PrincipalSearchResult<Principal> groups = principalSearcher.FindAll();
                if (groups != null)
                {
                    return groups.OfType<GroupPrincipal>().SelectMany(g => g.Members.OfType<UserPrincipal>());
                }

                return null;
            }
        }
        
        /// <summary>
        /// Query-by-example with an otherwise empty GroupPrincipal matches every group in the
        /// machine context.
        /// </summary>
        public static IEnumerable<Principal> AllGroups
        {
            get
            {
                GroupPrincipal groupPrincipal = new GroupPrincipal(PrincipalContext);

                PrincipalSearcher principalSearcher = new PrincipalSearcher(groupPrincipal);
                return principalSearcher.FindAll();
            }
        }

        /// <summary>
        /// Returns the group found under the fixed name or, when none exists, a new unsaved
        /// GroupPrincipal with that name; nothing here saves it.
        /// </summary>
        public static GroupPrincipal ApplicationGroupPrincipal
        {
            get
            {
                GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(PrincipalContext, "Zalvetor");
                if (groupPrincipal == null)
                {
                    groupPrincipal = new GroupPrincipal(PrincipalContext, "Zalvetor");
                }

                return groupPrincipal;
            }
        }

        /// <summary>
        /// Builds a throwaway GroupPrincipal only to carry the name into the extension overload
        /// above.
        /// </summary>
        public static bool GroupExists(string groupName)
        {
            return new GroupPrincipal(PrincipalContext, groupName).GroupExists();
        }
        
        /// <summary>
        /// Adds a child entry of class user under directoryEntry, sets its password and optional
        /// fields, commits it, and returns the GUID it has after the commit.
        /// </summary>
        public static string CreateUserAccount(this DirectoryEntry directoryEntry, string username, string password, string fullName,
            string description)
        {
            string guid = null;

            using (DirectoryEntry entry = directoryEntry.Children.Add(username, "user"))
            {
                entry.SetPassword(password);
                // A blank or whitespace-only description or full name is skipped, leaving that
                // property unset.
                if (!string.IsNullOrWhiteSpace(description))
                {
                    entry.SetDescription(description);
                }
                if (!string.IsNullOrWhiteSpace(fullName))
                {
                    entry.SetFullName(fullName);
                }

                // The Guid is read only after CommitChanges, once the new entry exists in the
                // store.
                entry.CommitChanges();  
                guid = entry.Guid.ToString();
                entry.Close();
            }

            return guid;
        }
        
        public static string CreateGroup(this DirectoryEntry directoryEntry, string groupName, string description)
        {
            string guid = null;

            // Same flow as CreateUserAccount but without a password. The description goes through
            // SetGroupDescription, which writes only when the entry reports the class Group.
            using (DirectoryEntry entry = directoryEntry.Children.Add(groupName, "Group"))
            {
                if (!string.IsNullOrWhiteSpace(description))
                {
                    entry.SetGroupDescription(description);
                }

                entry.CommitChanges();
                guid = entry.Guid.ToString();
            }

            return guid;
        }
    }
}
