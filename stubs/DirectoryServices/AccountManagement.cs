// Stands in for the Windows account store (System.DirectoryServices.AccountManagement on the
// machine's context), which Mono does not have: principals over the accounts that
// System.DirectoryServices keeps in memory.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain,
        ApplicationDirectory
    }

    /// <summary>
    /// Every context reaches the one store of this machine.
    /// </summary>
    public class PrincipalContext
    {
        /// <summary>
        /// The context type is ignored in this stub, whereas the library's PrincipalContext binds
        /// to the machine store, a domain or an application directory as the type says.
        /// </summary>
        public PrincipalContext(ContextType contextType)
        {
        }
    }

    public abstract class Principal
    {
        private readonly string _samAccountName;

        /// <summary>
        /// Null for a principal that is not in the store, such as a query filter.
        /// </summary>
        internal readonly Account Account;

        internal Principal(PrincipalContext context, string samAccountName, Account account)
        {
            Context = context;
            _samAccountName = samAccountName;
            Account = account;
        }

        public PrincipalContext Context { get; }

        public string SamAccountName => Account == null ? _samAccountName : Account.Name;

        /// <summary>
        /// Name always equals SamAccountName in this stub; in the library it is the principal's own
        /// name property, which can differ.
        /// </summary>
        public string Name => SamAccountName;

        public object GetUnderlyingObject()
        {
            return new DirectoryEntry(Account);
        }

        internal static Principal Of(PrincipalContext context, Account account)
        {
            if (account.SchemaClassName == "Group")
            {
                return new GroupPrincipal(context, account);
            }
            return new UserPrincipal(context, account);
        }
    }

    public class UserPrincipal : Principal
    {
        internal UserPrincipal(PrincipalContext context, Account account) : base(context, null, account)
        {
        }

        public void SetPassword(string newPassword)
        {
            Account.Password = newPassword;
        }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context) : base(context, null, null)
        {
        }

        public GroupPrincipal(PrincipalContext context, string samAccountName) : base(context, samAccountName, null)
        {
        }

        internal GroupPrincipal(PrincipalContext context, Account account) : base(context, null, account)
        {
        }

        public IEnumerable<Principal> Members
        {
            get
            {
                var members = Account == null ? Enumerable.Empty<Account>() : Account.Members;
                return members.Select(m => Of(Context, m)).ToArray();
            }
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var account = Account.Find(identityValue, "Group");
            return account == null ? null : new GroupPrincipal(context, account);
        }
    }

    /// <summary>
    /// Finds the accounts of the filter's kind, and of its name when it has one.
    /// </summary>
    public class PrincipalSearcher
    {
        private readonly Principal _queryFilter;

        public PrincipalSearcher(Principal queryFilter)
        {
            _queryFilter = queryFilter;
        }

        public PrincipalSearchResult<Principal> FindAll()
        {
            var schemaClassName = _queryFilter is GroupPrincipal ? "Group" : "User";
            var name = _queryFilter.SamAccountName;
            var found = Account.Store.Where(a => a.SchemaClassName == schemaClassName &&
                                                 (name == null || string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)));
            return new PrincipalSearchResult<Principal>(found.Select(a => Principal.Of(_queryFilter.Context, a)).ToArray());
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly IEnumerable<T> _results;

        internal PrincipalSearchResult(IEnumerable<T> results)
        {
            _results = results;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike the library's result, which releases the
        /// directory resources behind it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
