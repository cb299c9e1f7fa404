/*
 * Loads every category and permission once, in a static constructor, and builds lookup tables
 * keyed by category. Each instance then exposes one profile's models for named permissions and
 * selected categories. InitPermissions asks GetPermissionsForProfile for flattened category and
 * permission models, with each permission marked allowed or not. It then maps fixed Ids onto
 * properties through GetValueByKey. A null profile, used by AllAllowed, marks every permission
 * allowed. The static lookups GetCategory, GetSubCategories and GetSubPermissions read only the
 * tables built at type load.
 */
using Zalvetor.UFEDPermissionManager.DAL;
using Zalvetor.UFEDPermissionManager.DataObjects;
using Zalvetor.UFEDPermissionManager.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Zalvetor.UFEDPermissionManager.Managers
{
    public class PermissionsCache
    {
        /// <summary>
        /// Fixed category Ids set in the static constructor. They must match the Category.Id values
        /// from DataProvider for the category lookups in InitPermissions to find anything.
        /// </summary>
        public static readonly int CategoryId_Admin;
        public static readonly int CategoryId_ExtractionType;
        public static readonly int CategoryId_ExtractionLocation;
        public static readonly int CategoryId_LogicalExtraction;
        public static readonly int CategoryId_SIMDataExtraction;
        public static readonly int CategoryId_PasswordExtraction;
        public static readonly int CategoryId_DeviceTools;

        /// <summary>
        /// Maps each top-level category to its direct children. A category with a parent is never a
        /// key.
        /// </summary>
        private static readonly Dictionary<Category, IEnumerable<Category>>   _categoriesHierarchy;
        /// <summary>
        /// Maps every loaded category to the permissions whose CategoryId equals its Id.
        /// </summary>
        private static readonly Dictionary<Category, IEnumerable<Permission>> _permissionsHierarchy;
        private static readonly Dictionary<int, Category> _categoriesById;
        
        static PermissionsCache()
        {
            CategoryId_Admin = 1;
            CategoryId_ExtractionType = 2;
            CategoryId_ExtractionLocation = 3;
            CategoryId_LogicalExtraction = 4;
            CategoryId_SIMDataExtraction = 5;
            CategoryId_PasswordExtraction = 6;
            CategoryId_DeviceTools = 7;

            // AllCategories must be set first, because TopCategories is a deferred Where over it
            // that runs again on each enumeration.
            AllCategories = DataProvider.GetCategories();
            TopCategories = AllCategories.Where(c => !c.CategoryId.HasValue);

            // ToDictionary throws on a duplicate Id. That fails type initialization, so every
            // later use of the class throws TypeInitializationException.
            _categoriesById = AllCategories.ToDictionary(c => c.Id);
            // Stores only one level. A grandchild is never a key, so GetSubCategories returns null
            // for it. ToArray fixes each child list at load time.
            _categoriesHierarchy = TopCategories.ToDictionary(c => c,
                                                  c => (IEnumerable<Category>)AllCategories.Where(a => a.CategoryId == c.Id &&  a.CategoryId.HasValue).
                                                                                            ToArray());
            
            var permissions  = DataProvider.GetPermissions();
            // Permissions with no CategoryId go under key -1, so no category picks them up unless
            // one has Id -1.
            var permissionsByCategoryId = permissions.GroupBy(p => p.CategoryId).
                                                      ToDictionary(p => p.Key.GetValueOrDefault(-1),
                                                                   p => p.ToArray());

            // The indexer requires every category, top-level or nested, to own at least one
            // permission. A category with none throws KeyNotFoundException during type
            // initialization.
            _permissionsHierarchy = AllCategories.ToDictionary(c => c,
                                                               c => (IEnumerable<Permission>)permissionsByCategoryId[c.Id]);
        }
        
        /// <summary>
        /// Builds a new cache on each get, passing a null profile so every permission is marked
        /// allowed. It goes through the private constructor, which skips the profile null check.
        /// </summary>
        internal static PermissionsCache AllAllowed
        {
            get
            {
                var cache = new PermissionsCache();
                IEnumerable<PermissionModel> permissions;
                IEnumerable<CategoryModel> categories;
                GetPermissionsForProfile(null, out categories, out permissions);
                
                cache.InitPermissions(categories, permissions);
                return cache;   
            }
        }

        /// <summary>
        /// Leaves every property at its default until InitPermissions runs. Only AllAllowed uses
        /// it.
        /// </summary>
        private PermissionsCache()
        {}

        public PermissionsCache(Profile profile)
        {
            InitPermissions(profile);
        }
        
        /// <summary>
        /// Public, so an existing instance can be refilled for another profile. Every property is
        /// overwritten, and an Id that is not found yields the default value.
        /// </summary>
        public void InitPermissions(Profile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            IEnumerable<PermissionModel> permissions;
            IEnumerable<CategoryModel> categories;
            GetPermissionsForProfile(profile, out categories, out permissions);

            InitPermissions(categories, permissions);
        }

        private void InitPermissions(IEnumerable<CategoryModel> categories, IEnumerable<PermissionModel> permissions)
        {
            // Keys are Permission.Id and Category.Id, so the fixed numbers below select by stored
            // Id, not by position. Both maps throw ArgumentException on a duplicate Id.
            var permissionsByPermissionIds = permissions.ToDictionary(p => p.Permission.Id);
            var permissionsByCategoryIds   = categories.ToDictionary(c => c.Category.Id);
            
            // Each number is a stored Permission.Id. An Id absent from the data leaves the
            // property at default and only writes a trace line, for example an Id of 34 that is
            // not loaded.
            ManageUsers = GetValueByKey(permissionsByPermissionIds, "Permission", 1);
            FileSystemExtraction = GetValueByKey(permissionsByPermissionIds, "Permission", 2);
            CloneSIM = GetValueByKey(permissionsByPermissionIds, "Permission", 3);
            PhysicalExtraction = GetValueByKey(permissionsByPermissionIds, "Permission", 4);
            LogicalExtractionContentType_Phonebook = GetValueByKey(permissionsByPermissionIds, "Permission", 5);
            LogicalExtractionContentType_SMS = GetValueByKey(permissionsByPermissionIds, "Permission", 6);
            LogicalExtractionContentType_MMS = GetValueByKey(permissionsByPermissionIds, "Permission", 7);
            LogicalExtractionContentType_Email = GetValueByKey(permissionsByPermissionIds, "Permission", 8);
            LogicalExtractionContentType_InstantMessaging = GetValueByKey(permissionsByPermissionIds, "Permission", 9);
            LogicalExtractionContentType_Calendar = GetValueByKey(permissionsByPermissionIds, "Permission", 10);
            LogicalExtractionContentType_ApplicationData = GetValueByKey(permissionsByPermissionIds, "Permission", 11);
            LogicalExtractionContentType_Pictures = GetValueByKey(permissionsByPermissionIds, "Permission", 12);
            LogicalExtractionContentType_AudioMusic = GetValueByKey(permissionsByPermissionIds, "Permission", 13);
            LogicalExtractionContentType_Videos = GetValueByKey(permissionsByPermissionIds, "Permission", 14);
            LogicalExtractionContentType_Ringtones = GetValueByKey(permissionsByPermissionIds, "Permission", 15);
            LogicalExtractionContentType_CallLogs = GetValueByKey(permissionsByPermissionIds, "Permission", 16);
            LogicalExtractionContentType_UserDictionary = GetValueByKey(permissionsByPermissionIds, "Permission", 17);
            LogicalExtractionContentType_BrowsingData = GetValueByKey(permissionsByPermissionIds, "Permission", 18);
            LogicalExtractionContentType_Multimedia = GetValueByKey(permissionsByPermissionIds, "Permission", 19);
            SIMDataExtraction_IdenSIM = GetValueByKey(permissionsByPermissionIds, "Permission", 20);
            SIMDataExtraction_SIMCard = GetValueByKey(permissionsByPermissionIds, "Permission", 21);
            PasswordExtraction_DisplayOnly = GetValueByKey(permissionsByPermissionIds, "Permission", 22);
            PasswordExtraction_LocalDrive = GetValueByKey(permissionsByPermissionIds, "Permission", 23);
            PasswordExtraction_RemovableDrive = GetValueByKey(permissionsByPermissionIds, "Permission", 24);
            DeviceTools_BluetoothScan = GetValueByKey(permissionsByPermissionIds, "Permission", 25);
            DeviceTools_SwitchToCDMAOfflineMode = GetValueByKey(permissionsByPermissionIds, "Permission", 26);
            DeviceTools_TestPeekPokeFunctionality = GetValueByKey(permissionsByPermissionIds, "Permission", 27);
            DeviceTools_ActivateTomTomTripLog = GetValueByKey(permissionsByPermissionIds, "Permission", 28);
            DeviceTools_UninstallWindowsMobleClient = GetValueByKey(permissionsByPermissionIds, "Permission", 29);
            DeviceTools_UninstallAndroidClient = GetValueByKey(permissionsByPermissionIds, "Permission", 30);
            DeviceTools_ExitOdinMode = GetValueByKey(permissionsByPermissionIds, "Permission", 31);
            ExtractionLocation_RemovableDrive = GetValueByKey(permissionsByPermissionIds, "Permission", 32);
            ExtractionLocation_PC = GetValueByKey(permissionsByPermissionIds, "Permission", 33);
            ExtractionLocation_LocalFolder = GetValueByKey(permissionsByPermissionIds, "Permission", 34);

            // These lookups use the flattened category list, so a category is found at any depth
            // in the tree.
            Admin = GetValueByKey(permissionsByCategoryIds, "Category", CategoryId_Admin);
            ExtractionLocation = GetValueByKey(permissionsByCategoryIds, "Category", CategoryId_ExtractionLocation);
            LogicalExtraction = GetValueByKey(permissionsByCategoryIds, "Category", CategoryId_LogicalExtraction);
            SIMDataExtraction = GetValueByKey(permissionsByCategoryIds, "Category", CategoryId_SIMDataExtraction);
            PasswordExtraction = GetValueByKey(permissionsByCategoryIds, "Category", CategoryId_PasswordExtraction);
            DeviceTools = GetValueByKey(permissionsByCategoryIds, "Category", CategoryId_DeviceTools);
        }

        /// <summary>
        /// Returns the value for key, or default(T) when the key is absent. A miss writes the label
        /// and key to Trace, for example "Couldn't find Permission with the key '5'", and raises no
        /// exception.
        /// </summary>
        private static T GetValueByKey<T>(Dictionary<int, T> values, string category, int key)
        {
            T item;
            if( !values.TryGetValue(key, out item))
            {
                string errorMessage = string.Format("Couldn't find {0} with the key '{1}'", category, key);
                Trace.WriteLine(errorMessage);
            }
            return item;
        }
        
        /// <summary>
        /// Returns null for an unknown Id instead of throwing.
        /// </summary>
        public static Category GetCategory(int categoryId)
        {
            Category category;
            _categoriesById.TryGetValue(categoryId, out category);
            return category;
        }

        /// <summary>
        /// Returns null when the argument is not a top-level category. Because equality is by Id,
        /// any Category object with a top-level Id finds the entry. A null argument makes
        /// TryGetValue throw ArgumentNullException.
        /// </summary>
        public static IEnumerable<Category> GetSubCategories(Category category)
        {
            IEnumerable<Category> subCategories;
            _categoriesHierarchy.TryGetValue(category, out subCategories);
            return subCategories;
        }

        /// <summary>
        /// Works for top-level and nested categories alike. Returns null for a category whose Id
        /// was not loaded at type initialization.
        /// </summary>
        public static IEnumerable<Permission> GetSubPermissions(Category category)
        {
            IEnumerable<Permission> permissions;
            _permissionsHierarchy.TryGetValue(category, out permissions);
            return permissions;
        }

        /// <summary>
        /// Each property holds the model for the permission Id assigned to it in InitPermissions,
        /// or default when that Id was not found.
        /// </summary>
        public PermissionModel ManageUsers { get; private set; }
        public PermissionModel FileSystemExtraction { get; private set; }
        public PermissionModel CloneSIM { get; private set; }
        public PermissionModel PhysicalExtraction { get; private set; }
        public PermissionModel LogicalExtractionContentType_Phonebook { get; private set; }
        public PermissionModel LogicalExtractionContentType_SMS { get; private set; }
        public PermissionModel LogicalExtractionContentType_MMS { get; private set; }
        public PermissionModel LogicalExtractionContentType_Email { get; private set; }
        public PermissionModel LogicalExtractionContentType_InstantMessaging { get; private set; }
        public PermissionModel LogicalExtractionContentType_Calendar { get; private set; }
        public PermissionModel LogicalExtractionContentType_ApplicationData { get; private set; }
        public PermissionModel LogicalExtractionContentType_Pictures { get; private set; }
        public PermissionModel LogicalExtractionContentType_AudioMusic { get; private set; }
        public PermissionModel LogicalExtractionContentType_Videos { get; private set; }
        public PermissionModel LogicalExtractionContentType_Ringtones { get; private set; }
        public PermissionModel LogicalExtractionContentType_CallLogs { get; private set; }
        public PermissionModel LogicalExtractionContentType_UserDictionary { get; private set; }
        public PermissionModel LogicalExtractionContentType_BrowsingData { get; private set; }
        public PermissionModel LogicalExtractionContentType_Multimedia { get; private set; }
        public PermissionModel SIMDataExtraction_IdenSIM { get; private set; }
        public PermissionModel SIMDataExtraction_SIMCard { get; private set; }
        public PermissionModel PasswordExtraction_DisplayOnly { get; private set; }
        public PermissionModel PasswordExtraction_LocalDrive { get; private set; }
        public PermissionModel PasswordExtraction_RemovableDrive { get; private set; }
        public PermissionModel DeviceTools_BluetoothScan { get; private set; }
        public PermissionModel DeviceTools_SwitchToCDMAOfflineMode { get; private set; }
        public PermissionModel DeviceTools_TestPeekPokeFunctionality { get; private set; }
        public PermissionModel DeviceTools_ActivateTomTomTripLog { get; private set; }
        public PermissionModel DeviceTools_UninstallWindowsMobleClient { get; private set; }
        public PermissionModel DeviceTools_UninstallAndroidClient { get; private set; }
        public PermissionModel DeviceTools_ExitOdinMode { get; private set; }
        public PermissionModel ExtractionLocation_RemovableDrive { get; private set; }
        public PermissionModel ExtractionLocation_PC { get; private set; }
        public PermissionModel ExtractionLocation_LocalFolder { get; private set; }


        /// <summary>
        /// Models for the categories picked out by the CategoryId_ constants.
        /// </summary>
        public CategoryModel Admin { get; private set; }
        public CategoryModel ExtractionLocation { get; private set; }
        public CategoryModel LogicalExtraction { get; private set; }
        public CategoryModel SIMDataExtraction { get; private set; }
        public CategoryModel PasswordExtraction { get; private set; }
        public CategoryModel DeviceTools { get; private set; }
        

        /// <summary>
        /// Set once in the static constructor. TopCategories lazily filters AllCategories down to
        /// categories with no parent.
        /// </summary>
        public static IEnumerable<Category> AllCategories { get; private set; }
        public static IEnumerable<Category> TopCategories { get; private set; }

        /// <summary>
        /// Gets all available permissions for the selected profile.
        /// </summary>
        private static void GetPermissionsForProfile(Profile profile, out IEnumerable<CategoryModel> categories, out IEnumerable<PermissionModel> permissions)
        {
            // ToArray keeps a single set of CategoryModel objects. The permissions and categories
            // returned below then come from the same models, not from separate ones built by
            // running the Select again.
            var topCategories = TopCategories.Select(c => new CategoryModel(c)).ToArray();
            var dbPermissions = profile != null
                                ? DataProvider.GetPermissions(profile)
                                : DataProvider.GetPermissions();

            // Used only as a set of allowed Ids. ToDictionary throws on a duplicate permission Id.
            var setPermissions = dbPermissions.ToDictionary(p => p.Id);
            // Materialized so the IsAllowed writes below land on the same objects the caller
            // receives.
            permissions = topCategories.SelectMany(c => c.GetFlatPermissions()).ToArray();
            if(profile != null)
            {
                foreach (var p in permissions)
                {
                    // A permission is allowed only if its Id is among those DataProvider returned
                    // for the profile. For example, a profile that returns Ids 1 and 5 leaves
                    // ManageUsers and LogicalExtractionContentType_Phonebook allowed and every
                    // other permission false.
                    p.IsAllowed = setPermissions.ContainsKey(p.Permission.Id);
                }
            }
            else
            {
                foreach (var p in permissions)
                {
                    // With no profile every permission is allowed, which is how AllAllowed grants
                    // everything.
                    p.IsAllowed = true;
                }
            }

            // ToArray runs the lazy walk once and fixes the flat list.
            categories = GetFlatCategories(topCategories).ToArray();
        }

        /// <summary>
        /// Walks depth-first, yielding a parent before its children. A top category A with children
        /// B (which has D) and C yields A, B, D, C. A null Categories list ends that branch.
        /// </summary>
        private static IEnumerable<CategoryModel> GetFlatCategories(IEnumerable<CategoryModel> categories)
        {
            foreach (var category in categories)
            {
                yield return category;
                if (category.Categories != null)
                {
                    var flatChildCategories = GetFlatCategories(category.Categories);
                    foreach (var c in flatChildCategories)
                    {
                        yield return c;
                    }
                }
            }
        }
    }
}
