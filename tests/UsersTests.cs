/*
 * Tests how users are kept by DataProvider, logged in through UsersManager and backed by Windows
 * accounts and groups through DirectoryEntry extension methods. Profiles, fresh names and secure
 * strings come from the helpers of PermissionManagerTests, imported statically. The tests share
 * static state, both the user store and the in-memory account store, so each one makes its own
 * uniquely named users, and the admin test first deletes every user.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Security;
using Xunit;
using Zalvetor.UFEDPermissionManager.DAL;
using Zalvetor.UFEDPermissionManager.DataObjects;
using Zalvetor.UFEDPermissionManager.Enums;
using Zalvetor.UFEDPermissionManager.Managers;
using Zalvetor.UFEDPermissionManager.Utils;
using static Zalvetor.UFEDPermissionManager.Tests.PermissionManagerTests;

namespace Zalvetor.UFEDPermissionManager.Tests
{
    public class UsersTests
    {
        /// <summary>
        /// Each call gives the user a fresh username from Unique, so repeated calls never clash in
        /// the shared store.
        /// </summary>
        private static User AddUser(Profile profile, string password, bool enabled = true) =>
            DataProvider.AddUser("Test user", Unique("user"), Secure(password), profile.Id, "test", enabled);

        /// <summary>
        /// Reads the password back from GetUsers rather than from the object that was returned, so
        /// the checks see what the store actually holds; Single fails if the user is missing or
        /// appears twice.
        /// </summary>
        private static string StoredHash(User user) => DataProvider.GetUsers().Single(u => u.Equals(user)).Password.ToUnsecureString();

        [Fact]
        public void UsersAreAddedUpdatedAndDeleted()
        {
            var profile = AddProfile(2);
            var otherProfile = AddProfile(3);

            var user = AddUser(profile, "secret");
            var hash = StoredHash(user);
            // The store keeps a hash rather than the plain text, yet MatchHash still accepts the
            // original password.
            Assert.NotEqual("secret", hash);
            Assert.True(Security.MatchHash(hash, "secret"));
            Assert.Contains(DataProvider.GetUsers(), u => u.Equals(user) && u.Username == user.Username && u.Enabled);
            Assert.Equal(profile, DataProvider.GetProfile(user));

            // A null password leaves the stored hash unchanged, as the last check of this block
            // shows; the name, profile and Enabled are replaced.
            Assert.True(DataProvider.UpdateUser(user, "Renamed", null, otherProfile.Id, "other", false));
            var updated = DataProvider.GetUsers().Single(u => u.Equals(user));
            Assert.Equal("Renamed", updated.DisplayName);
            Assert.False(updated.Enabled);
            Assert.Equal(otherProfile, DataProvider.GetProfile(updated));
            Assert.Equal(hash, StoredHash(user));

            Assert.True(DataProvider.UpdateUser(user, "Renamed", Secure("changed"), otherProfile.Id, "other", true));
            Assert.True(Security.MatchHash(StoredHash(user), "changed"));

            // A second delete of the same user returns false instead of throwing.
            Assert.True(DataProvider.DeleteUser(user));
            Assert.DoesNotContain(DataProvider.GetUsers(), u => u.Equals(user));
            Assert.False(DataProvider.DeleteUser(user));
        }

        [Fact]
        public void AnAdminIsAnEnabledUserWithAnAdminPermission()
        {
            // Clearing every user makes the empty case testable, since other tests leave their
            // users behind.
            foreach (var user in DataProvider.GetUsers())
            {
                DataProvider.DeleteUser(user);
            }
            Assert.False(UsersManager.AnyApplicationUsersExist);
            Assert.False(DataProvider.AnyAdminUserExists());

            // A user whose profile lacks permission 1 counts as an application user but not as an
            // admin.
            AddUser(AddProfile(2), "secret");
            Assert.True(UsersManager.AnyApplicationUsersExist);
            Assert.False(DataProvider.AnyAdminUserExists());

            var adminProfile = AddProfile(1);
            // A disabled user with the admin profile is not enough; only the enabled one added
            // next makes AnyAdminUserExists true.
            AddUser(adminProfile, "secret", enabled: false);
            Assert.False(DataProvider.AnyAdminUserExists());

            AddUser(adminProfile, "secret");
            Assert.True(DataProvider.AnyAdminUserExists());
        }

        [Fact]
        public void LoginSetsTheCurrentUsersPermissions()
        {
            var adminProfile = AddProfile(1, 2);
            var plainProfile = AddProfile(2);
            var admin = AddUser(adminProfile, "secret");
            var plain = AddUser(plainProfile, "secret");
            var disabled = AddUser(adminProfile, "secret", enabled: false);

            // Permission 2 alone allows FileSystemExtraction but not ManageUsers.
            Assert.Equal(LoginResult.Success, UsersManager.Login(plain.Username, Secure("secret"), false));
            Assert.True(UsersManager.IsLoggedIn);
            Assert.Equal(plainProfile, UsersManager.Current.Profile);
            Assert.True(UsersManager.Current.PermissionsCache.FileSystemExtraction.IsAllowed);
            Assert.False(UsersManager.Current.PermissionsCache.ManageUsers.IsAllowed);

            // A wrong password, a disabled user and an unknown name all give the same Failure.
            Assert.Equal(LoginResult.Failure, UsersManager.Login(plain.Username, Secure("wrong"), false));
            Assert.Equal(LoginResult.Failure, UsersManager.Login(disabled.Username, Secure("secret"), false));
            Assert.Equal(LoginResult.Failure, UsersManager.Login(Unique("nobody"), Secure("secret"), false));
            // With the last argument true, the correct password is still refused for a user
            // without permission 1, while the admin below succeeds.
            Assert.Equal(LoginResult.Failure, UsersManager.Login(plain.Username, Secure("secret"), true));

            Assert.Equal(LoginResult.Success, UsersManager.Login(admin.Username, Secure("secret"), true));
            Assert.Equal(adminProfile, UsersManager.Current.Profile);
            Assert.True(UsersManager.Current.PermissionsCache.ManageUsers.IsAllowed);

            // Login with no arguments succeeds with no profile, yet DeviceTools is still allowed.
            Assert.Equal(LoginResult.Success, UsersManager.Login());
            Assert.Null(UsersManager.Current.Profile);
            Assert.True(UsersManager.Current.PermissionsCache.DeviceTools.IsAllowed);
        }

        [Fact]
        public void ChangePasswordReplacesTheOldOne()
        {
            var user = AddUser(AddProfile(2), "old");

            // A null password returns true and leaves the old password valid, as the next login
            // shows.
            Assert.True(DataProvider.ChangeUserPassword(user, null));
            Assert.Equal(LoginResult.Success, UsersManager.Login(user.Username, Secure("old"), false));
            // Reusing the old password as the new one throws, and so does giving a wrong old
            // password.
            Assert.Throws<SecurityException>(() => UsersManager.ChangePassword(user, Secure("old"), Secure("old")));
            Assert.Throws<SecurityException>(() => UsersManager.ChangePassword(user, Secure("wrong"), Secure("new")));
            Assert.True(UsersManager.ChangePassword(user, Secure("old"), Secure("new")));

            Assert.Equal(LoginResult.Failure, UsersManager.Login(user.Username, Secure("old"), false));
            Assert.Equal(LoginResult.Success, UsersManager.Login(user.Username, Secure("new"), false));
        }

        [Fact]
        public void WindowsAccountsAndGroupsAreManaged()
        {
            // A path ending in ",computer" binds to the machine itself rather than to an account.
            var machine = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");
            var otherGroupName = Unique("group");
            // CreateGroup must return a non-empty Guid string, which the stub assigns only in
            // CommitChanges.
            Assert.NotEqual(Guid.Empty.ToString(), machine.CreateGroup("Zalvetor", "Application users"));
            machine.CreateGroup(otherGroupName, null);
            Assert.True(PermissionsExtensions.GroupExists(otherGroupName));
            Assert.False(PermissionsExtensions.GroupExists(Unique("group")));
            Assert.Contains(PermissionsExtensions.AllGroups, g => g.Name == otherGroupName && g.IsGroup());

            Assert.NotNull(machine.CreateUserAccount("alice", "first", "Alice Liddell", "Reads the logs"));
            // The schema names are lowercase here, but they are matched because the store compares
            // them ignoring case.
            var alice = machine.Children.Find("alice", "user");
            var group = machine.Children.Find("Zalvetor", "group");
            Assert.True(alice.IsUser());
            Assert.Equal("Alice Liddell", alice.GetFullName());
            Assert.Equal("Reads the logs", alice.GetDescription());
            // A user has no group description and a group has no full name, so both read back as
            // null.
            Assert.Null(alice.GetGroupDescription());
            Assert.Null(group.GetFullName());
            Assert.Equal("Application users", group.GetGroupDescription());

            group.AddUserToGroup(alice);
            // Single holds only while alice is the only member of that group.
            var applicationUser = PermissionsExtensions.ApplicationUsers.Single();
            Assert.Equal("alice", applicationUser.Name);
            Assert.Equal(new[] { "Zalvetor" }, alice.GetUserGroups().Select(g => g.GetName()));
            Assert.Equal(new[] { "alice" }, group.GetGroupMembers().Select(m => m.GetName()));

            // New users start with PasswordExpired set to 0; setting it to 1 turns on
            // MustChangePasswordAtNextLogon.
            Assert.False(applicationUser.MustChangePasswordAtNextLogon());
            alice.Properties["PasswordExpired"].Value = 1;
            Assert.True(applicationUser.MustChangePasswordAtNextLogon());

            // ChangePassword needs the current password, so reusing "first" fails. SetPassword
            // needs none, and the "fourth" set through applicationUser is what makes the last
            // change succeed.
            alice.ChangePassword("first", "second");
            Assert.ThrowsAny<Exception>(() => alice.ChangePassword("first", "third"));
            alice.SetPassword("third");
            applicationUser.SetPassword(Secure("fourth"));
            alice.ChangePassword("fourth", "fifth");

            alice.SetFullName("Alice Hargreaves");
            alice.SetDescription("Writes the logs");
            // The rename takes effect right away in the store, so GetName sees it without a
            // further lookup.
            alice.SetName("alice.h");
            Assert.Equal("Alice Hargreaves", alice.GetFullName());
            Assert.Equal("Writes the logs", alice.GetDescription());
            Assert.Equal("alice.h", alice.GetName());

            // Removing alice from the group drops her from ApplicationUsers and leaves her with no
            // groups.
            group.RemoveUserFromGroup(alice);
            Assert.Empty(PermissionsExtensions.ApplicationUsers);
            Assert.Empty(alice.GetUserGroups());

            alice.Delete();
            // Find throws once the renamed account has been deleted.
            Assert.ThrowsAny<Exception>(() => machine.Children.Find("alice.h", "user"));
        }
    }
}
