/*
 * Reads and writes crime types, categories, permissions, profiles and users in a SQLite database,
 * and turns rows into data objects. Every public method opens its own connection from the static
 * connection string. Every write runs inside a transaction, and the connection is closed before
 * the method returns, so no connection or transaction is shared between calls. Private helpers
 * build parameterized commands, run batches and map nullable columns. Profile writes reuse command
 * lists that replace a profile's link rows in ProfilesPermissions and ProfilesCrimeTypes.
 * Passwords are stored as hashes made by Security.CreateHash and are checked with
 * Security.MatchHash at login.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Security;
using Zalvetor.UFEDPermissionManager.DataObjects;
using Zalvetor.UFEDPermissionManager.Properties;
using Zalvetor.UFEDPermissionManager.Utils;

namespace Zalvetor.UFEDPermissionManager.DAL
{
    /// <summary>
    /// All members are static, and the only shared value is the read-only connection string, so
    /// callers never create an instance or pass a connection in.
    /// </summary>
    public class DataProvider
    {
        /// <summary>
        /// Read once, when the type is first initialized. Every connection and GetDatabaseFilename
        /// use this same string, so a settings change made after that point has no effect here.
        /// </summary>
        private static readonly String ConnectionString = Settings.Default.ConnectionString;

        /// <summary>
        /// Returns a connection that is already open and that the caller owns. Every caller here
        /// wraps it in using and also calls Close in a finally block, so it is closed even when an
        /// exception is thrown.
        /// </summary>
        private static SQLiteConnection GetConnection()
        {
            var connection = new SQLiteConnection(ConnectionString);
            connection.Open();

            return connection;
        }

        /// <summary>
        /// Runs a read-only query on a fresh connection without a transaction. An empty result
        /// gives an empty array, never null.
        /// </summary>
        private static IEnumerable<DbDataRecord> GetRecords(String query, params SQLiteParameter[] parameters)
        {
            using (var connection = GetConnection())
            {
                try
                {
                    using (var command = CreateCommand(query, connection, parameters))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            // ToArray is required because it walks the reader while the reader and
                            // connection are still open. A deferred Cast would instead be
                            // enumerated by the caller after both had been disposed.
                            return reader.Cast<DbDataRecord>().ToArray();
                        }
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Inserts a row and then reads it back inside one transaction, so the select sees the new
        /// row before it is committed. The same parameter objects are added to both commands, so
        /// the select may use any of the insert's parameter names.
        /// </summary>
        private static DbDataRecord InsertRecord(String insertQuery, String selectQuery,
                                                 params SQLiteParameter[] parameters)
        {
            using (var connection = GetConnection())
            {
                try
                {
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        // Execute insert command
                        using (var insertCommand = CreateCommand(insertQuery, connection, transaction))
                        {
                            if (parameters != null)
                            {
                                insertCommand.Parameters.AddRange(parameters);
                            }

                            int nonQueryResult = insertCommand.ExecuteNonQuery();
                            // An insert that touches no rows is undone, and null tells the caller
                            // that nothing was added.
                            if (nonQueryResult < 1)
                            {
                                transaction.Rollback();
                                return null;
                            }
                        }

                        var selectCommand = CreateCommand(selectQuery, connection, transaction);
                        try
                        {
                            if (parameters != null)
                            {
                                selectCommand.Parameters.AddRange(parameters);
                            }

                            DbDataRecord record;
                            using (var reader = selectCommand.ExecuteReader())
                            {
                                // Takes only the first matching row, and gives null when the
                                // select matches nothing; that null is still returned after
                                // Commit.
                                record = reader.Cast<DbDataRecord>().FirstOrDefault();
                            }
                            // Commit runs only after the reader is closed. An exception in the
                            // select skips Commit, and disposing the uncommitted transaction
                            // undoes the insert.
                            transaction.Commit();
                            return record;
                        }
                        finally
                        {
                            if (selectCommand != null)
                            {
                                selectCommand.Dispose();
                            }
                        }
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Wraps one statement as a one-element batch, so it follows the rollback-on-zero-rows rule
        /// of the array overload. Callers treat a result above 0 as success.
        /// </summary>
        private static int ExecuteNonQuery(string query, params SQLiteParameter[] parameters)
        {
            return ExecuteNonQuery(new [] { query }, parameters);
        }

        /// <summary>
        /// Runs each query in turn inside one transaction, adds the same parameters to every
        /// command, and returns the sum of affected rows. If any statement affects zero rows,
        /// everything already run is rolled back and 0 is returned. For example, statements that
        /// affect 1 and 3 rows return 4, but 1 followed by 0 returns 0 and undoes the first change.
        /// An empty array commits nothing and returns 0.
        /// </summary>
        private static int ExecuteNonQuery(string[] queries, params SQLiteParameter[] parameters)
        {
            int nonQueryResult = 0;
            using (var connection = GetConnection())
            {
                try
                {
                    using (var transaction = connection.BeginTransaction())
                    {
                        foreach (string query in queries)
                        {
                            var command = CreateCommand(query,connection);
                            try
                            {
                                if (parameters != null)
                                {
                                    command.Parameters.AddRange(parameters);
                                }
                                int result = command.ExecuteNonQuery();
                                if (result == 0)
                                {
                                    transaction.Rollback();
                                    return 0;
                                }
                                nonQueryResult += result;
                            }
                            finally
                            {
                                if (command != null)
                                {
                                    command.Dispose();
                                }
                            }
                        }

                        transaction.Commit();
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
            return nonQueryResult;
        }

        /// <summary>
        /// Takes ownership of the given commands: each one is bound to this connection and
        /// transaction, run, and then disposed. Row counts are ignored, so a DELETE that matches
        /// nothing does not stop the batch. An exception skips Commit, so the whole batch is undone
        /// when the transaction is disposed.
        /// </summary>
        private static void ExecuteNonQuery(IEnumerable<SQLiteCommand> commands)
        {
            using (var connection = GetConnection())
            {
                try
                {
                    using (var transaction = connection.BeginTransaction())
                    {
                        foreach (SQLiteCommand command in commands)
                        {
                            using (command)
                            {
                                command.Connection = connection;
                                command.Transaction = transaction;
                                command.ExecuteNonQuery();
                            }
                        }

                        transaction.Commit();
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Builds a command with no connection, so callers must set Connection, and Transaction
        /// when one is open, before running it. A null array, passed explicitly, adds no
        /// parameters.
        /// </summary>
        private static SQLiteCommand CreateCommand(String query, params SQLiteParameter[] parameters)
        {
            var command = new SQLiteCommand(query);
            if (parameters != null)
            {
                command.Parameters.AddRange(parameters);
            }
            return command;
        }

        /// <summary>
        /// The CreateCommand overloads chain together: this one adds the connection on top of the
        /// parameters, and the next one also adds the transaction.
        /// </summary>
        private static SQLiteCommand CreateCommand(String query, SQLiteConnection connection,
                                                   params SQLiteParameter[] parameters)
        {
            var command = CreateCommand(query, parameters);
            command.Connection = connection;
            return command;
        }

        /// <summary>
        /// Used for every command that must take part in an open transaction, so that its changes
        /// commit or roll back together with the others.
        /// </summary>
        private static SQLiteCommand CreateCommand(String query, SQLiteConnection connection,
                                                   SQLiteTransaction transaction, params SQLiteParameter[] parameters)
        {
            var command = CreateCommand(query, connection, parameters);
            command.Transaction = transaction;
            return command;
        }

        /// <summary>
        /// Maps both a null reference and DBNull to null, and converts any other stored value to
        /// text. A numeric column read here therefore comes back in its string form.
        /// </summary>
        private static string GetString(DbDataRecord record, string fieldName)
        {
            object o = record[fieldName];
            if (o == null || o == DBNull.Value)
            {
                return null;
            }
            return Convert.ToString(o);
        }

        /// <summary>
        /// Returns null for a missing value (null or DBNull) and converts anything else with
        /// Convert.ToInt32, so a value stored as a wider integer type is narrowed. A value outside
        /// the Int32 range throws OverflowException, and non-numeric text throws FormatException.
        /// </summary>
        private static int? GetInt(DbDataRecord record, string fieldName)
        {
            object value = record[fieldName];

            if (value == null || value == DBNull.Value)
            {
                return null;
            }
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Extracts the file path from the connection string, assuming that Data Source= is its
        /// first key and that the first semicolon ends its value. For example, with Data
        /// Source=perm.db;Version=3 the start index is 0 + 12 = 12. The semicolon is at 19, so the
        /// length is 19 − 12 = 7 and the result is perm.db.
        /// </summary>
        public static String GetDatabaseFilename()
        {
            const string dataSource = "Data Source=";
            int startIndex = ConnectionString.IndexOf(dataSource, StringComparison.InvariantCultureIgnoreCase) +
                             dataSource.Length;
            int length = ConnectionString.IndexOf(';') - dataSource.Length;
            return ConnectionString.Substring(startIndex, length);
        }

        #region CrimeType

        /// <summary>
        /// Returns null for a null record, so callers can pass FirstOrDefault results straight in.
        /// A row whose Id is missing throws ArgumentNullException, while a null Name or Description
        /// is passed through as null.
        /// </summary>
        private static CrimeType ConvertToCrimeType(DbDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            int? id = GetInt(record, "Id");
            if (!id.HasValue)
            {
                throw new ArgumentNullException("Id",
                                                "CrimeType.Id cannot be null!");
            }
            string name = GetString(record, "Name");
            string description = GetString(record, "Description");

            return new CrimeType(id.Value, name, description);
        }

        /// <summary>
        /// The rows are fetched now, but the Select is deferred. ConvertToCrimeType runs each time
        /// the caller enumerates the result, so a row with a null Id throws only then. Enumerating
        /// twice builds new objects each time.
        /// </summary>
        public static IEnumerable<CrimeType> GetCrimeTypes()
        {
            IEnumerable<DbDataRecord> records = GetRecords("SELECT [Id], [Name], [Description] FROM [CrimeTypes]");
            return records.Select(ConvertToCrimeType);
        }

        /// <summary>
        /// Returns only the crime types linked to the profile through ProfilesCrimeTypes, and a
        /// profile with no links gives an empty sequence. A null profile throws
        /// NullReferenceException when profile.Id is read.
        /// </summary>
        public static IEnumerable<CrimeType> GetCrimeTypes(Profile profile)
        {
            IEnumerable<DbDataRecord> records = GetRecords(
                "SELECT [Id], [Name], [Description] FROM [CrimeTypes] WHERE [Id] IN (SELECT [CrimeTypeId] FROM [ProfilesCrimeTypes] WHERE [ProfileId]=@profileId)",
                new SQLiteParameter("@profileId", DbType.Int32) { Value = profile.Id });
            return records.Select(ConvertToCrimeType);
        }

        /// <summary>
        /// True when the insert affected at least one row. The new row's Id is not returned, so a
        /// caller that needs it has to read the crime types again, for instance through
        /// GetCrimeTypes.
        /// </summary>
        public static Boolean AddCrimeType(String name, String description)
        {
            int nonQueryResult = ExecuteNonQuery(
                "INSERT INTO [CrimeTypes] ([Name] ,[Description]) VALUES (@name, @description)",
                new SQLiteParameter("@name", DbType.String) { Value = name },
                new SQLiteParameter("@description", DbType.String) { Value = description });
            return nonQueryResult > 0;
        }

        /// <summary>
        /// Only the row matching crimeType.Id is changed, and the passed object keeps its old
        /// values. False means no row had that Id; the zero-row rule in ExecuteNonQuery has then
        /// already rolled back.
        /// </summary>
        public static Boolean UpdateCrimeType(CrimeType crimeType, String name, String description)
        {
            int nonQueryResult = ExecuteNonQuery(
                "UPDATE [CrimeTypes] SET [Name] = @name,[Description] = @description WHERE [Id]=@crimeTypeId",
                new SQLiteParameter("@crimeTypeId", DbType.Int32) { Value = crimeType.Id },
                new SQLiteParameter("@name", DbType.String) { Value = name },
                new SQLiteParameter("@description", DbType.String) { Value = description });
            return nonQueryResult > 0;
        }

        /// <summary>
        /// False when no CrimeTypes row had that Id, since the batch helper returns 0 for a
        /// statement that removes nothing.
        /// </summary>
        public static Boolean DeleteCrimeType(CrimeType crimeType)
        {
            int nonQueryResult = ExecuteNonQuery(
                "DELETE FROM [CrimeTypes] WHERE [Id]=@crimeTypeId",
                new SQLiteParameter("@crimeTypeId", DbType.Int32) { Value = crimeType.Id });
            
            return nonQueryResult > 0;
        }

        #endregion CrimeType

        #region Category

        /// <summary>
        /// ParentCategoryId stays nullable and is passed on as read, so the Category constructor
        /// receives null when the column is empty. Only a missing Id is rejected.
        /// </summary>
        private static Category ConvertToCategory(DbDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            int? id = GetInt(record, "Id");
            if (!id.HasValue)
            {
                throw new ArgumentNullException("Id",
                                                "Category.Id cannot be null!");
            }
            string name = GetString(record, "Name");
            int? parentCategoryId = GetInt(record, "ParentCategoryId");

            return new Category(id.Value, name, parentCategoryId);
        }

        /// <summary>
        /// Returns every category in one flat list. Any nesting has to be built by the caller from
        /// ParentCategoryId.
        /// </summary>
        public static IEnumerable<Category> GetCategories()
        {
            IEnumerable<DbDataRecord> records = GetRecords("SELECT [Id], [Name], [ParentCategoryId] FROM [Categories]");
            return records.Select(ConvertToCategory);
        }

        #endregion Category

        #region Permission

        /// <summary>
        /// Follows the same null-record and null-Id rules as the other converters, and CategoryId
        /// may be null.
        /// </summary>
        private static Permission ConvertToPermission(DbDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            int? id = GetInt(record, "Id");
            if (!id.HasValue)
            {
                throw new ArgumentNullException("Id",
                                                "Permission.Id cannot be null!");
            }
            string name = GetString(record, "Name");
            int? categoryId = GetInt(record, "CategoryId");

            return new Permission(id.Value, name, categoryId);
        }

        public static IEnumerable<Permission> GetPermissions()
        {
            IEnumerable<DbDataRecord> records = GetRecords("SELECT [Id], [Name], [CategoryId] FROM [Permissions]");
            return records.Select(ConvertToPermission);
        }

        /// <summary>
        /// Matches on CategoryId equality, so permissions with a null CategoryId never appear here,
        /// because comparing NULL in SQL is never true.
        /// </summary>
        public static IEnumerable<Permission> GetPermissions(Category category)
        {
            IEnumerable<DbDataRecord> records = GetRecords(
                "SELECT [Id], [Name], [CategoryId] FROM [Permissions] WHERE [CategoryId]=@categoryId",
                new SQLiteParameter("@categoryId", DbType.Int32) { Value = category.Id });
            return records.Select(ConvertToPermission);
        }

        /// <summary>
        /// Delegates to the Id overload so that both share one query.
        /// </summary>
        public static IEnumerable<Permission> GetPermissions(Profile profile)
        {
            return GetPermissions(profile.Id);
        }

        /// <summary>
        /// Reads the permissions linked in ProfilesPermissions. An unknown profile Id gives an
        /// empty sequence rather than an error.
        /// </summary>
        public static IEnumerable<Permission> GetPermissions(int profileId)
        {
            IEnumerable<DbDataRecord> records = GetRecords(
                "SELECT [Id], [Name], [CategoryId] FROM [Permissions] WHERE [Id] IN (SELECT [PermissionId] FROM [ProfilesPermissions] WHERE [ProfileId]=@profileId)",
                new SQLiteParameter("@profileId", DbType.Int32) { Value = profileId });
            return records.Select(ConvertToPermission);
        }

        #endregion Permission

        #region Profile

        /// <summary>
        /// Uses the same rules as the other converters: a null record gives null, a null Id throws,
        /// and the other columns may be null.
        /// </summary>
        private static Profile ConvertToProfile(DbDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            int? id = GetInt(record, "Id");
            if (!id.HasValue)
            {
                throw new ArgumentNullException("Id",
                                                "Profile.Id cannot be null!");
            }
            string name = GetString(record, "Name");
            string description = GetString(record, "Description");

            return new Profile(id.Value, name, description);
        }

        /// <summary>
        /// As with the other list methods, the rows are read at once but converted only when the
        /// caller enumerates them.
        /// </summary>
        public static IEnumerable<Profile> GetProfiles()
        {
            IEnumerable<DbDataRecord> records = GetRecords("SELECT [Id], [Name], [Description] FROM [Profiles]");
            return records.Select(ConvertToProfile);
        }

        /// <summary>
        /// Creates a profile and its links in one transaction. It inserts the row, reads it back by
        /// Name to learn its Id, and then replaces its permission and crime-type links. Any step
        /// that reports failure rolls everything back and returns null, and an exception skips
        /// Commit so nothing is kept. The Id comes from the first row that the select returns for
        /// that name.
        /// </summary>
        public static Profile AddProfile(String name, String description, IEnumerable<Permission> permissions, IEnumerable<CrimeType> crimeTypes)
        {
            Profile profile = null;
            using (var connection = GetConnection())
            {
                try
                {
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        // Execute insert command
                        using (
                            var insertCommand = CreateCommand("INSERT INTO [Profiles] ([Name] ,[Description]) VALUES (@name, @description)",
                                                              connection,
                                                              transaction,
                                                              new SQLiteParameter("@name", DbType.String) { Value = name },
                                                              new SQLiteParameter("@description", DbType.String) { Value = description }))
                        {
                            int insertResult = insertCommand.ExecuteNonQuery();
                            if (insertResult < 1)
                            {
                                transaction.Rollback();
                                return null;
                            }
                        }
                        
                        // Execute select command
                        using (
                            var selectCommand = CreateCommand("SELECT [Id], [Name], [Description] FROM [Profiles] WHERE [Name]=@name",
                                                              connection,
                                                              transaction,
                                                              new SQLiteParameter("@name", DbType.String) { Value = name }))
                        {
                            using (var reader = selectCommand.ExecuteReader())
                            {
                                DbDataRecord record = reader.Cast<DbDataRecord>().FirstOrDefault();
                                profile = ConvertToProfile(record);
                                if (profile == null)
                                {
                                    transaction.Rollback();
                                    return null;
                                }
                            }

                            // The link helpers need profile.Id, so they run only after the select
                            // has produced the profile. They use the same transaction, which keeps
                            // the profile row and its links in one unit.
                            if(!SetProfilePermissions(profile, transaction, permissions))
                            {
                                transaction.Rollback();
                                return null;
                            }

                            if(!SetProfileCrimeTypes(profile, transaction, crimeTypes))
                            {
                                transaction.Rollback();
                                return null;
                            }
                            // Commit runs only after both link sets are written, so the profile
                            // and its links become visible together.
                            transaction.Commit();
                        }
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
            
            return profile;
        }

        /// <summary>
        /// Updates the row first and returns false, before touching any links, if no row has
        /// profile.Id. Otherwise the permission and crime-type links are fully replaced by the
        /// given lists, and passing null for either list clears those links. The passed profile
        /// object keeps its old Name and Description.
        /// </summary>
        public static Boolean UpdateProfile(Profile profile, String name, String description, IEnumerable<Permission> permissions, IEnumerable<CrimeType> crimeTypes)
        {
            using (var connection = GetConnection())
            {
                try
                {
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        var updateCommand = CreateCommand(
                            "UPDATE [Profiles] SET [Name] = @name,[Description] = @description WHERE [Id]=@profileId",
                            connection,
                            transaction,
                            new SQLiteParameter("@profileId", DbType.Int32) { Value = profile.Id },
                            new SQLiteParameter("@name", DbType.String) { Value = name },
                            new SQLiteParameter("@description", DbType.String) { Value = description });
                        int updateResult = updateCommand.ExecuteNonQuery();
                        updateCommand.Dispose();
                        if (updateResult == 0)
                        {
                            transaction.Rollback();
                            return false;
                        }

                        if (!SetProfilePermissions(profile, transaction, permissions))
                        {
                            transaction.Rollback();
                            return false;
                        }

                        if (!SetProfileCrimeTypes(profile, transaction, crimeTypes))
                        {
                            transaction.Rollback();
                            return false;
                        }

                        transaction.Commit();
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes in this order: permission links, then crime-type links, then the profile row,
        /// all in one transaction. Only the final delete decides the result. If it removes nothing,
        /// the link deletions are rolled back as well.
        /// </summary>
        public static Boolean DeleteProfile(Profile profile)
        {
            using (var connection = GetConnection())
            {
                try
                {
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        // With null permissions, the helper runs only its DELETE command, which is
                        // how the permission links are cleared.
                        if(!SetProfilePermissions(profile, transaction, null))
                        {
                            transaction.Rollback();
                            return false;
                        }
                        
                        // Remove the profile's crime types
                        using(var setCrimeTypesCommand = CreateCommand("DELETE FROM [ProfilesCrimeTypes] WHERE [ProfileId]=@profileId",
                            connection,
                            transaction,
                            new SQLiteParameter("@profileId", DbType.Int32) { Value = profile.Id } ))
                        {
                            // The row count is ignored because a profile may have no crime-type
                            // links, and that must not stop the deletion.
                            setCrimeTypesCommand.ExecuteNonQuery();
                        }

                        var command = CreateCommand("DELETE FROM [Profiles] WHERE [Id]=@profileId",
                                                              connection,
                                                              transaction,
                                                              new SQLiteParameter("@profileId", DbType.Int32) { Value = profile.Id });
                        try
                        {
                            var nonQueryResult = command.ExecuteNonQuery();
                            if (nonQueryResult == 0)
                            {
                                transaction.Rollback();
                                return false;
                            }

                        }
                        finally
                        {
                            if (command != null)
                            {
                                command.Dispose();
                            }
                        }
                        transaction.Commit();
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Builds, but does not run, the commands that replace a profile's permission links. There
        /// is one DELETE of all current links, then one INSERT per permission, in that order, so
        /// the end state equals the given list. For permissions with Ids 3 and 7 the list holds
        /// three commands: the delete, an insert for 3 and an insert for 7. Null permissions give
        /// only the delete. The commands carry no connection or transaction; the caller supplies
        /// them.
        /// </summary>
        private static IEnumerable<SQLiteCommand> GetSetPermissionsCommands(Profile profile,
                                                                            IEnumerable<Permission> permissions)
        {
            var commands = new List<SQLiteCommand>();

            // Remove all the profile's current permissions
            commands.Add(CreateCommand("DELETE FROM [ProfilesPermissions] WHERE [ProfileId]=@profileId",
                    new SQLiteParameter("@profileId", DbType.Int32) { Value = profile.Id }));

            // Add a command to add each permission
            if (permissions != null)
            {
                foreach (Permission permission in permissions)
                {
                    SQLiteCommand command = CreateCommand("INSERT INTO [ProfilesPermissions] ([ProfileId] ,[PermissionId]) VALUES (@profileId, @permissionId)",
                        new SQLiteParameter("@profileId", DbType.String) { Value = profile.Id },
                        new SQLiteParameter("@permissionId", DbType.String) { Value = permission.Id });
                    commands.Add(command);
                }
            }
            return commands;
        }

        /// <summary>
        /// Mirrors GetSetPermissionsCommands for ProfilesCrimeTypes: one DELETE of the profile's
        /// links, followed by one INSERT per crime type, or only the DELETE when crimeTypes is
        /// null.
        /// </summary>
        private static IEnumerable<SQLiteCommand> GetSetCrimeTypesCommands(Profile profile,
                                                                    IEnumerable<CrimeType> crimeTypes)
        {
            var commands = new List<SQLiteCommand>();

            // Remove all the profile's current crime types
            commands.Add(CreateCommand("DELETE FROM [ProfilesCrimeTypes] WHERE [ProfileId]=@profileId",
                    new SQLiteParameter("@profileId", DbType.Int32) { Value = profile.Id }));

            // Add a command to add each crime type
            if(crimeTypes != null)
            {
                foreach(CrimeType crimeType in crimeTypes)
                {
                    SQLiteCommand command = CreateCommand("INSERT INTO [ProfilesCrimeTypes] ([ProfileId] ,[CrimeTypeId]) VALUES (@profileId, @crimeTypeId)",
                        new SQLiteParameter("@profileId", DbType.String) { Value = profile.Id },
                        new SQLiteParameter("@crimeTypeId", DbType.String) { Value = crimeType.Id });
                    commands.Add(command);
                }
            }
            return commands;
        }

        /// <summary>
        /// Runs the replacement commands inside the caller's transaction and disposes each one
        /// after use, so the links commit or roll back with the caller's other changes. Whenever it
        /// returns, the result is true; a failing command throws instead.
        /// </summary>
        private static Boolean SetProfilePermissions(Profile profile, SQLiteTransaction transaction, IEnumerable<Permission> permissions)
        {
            IEnumerable<SQLiteCommand> commands = GetSetPermissionsCommands(profile, permissions);
            // Run all the commands
            foreach (var command in commands)
            {
                using (command)
                {
                    command.Transaction = transaction;
                    command.ExecuteNonQuery();
                }
            }
            return true;
        }

        /// <summary>
        /// Follows the same pattern as SetProfilePermissions, applied to crime-type links inside
        /// the caller's transaction.
        /// </summary>
        private static Boolean SetProfileCrimeTypes(Profile profile, SQLiteTransaction transaction, IEnumerable<CrimeType> crimeTypes)
        {
            IEnumerable<SQLiteCommand> commands = GetSetCrimeTypesCommands(profile, crimeTypes);

            // Run all the commands
            foreach(SQLiteCommand command in commands)
            {
                using (command)
                {
                    command.Transaction = transaction;
                    command.ExecuteNonQuery();
                }
            }
            return true;
         }

        /// <summary>
        /// Replaces a profile's permissions as a standalone operation in a transaction of its own.
        /// The profile row itself is not changed.
        /// </summary>
        public static void SetPermissions(Profile profile, IEnumerable<Permission> permissions)
        {
            IEnumerable<SQLiteCommand> commands = GetSetPermissionsCommands(profile, permissions);
            ExecuteNonQuery(commands);
        }

        #endregion Profile

        #region User
        
        /// <summary>
        /// Returns null for a null record and throws for a null Id. A null ProfileId throws
        /// InvalidOperationException at profileId.Value, because User takes a plain int.
        /// </summary>
        private static User ConvertToUser(DbDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            int? id = GetInt(record, "Id");
            if (!id.HasValue)
            {
                throw new ArgumentNullException("Id",
                                                "User.Id cannot be null!");
            }
            string displayName = GetString(record, "DisplayName");
            string username = GetString(record, "Username");
            // The Password column holds the stored hash string, which is wrapped here in a
            // SecureString, not a plain-text password.
            SecureString password = ConvertToSecureString(GetString(record, "Password"));
            int? profileId = GetInt(record, "ProfileId");
            string description = GetString(record, "Description");
            // A value of 0 or a missing value gives false, and any other integer gives true, so a
            // stored 1 becomes true.
            bool enabled = Convert.ToBoolean(GetInt(record, "Enabled").GetValueOrDefault(0));

            return new User(id.Value, displayName, username, password,
                            profileId.Value, description, enabled);
        }

        /// <summary>
        /// Copies the characters one at a time into a new SecureString. Null gives null, and an
        /// empty string gives an empty SecureString.
        /// </summary>
        private static SecureString ConvertToSecureString(String s)
        {
            if (s == null)
            {
                return null;
            }

            var secureString = new SecureString();
            foreach (char c in s)
            {
                secureString.AppendChar(c);
            }
            return secureString;
        }

        /// <summary>
        /// Each returned user carries its stored password hash, which is why the Password column is
        /// selected as well.
        /// </summary>
        public static IEnumerable<User> GetUsers()
        {
            IEnumerable<DbDataRecord> records = GetRecords("SELECT [Id], [DisplayName], [Username], [Password], [ProfileId], [Description], [Enabled] FROM [Users]");
            return records.Select(ConvertToUser);
        }
        
        /// <summary>
        /// Looks up the profile by user.ProfileId and returns null when no profile has that Id.
        /// </summary>
        public static Profile GetProfile(User user)
        {
            var profileIdParameter = new SQLiteParameter("@profileId", DbType.Int32) { Value = user.ProfileId };
            IEnumerable<DbDataRecord> records = GetRecords(
                "SELECT [Id], [Name], [Description] FROM [Profiles] WHERE [Id]=@profileId",
                profileIdParameter);
            return ConvertToProfile(records.FirstOrDefault());
        }
        
        /// <summary>
        /// Hashes the password's text with Security.CreateHash, so only the hash is stored. It then
        /// inserts the user and reads the row back by Username in the same transaction to get the
        /// generated Id. The enabled flag is stored as 1 or 0. Null is returned, with the insert
        /// rolled back, if the insert affected no rows or the read-back found nothing.
        /// </summary>
        public static User AddUser(String displayName, String username, SecureString password, int profileId, String description, bool enabled)
        {
            User user = null;
            using (var connection = GetConnection())
            {
                try
                {
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        string hash = Security.CreateHash(password.ToUnsecureString());
                        // Execute insert command
                        using (
                            var insertCommand = CreateCommand(
                                "INSERT INTO [Users] ([DisplayName], [Username], [Password], [ProfileId], [Description], [Enabled]) VALUES (@displayName, @username, @password, @profileId, @description, @enabled)",
                                connection,
                                transaction,
                                new SQLiteParameter("@displayName", DbType.String) { Value = displayName },
                                new SQLiteParameter("@username", DbType.String) { Value = username },
                                new SQLiteParameter("@password", DbType.String) { Value = hash },
                                new SQLiteParameter("@profileId", DbType.Int32) { Value = profileId },
                                new SQLiteParameter("@description", DbType.String) { Value = description },
                                new SQLiteParameter("@enabled", DbType.Int32) { Value = Convert.ToInt32(enabled) }))
                        {
                            int insertResult = insertCommand.ExecuteNonQuery();
                            if (insertResult < 1)
                            {
                                transaction.Rollback();
                                return null;
                            }
                        }

                        // Execute select command
                        using (
                            var selectCommand = CreateCommand("SELECT [Id], [DisplayName], [Username], [Password], [ProfileId], [Description], [Enabled] FROM [Users] WHERE [Username]=@username",
                                                              connection,
                                                              transaction,
                                                              new SQLiteParameter("@username", DbType.String) { Value = username }))
                        {
                            using (var reader = selectCommand.ExecuteReader())
                            {
                                DbDataRecord record = reader.Cast<DbDataRecord>().FirstOrDefault();
                                user = ConvertToUser(record);
                                if (user == null)
                                {
                                    transaction.Rollback();
                                    return null;
                                }
                            }
                        }
                        transaction.Commit();
                    }
                }
                finally
                {
                    connection.Close();
                }
            }

            return user;
        }

        /// <summary>
        /// The username cannot be changed here. The hash is computed before the transaction begins.
        /// False means no row had user.Id, and the transaction is then rolled back.
        /// </summary>
        public static Boolean UpdateUser(User user, String displayName, SecureString password, int profileId, String description, bool enabled)
        {
            using (var connection = GetConnection())
            {
                try
                {
                    bool changePassword = false;
                    String hash = null;
                    if (password != null)
                    {
                        hash = Security.CreateHash(password.ToUnsecureString());
                        changePassword = true;
                    }
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        // The fragment ends with a comma and a space, so when it is placed before
                        // [ProfileId] the SET list stays valid. When password is null the fragment
                        // is empty, so the stored hash is kept. The @password parameter is still
                        // added with a null value, but the SQL then never refers to it.
                        string strChangePassword = changePassword ? "[Password]=@password, " : String.Empty;
                        var command = CreateCommand(
                            string.Format(
                                "UPDATE [Users] SET [DisplayName]=@displayName, {0}[ProfileId]=@profileId, [Description]=@description, [Enabled]=@enabled WHERE [Id]=@userId",
                                strChangePassword),
                            connection,
                            transaction,
                            new SQLiteParameter("@userId", DbType.Int32) { Value = user.Id },
                            new SQLiteParameter("@displayName", DbType.String) { Value = displayName },
                            new SQLiteParameter("@password", DbType.String) { Value = hash },
                            new SQLiteParameter("@profileId", DbType.String) { Value = profileId },
                            new SQLiteParameter("@description", DbType.String) { Value = description },
                            new SQLiteParameter("@enabled", DbType.String) { Value = Convert.ToInt32(enabled) });
                        int nonQueryResult = command.ExecuteNonQuery();
                        command.Dispose();
                        if (nonQueryResult == 0)
                        {
                            transaction.Rollback();
                            return false;
                        }

                        transaction.Commit();
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Removes only the Users row. False means no user had that Id, and the transaction is
        /// rolled back.
        /// </summary>
        public static Boolean DeleteUser(User user)
        {
            using (var connection = GetConnection())
            {
                try
                {
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        var command = CreateCommand(
                            "DELETE FROM [Users] WHERE [Id]=@userId",
                            connection,
                            transaction,
                            new SQLiteParameter("@userId", DbType.Int32) { Value = user.Id });
                        try
                        {
                            int nonQueryResult = command.ExecuteNonQuery();
                            if (nonQueryResult == 0)
                            {
                                transaction.Rollback();
                                return false;
                            }
                        }
                        finally
                        {
                            if (command != null)
                            {
                                command.Dispose();
                            }
                        }

                        transaction.Commit();
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Looks up an enabled user by exact username. When adminOnly is set, the user's profile
        /// must also have a ProfilesPermissions row with PermissionId 1. If a row is found, user is
        /// set even when the password check then fails, so callers must rely on the return value.
        /// </summary>
        public static Boolean LoginUser(String username, SecureString password, Boolean adminOnly, out User user)
        {
            user = null;

            // Get user info from db
            var parameter = new SQLiteParameter("@username", DbType.String) { Value = username };
            string query = "SELECT U.[Id], U.[DisplayName], U.[Username], U.[Password], U.[ProfileId], U.[Description], U.[Enabled] FROM [Users] U WHERE U.[Username]=@username AND U.[Enabled]=1";
            if(adminOnly)
            {
                query += " AND EXISTS (SELECT 1 FROM [ProfilesPermissions] PP WHERE PP.[ProfileId]=U.[ProfileId] AND PP.[PermissionId]=1)";
            }
            var records = GetRecords(query, parameter);

            // The records are an array, so Count() does not run the query again. No match,
            // including a user who is disabled, returns false and leaves user null.
            if (records.Count() == 0)
            {
                return false;
            }
            user = ConvertToUser(records.First());

            // Compares the stored hash with the typed password's text. The argument order is hash
            // first, then the candidate text.
            return Security.MatchHash( user.Password.ToUnsecureString(), password.ToUnsecureString());
        }

        /// <summary>
        /// COUNT(*) always yields one row, so ExecuteScalar returns a number even for an empty
        /// table. Convert.ToInt32 accepts whatever integer type is returned.
        /// </summary>
        public static Boolean AnyUsersExist()
        {
            using (var connection = GetConnection())
            {
                try
                {
                    using (var command = CreateCommand("SELECT COUNT(*) AS C FROM [Users]", connection))
                    {
                        // Return true if there's at least one user
                        object result = command.ExecuteScalar();
                        return Convert.ToInt32(result) > 0;
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Counts links between profiles held by at least one enabled user and permissions in any
        /// category named exactly 'Admin'; any such link makes the result true. Unlike the
        /// adminOnly check in LoginUser, this matches by category name rather than by a single
        /// permission Id, and it checks no password.
        /// </summary>
        internal static Boolean AnyAdminUserExists()
        {
            using (var connection = GetConnection())
            {
                try
                {
                    using (var command = CreateCommand(@"SELECT COUNT(*) FROM [ProfilesPermissions] PP
WHERE   PP.[ProfileId] IN
(
  SELECT    U.[ProfileId]
  FROM        [Users] U
  WHERE   U.[Enabled]=1
)
AND     PP.[PermissionId] IN
(
SELECT  P.[Id]
FROM    [Permissions] P
WHERE   P.[CategoryId] IN
(
    SELECT  C.[Id]
    FROM    [Categories] C
    WHERE   C.[Name] = 'Admin'
)
)", connection))
                    {
                        object result = command.ExecuteScalar();
                        return Convert.ToInt32(result) > 0;
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// The hash is computed before the transaction begins; a null password keeps the stored
        /// hash. False means no user had this Id.
        /// </summary>
        public static Boolean ChangeUserPassword(User user, SecureString password)
        {
            using (var connection = GetConnection())
            {
                try
                {
                    // user.Password already holds the hash read by ConvertToUser, so it is written
                    // back as it is. Hashing it again would store a hash of a hash.
                    string hash = password == null ? user.Password.ToUnsecureString() : Security.CreateHash(password.ToUnsecureString());
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        // Only the Password column changes, and every other field of the row keeps
                        // its value.
                        var command = CreateCommand(
                                    "UPDATE [Users] SET [Password]=@password WHERE [Id]=@userId",
                                    connection,
                                    transaction,
                                    new SQLiteParameter("@userId", DbType.Int32) { Value = user.Id },
                                    new SQLiteParameter("@password", DbType.String) { Value = hash });
                        int nonQueryResult = command.ExecuteNonQuery();
                        command.Dispose();
                        if (nonQueryResult == 0)
                        {
                            transaction.Rollback();
                            return false;
                        }

                        transaction.Commit();
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
            return true;
        }
        #endregion User
    }
}
