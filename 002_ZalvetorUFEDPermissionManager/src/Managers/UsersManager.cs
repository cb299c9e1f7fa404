/*
 * Holds the one logged-in session in the static Current property. A successful Login replaces
 * Current with a new instance. That instance gets its PermissionsCache from the user's stored
 * Profile, or AllAllowed when no credentials are given or no user or profile is found. IsLoggedIn
 * only reports that some Login has succeeded, since nothing shown sets Current back to null.
 * ChangePassword does not use the session: after two checks that throw SecurityException, it goes
 * straight to DataProvider.
 */
using System.Linq;
using System.Security;
using Zalvetor.Exodus.Utilities;
using Zalvetor.UFEDPermissionManager.DAL;
using Zalvetor.UFEDPermissionManager.DataObjects;
using Zalvetor.UFEDPermissionManager.Enums;
using Zalvetor.UFEDPermissionManager.Utils;

namespace Zalvetor.UFEDPermissionManager.Managers
{
    public class UsersManager
    {
        public static UsersManager Current { get; private set; }

        public static bool IsLoggedIn
        {
            get { return Current != null; }
        }

        public Profile Profile { get; private set; }
        public PermissionsCache PermissionsCache { get; private set; }

        UsersManager()
        {
            PermissionsCache = PermissionsCache.AllAllowed;
        }

        /// <summary>
        /// When user is null or DataProvider has no profile for it, this falls back to AllAllowed
        /// and leaves Profile null, so callers must not assume Profile is set.
        /// </summary>
        UsersManager(User user)
        {
            if (user != null)
            {
                Profile profile = DataProvider.GetProfile(user);
                if (profile != null)
                {
                    Profile = profile;
                    PermissionsCache = new PermissionsCache(profile);
                }
                else
                {
                    PermissionsCache = PermissionsCache.AllAllowed;
                }
            }
            else
            {
                PermissionsCache = PermissionsCache.AllAllowed;
            }
        }

        public static LoginResult Login()
        {
            Current = new UsersManager();

            return LoginResult.Success;
        }

        public static LoginResult Login(string username, SecureString password, bool adminOnly)
        {
            User user;
            // The out user is read only when LoginUser returns true. On failure Current keeps
            // whatever session was there before.
            bool isLoggedIn = DataProvider.LoginUser(username, password, adminOnly, out user);

            if (isLoggedIn)
            {
                Current = new UsersManager(user);

                return LoginResult.Success;
            }

            return LoginResult.Failure;
        }

        public static bool ChangePassword(User user, SecureString oldPassword, SecureString newPassword)
        {
            // Compares the plain-text contents, so two different SecureString instances holding
            // the same text are still rejected. This runs before any stored-user lookup.
            if (oldPassword.ToUnsecureString() == newPassword.ToUnsecureString())
            {
                throw new SecurityException("Old password must be different from new password!");
            }

            User storedUser = DataProvider.GetUsers().FirstOrDefault(u => u.Equals(user));
            // The stored password is treated as a hash and checked with MatchHash against the
            // plain old password.
            if (storedUser != null && !Security.MatchHash(storedUser.Password.ToUnsecureString(), oldPassword.ToUnsecureString()))
            {
                throw new SecurityException("Old password is incorrect!");
            }

            return DataProvider.ChangeUserPassword(user, newPassword);
        }

        public static bool AnyApplicationUsersExist
        {
            get { return DataProvider.AnyUsersExist(); }
        }
    }
}
