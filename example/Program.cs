/*
 * Runs a host sequence in order: it registers a synchronization context in the shared container
 * and seeds a profile and a user through the data layer. It then logs in with the two command-line
 * arguments and prints what the logged-in user's cache allows. Last, it creates the matching
 * Windows group and account and lists the application users.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using Unity;
using Zalvetor.Exodus.Infrastructure.Synchronization;
using Zalvetor.UFEDPermissionManager;
using Zalvetor.UFEDPermissionManager.DAL;
using Zalvetor.UFEDPermissionManager.Enums;
using Zalvetor.UFEDPermissionManager.Managers;
using Zalvetor.UFEDPermissionManager.ViewModels;

namespace Example
{
    /// <summary>
    /// Does a host's part: adds a profile and a user, logs in with the user name and password
    /// given, and makes the user's Windows account in the application's group.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Anything but exactly a user name and a password prints the usage and exits with code
            // 2.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: mono Example.exe USERNAME PASSWORD");
                return 2;
            }
            // A console Main has no current synchronization context, so the adapter made here
            // posts its actions to the thread pool.
            Zalvetor.Exodus.Utilities.Unity.Instance.RegisterInstance<ISynchronizationContext>(new SynchronizationContextAdapter());

            // GetPermissions is read now, but the id filter is deferred and runs when AddProfile
            // enumerates the sequence.
            var permissions = DataProvider.GetPermissions().Where(p => new[] { 2, 5, 6, 32 }.Contains(p.Id));
            var profile = DataProvider.AddProfile("Examiner", "Logical extraction to a removable drive", permissions, null);
            // NetworkCredential only turns a plain string into a SecureString; the same name and
            // password are given to the Windows account below.
            DataProvider.AddUser("Example examiner", "examiner", new NetworkCredential("", "examiner-password").SecurePassword, profile.Id, null, true);

            var result = UsersManager.Login(args[0], new NetworkCredential("", args[1]).SecurePassword, false);
            Console.WriteLine("Login: " + result);
            if (result == LoginResult.Success)
            {
                var cache = UsersManager.Current.PermissionsCache;
                // Each PermissionModel property of the cache stands for one permission, so
                // reflection lists the allowed ones by property name.
                foreach (var property in typeof(PermissionsCache).GetProperties().Where(p => p.PropertyType == typeof(PermissionModel)))
                {
                    if (((PermissionModel)property.GetValue(cache)).IsAllowed)
                    {
                        Console.WriteLine("Allowed: " + property.Name);
                    }
                }
            }

            var machine = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");
            machine.CreateGroup("Zalvetor", "Application users");
            machine.CreateUserAccount("examiner", "examiner-password", "Example examiner", null);
            machine.Children.Find("Zalvetor", "group").AddUserToGroup(machine.Children.Find("examiner", "user"));
            Console.WriteLine("Application users: " + string.Join(", ", PermissionsExtensions.ApplicationUsers.Select(u => u.Name)));
            return 0;
        }
    }
}
