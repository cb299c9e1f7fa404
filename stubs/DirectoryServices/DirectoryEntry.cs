// Stands in for the Windows account store (the WinNT provider of System.DirectoryServices), which
// Mono does not have: the machine's users and groups kept in memory, in one store that
// System.DirectoryServices.AccountManagement shares.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    /// <summary>
    /// A user or a group of the machine. Its name is its "Name" property.
    /// </summary>
    internal class Account
    {
        internal static readonly List<Account> Store = new List<Account>();

        internal static string MachinePath => "WinNT://" + Environment.MachineName;

        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<Account> Members = new List<Account>();
        internal Guid Guid;
        internal string SchemaClassName;
        internal string Password;

        internal string Name => Convert.ToString(Properties["Name"]);

        internal static Account Find(string name, string schemaClassName = null)
        {
            return Store.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase) &&
                                             (schemaClassName == null || string.Equals(a.SchemaClassName, schemaClassName, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Finds the account of a path such as WinNT://MACHINE/name or WinNT://MACHINE/name,user.
        /// </summary>
        internal static Account FromPath(string path)
        {
            var account = Find(path.Substring(path.LastIndexOf('/') + 1).Split(',')[0]);
            if (account == null)
            {
                throw new COMException("The account could not be found: " + path);
            }
            return account;
        }
    }

    public class DirectoryEntry : IDisposable
    {
        /// <summary>
        /// Null for the machine itself.
        /// </summary>
        internal readonly Account Account;

        /// <summary>
        /// WinNT://MACHINE,computer binds to the machine, any other path to one of its accounts.
        /// </summary>
        public DirectoryEntry(string path)
        {
            // An account that is not in the store throws a COMException here, at construction,
            // whereas the real DirectoryEntry binds only when it is first used.
            if (!path.EndsWith(",computer", StringComparison.OrdinalIgnoreCase))
            {
                Account = Account.FromPath(path);
            }
        }

        public DirectoryEntry(object adsObject)
        {
            Account = (Account)adsObject;
        }

        public string Path => Account == null ? Account.MachinePath + ",computer" : Account.MachinePath + "/" + Account.Name;

        public string SchemaClassName => Account == null ? "Computer" : Account.SchemaClassName;

        public Guid Guid => Account == null ? Guid.Empty : Account.Guid;

        public DirectoryEntry Parent => new DirectoryEntry(Account.MachinePath + ",computer");

        /// <summary>
        /// Always lists the machine's accounts, whatever entry it is asked on, whereas the real
        /// Children lists the children of this entry.
        /// </summary>
        public DirectoryEntries Children => new DirectoryEntries();

        public PropertyCollection Properties => new PropertyCollection(Account.Properties);

        public object Invoke(string methodName, params object[] args)
        {
            // Only these method names are handled and any other throws NotSupportedException,
            // whereas the real Invoke passes the name on to the native object.
            switch (methodName)
            {
                case "SetPassword":
                    Account.Password = (string)args[0];
                    return null;
                case "ChangePassword":
                    if (Account.Password != (string)args[0])
                    {
                        throw new UnauthorizedAccessException("The specified network password is not correct.");
                    }
                    Account.Password = (string)args[1];
                    return null;
                case "Add":
                    Account.Members.Add(Account.FromPath((string)args[0]));
                    return null;
                case "Remove":
                    Account.Members.Remove(Account.FromPath((string)args[0]));
                    return null;
                case "Groups":
                    return Account.Store.Where(g => g.Members.Contains(Account)).ToArray();
                case "Members":
                    return Account.Members.ToArray();
            }
            throw new NotSupportedException(methodName);
        }

        /// <summary>
        /// Changes reach the store as they are made; a new account gets its Guid only here.
        /// </summary>
        public void CommitChanges()
        {
            if (Account != null && Account.Guid == Guid.Empty)
            {
                Account.Guid = Guid.NewGuid();
            }
        }

        /// <summary>
        /// Close and Dispose do nothing here, whereas the real ones release the entry's native
        /// binding.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The accounts of the machine.
    /// </summary>
    public class DirectoryEntries
    {
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            var isGroup = string.Equals(schemaClassName, "Group", StringComparison.OrdinalIgnoreCase);
            var account = new Account { SchemaClassName = isGroup ? "Group" : "User" };
            account.Properties["Name"] = name;
            if (!isGroup)
            {
                account.Properties["PasswordExpired"] = 0;
            }
            Account.Store.Add(account);
            return new DirectoryEntry(account);
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            var account = Account.Find(name, schemaClassName);
            if (account == null)
            {
                throw new COMException("The " + schemaClassName + " could not be found: " + name);
            }
            return new DirectoryEntry(account);
        }

        public void Remove(DirectoryEntry entry)
        {
            Account.Store.Remove(entry.Account);
            foreach (var group in Account.Store)
            {
                group.Members.Remove(entry.Account);
            }
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, object> _properties;

        internal PropertyCollection(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public PropertyValueCollection this[string propertyName] => new PropertyValueCollection(_properties, propertyName);
    }

    public class PropertyValueCollection
    {
        private readonly Dictionary<string, object> _properties;
        private readonly string _propertyName;

        internal PropertyValueCollection(Dictionary<string, object> properties, string propertyName)
        {
            _properties = properties;
            _propertyName = propertyName;
        }

        public object Value
        {
            get
            {
                object value;
                _properties.TryGetValue(_propertyName, out value);
                return value;
            }
            set { _properties[_propertyName] = value; }
        }

        /// <summary>
        /// Only index 0 of a value that is set can be read, whereas the real collection holds a
        /// list of values.
        /// </summary>
        public object this[int index] => index == 0 && Value != null ? Value : throw new ArgumentOutOfRangeException(nameof(index));
    }
}
