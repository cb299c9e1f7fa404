/*
 * Exercises the permission manager's data layer and caches against the seeded database. Crime
 * types and profiles are created, changed and deleted through DataProvider, and the category and
 * permission tree is checked against fixed seeded ids. PermissionsCache and CategoryModel are
 * checked to derive each category's state from the permissions a profile grants. The static
 * helpers build unique names, secure strings and permission sets from ids, so each test's rows are
 * read by no other test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using Xunit;
using Zalvetor.UFEDPermissionManager.DAL;
using Zalvetor.UFEDPermissionManager.DataObjects;
using Zalvetor.UFEDPermissionManager.Managers;
using Zalvetor.UFEDPermissionManager.ViewModels;

namespace Zalvetor.UFEDPermissionManager.Tests
{
    /// <summary>
    /// Runs on the Permissions.db that the build lays next to the tests; every test makes rows of
    /// its own, under names of its own.
    /// </summary>
    public class PermissionManagerTests
    {
        /// <summary>
        /// The N format gives 32 hex digits without hyphens, so names made in earlier runs on the
        /// same file do not collide.
        /// </summary>
        internal static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N");

        internal static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (var c in text)
            {
                secure.AppendChar(c);
            }
            return secure;
        }

        /// <summary>
        /// Ids with no seeded permission are dropped silently, and the filter runs only when the
        /// result is enumerated.
        /// </summary>
        internal static IEnumerable<Permission> Permissions(params int[] ids) => DataProvider.GetPermissions().Where(p => ids.Contains(p.Id));

        internal static Profile AddProfile(params int[] permissionIds) => DataProvider.AddProfile(Unique("profile"), "test", Permissions(permissionIds), null);

        /// <summary>
        /// Sorting makes comparisons independent of the order in which the data layer returns rows.
        /// </summary>
        private static int[] Ids(IEnumerable<Permission> permissions) => permissions.Select(p => p.Id).OrderBy(id => id).ToArray();

        /// <summary>
        /// Both ends are included: Range(5, 20) gives 16 ids, 5 to 20.
        /// </summary>
        private static int[] Range(int first, int last) => Enumerable.Range(first, last - first + 1).ToArray();

        [Fact]
        public void CrimeTypesAreAddedUpdatedAndDeleted()
        {
            var name = Unique("crime");
            Assert.True(DataProvider.AddCrimeType(name, "first"));
            var crimeType = DataProvider.GetCrimeTypes().Single(c => c.Name == name);
            Assert.Equal("first", crimeType.Description);

            Assert.True(DataProvider.UpdateCrimeType(crimeType, name, "second"));
            Assert.Equal("second", DataProvider.GetCrimeTypes().Single(c => c.Id == crimeType.Id).Description);

            Assert.True(DataProvider.DeleteCrimeType(crimeType));
            Assert.DoesNotContain(DataProvider.GetCrimeTypes(), c => c.Id == crimeType.Id);
            // Once the row is gone, delete and update report false instead of throwing.
            Assert.False(DataProvider.DeleteCrimeType(crimeType));
            Assert.False(DataProvider.UpdateCrimeType(crimeType, name, "third"));
        }

        [Fact]
        public void CategoriesAndPermissionsFormTheTree()
        {
            // The seeded tree has seven categories, permission ids 1 to 34 without gaps, and four
            // top categories, with 4, 5 and 6 being sub-categories of Extraction Type.
            Assert.Equal(7, DataProvider.GetCategories().Count());
            Assert.Equal(Range(1, 34), Ids(DataProvider.GetPermissions()));
            Assert.Equal(new[] { 1, 2, 3, 7 }, PermissionsCache.TopCategories.Select(c => c.Id).OrderBy(id => id));

            var extractionType = PermissionsCache.GetCategory(PermissionsCache.CategoryId_ExtractionType);
            Assert.Equal("Extraction Type", extractionType.Name);
            Assert.Null(PermissionsCache.GetCategory(99));
            Assert.Equal(new[] { 4, 5, 6 }, PermissionsCache.GetSubCategories(extractionType).Select(c => c.Id));
            // A category without sub-categories can yield null or an empty sequence; CategoryModel
            // treats both as having none.
            Assert.Null(PermissionsCache.GetSubCategories(PermissionsCache.GetCategory(PermissionsCache.CategoryId_LogicalExtraction)));
            Assert.Empty(PermissionsCache.GetSubCategories(PermissionsCache.GetCategory(PermissionsCache.CategoryId_Admin)));
            // GetSubPermissions gives only the category's direct permissions, not those of its
            // sub-categories.
            Assert.Equal(new[] { 2, 3, 4 }, Ids(PermissionsCache.GetSubPermissions(extractionType)));

            var simDataExtraction = PermissionsCache.GetCategory(PermissionsCache.CategoryId_SIMDataExtraction);
            Assert.Equal(new[] { 20, 21 }, Ids(DataProvider.GetPermissions(simDataExtraction)));
        }

        [Fact]
        public void ProfilesKeepTheirPermissionsAndCrimeTypes()
        {
            var crimeNames = new[] { Unique("crime"), Unique("crime") };
            foreach (var crimeName in crimeNames)
            {
                DataProvider.AddCrimeType(crimeName, null);
            }
            var crimeTypes = crimeNames.Select(n => DataProvider.GetCrimeTypes().Single(c => c.Name == n)).ToArray();
            var name = Unique("profile");

            // The profile starts with the first crime type only; the update below swaps in the
            // second.
            var profile = DataProvider.AddProfile(name, "first", Permissions(1, 2), crimeTypes.Take(1));
            Assert.Equal(name, profile.Name);
            Assert.Contains(DataProvider.GetProfiles(), p => p.Equals(profile) && p.Description == "first");
            Assert.Equal(new[] { 1, 2 }, Ids(DataProvider.GetPermissions(profile)));
            Assert.Equal(crimeTypes[0].Id, DataProvider.GetCrimeTypes(profile).Single().Id);

            Assert.True(DataProvider.UpdateProfile(profile, name, "second", Permissions(3), crimeTypes.Skip(1)));
            Assert.Equal("second", DataProvider.GetProfiles().Single(p => p.Equals(profile)).Description);
            Assert.Equal(new[] { 3 }, Ids(DataProvider.GetPermissions(profile)));
            Assert.Equal(crimeTypes[1].Id, DataProvider.GetCrimeTypes(profile).Single().Id);

            // SetPermissions replaces the whole set: {3} becomes {4, 5}.
            DataProvider.SetPermissions(profile, Permissions(4, 5));
            Assert.Equal(new[] { 4, 5 }, Ids(DataProvider.GetPermissions(profile)));

            Assert.True(DataProvider.DeleteProfile(profile));
            Assert.DoesNotContain(DataProvider.GetProfiles(), p => p.Equals(profile));
            // Lookups for a deleted profile give empty sequences rather than failing.
            Assert.Empty(DataProvider.GetPermissions(profile));
            Assert.Empty(DataProvider.GetCrimeTypes(profile));
            Assert.False(DataProvider.DeleteProfile(profile));
            Assert.False(DataProvider.UpdateProfile(profile, name, "third", null, null));
        }

        [Fact]
        public void PermissionsCacheAllowsExactlyTheProfilesPermissions()
        {
            // Ids 1, 2 and 5 to 20, eighteen in all.
            var allowed = new[] { 1, 2 }.Concat(Range(5, 20)).ToArray();
            var cache = new PermissionsCache(AddProfile(allowed));

            var properties = typeof(PermissionsCache).GetProperties().Where(p => p.PropertyType == typeof(PermissionModel)).ToArray();
            // One PermissionModel property per seeded permission, each named after its permission.
            Assert.Equal(34, properties.Length);
            foreach (var property in properties)
            {
                var permission = (PermissionModel)property.GetValue(cache);
                Assert.Equal(property.Name, permission.Permission.Name);
                Assert.Equal(allowed.Contains(permission.Permission.Id), permission.IsAllowed);
            }
            Assert.True(cache.Admin.IsAllowed);
            Assert.True(cache.LogicalExtraction.IsAllowed);
            // SIM Data Extraction holds 20 and 21, and only 20 is granted, so its state is mixed
            // and reads null.
            Assert.Null(cache.SIMDataExtraction.IsAllowed);
            Assert.False(cache.DeviceTools.IsAllowed);

            // Re-initialising the same cache with ids 25 to 31 recomputes every state instead of
            // keeping those of the first profile.
            cache.InitPermissions(AddProfile(Range(25, 31)));
            Assert.False(cache.ManageUsers.IsAllowed);
            Assert.False(cache.Admin.IsAllowed);
            Assert.True(cache.DeviceTools_ExitOdinMode.IsAllowed);
            Assert.True(cache.DeviceTools.IsAllowed);

            Assert.Throws<ArgumentNullException>(() => new PermissionsCache(null));
        }

        [Fact]
        public void CategoryModelFollowsThePermissionsUnderIt()
        {
            var extractionType = new CategoryModel(PermissionsCache.GetCategory(PermissionsCache.CategoryId_ExtractionType));
            // Flattening lists Extraction Type's own 2, 3 and 4 first, then each sub-category's
            // permissions, giving 2 to 24; a fresh model starts at false.
            Assert.Equal(Range(2, 24), extractionType.GetFlatPermissions().Select(p => p.Permission.Id));
            Assert.False(extractionType.IsAllowed);

            var changes = new List<string>();
            // Subscribed after construction, so only changes made by the steps below are recorded.
            extractionType.PropertyChanged += (sender, args) => changes.Add(args.PropertyName);
            var simDataExtraction = extractionType.Categories.Single(c => c.Category.Id == PermissionsCache.CategoryId_SIMDataExtraction);

            // Allowing one SIM permission recalculates that category and, through its parent link,
            // Extraction Type: both go from false to null.
            simDataExtraction.Permissions.First().IsAllowed = true;
            Assert.Null(simDataExtraction.IsAllowed);
            Assert.Null(extractionType.IsAllowed);
            // One entry only, because IsAllowed raises PropertyChanged just when the value
            // changes.
            Assert.Equal(new[] { "IsAllowed" }, changes);

            // Setting all 23 permissions passes through mixed states before every category ends at
            // true.
            foreach (var permission in extractionType.GetFlatPermissions())
            {
                permission.IsAllowed = true;
            }
            Assert.True(simDataExtraction.IsAllowed);
            Assert.True(extractionType.IsAllowed);
        }
    }
}
