/*
 * Wraps one LDAP connection to a directory and answers account, group, organizational-unit and
 * computer lookups through it. Open is the only place that connects: it reads the root entry to
 * learn the domain and configuration naming contexts, then binds with the given credentials,
 * falling back to the account's DN when a name bind is refused. BaseDN opens on first use with the
 * constructor's credentials, so public queries connect lazily, and a later Open replaces both the
 * connection and its bound identity. Every query goes through Search, which pages results, while
 * SplitDN and RdnValue take DN text apart to build the DNS domain name and OU paths.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SC.Common
{
    /// <summary>
    /// Active Directory over LDAP, bound (simple bind over StartTLS) as the account the caller gives. The setting DomainController
    /// ("host:port") names the directory; without it the domain name is the server.
    /// </summary>
    public class ADHelper : IDisposable
    {
        /// <summary>
        /// HResult carried by the COMException that Open throws when the server fails in any way
        /// other than a bad password, so callers can tell an unreachable directory from a rejected
        /// login.
        /// </summary>
        public const int ServerNotOperational = unchecked((int)0x8007203A);
        /// <summary>
        /// LDAP result code 49 (invalidCredentials): Open turns it into a false return instead of
        /// an exception, and BaseDN throws it back when the stored credentials fail.
        /// </summary>
        private const int InvalidCredentials = 49;

        /// <summary>
        /// Either "host" or "host:port"; Open splits it at the last colon. It is not readonly
        /// because GetOUTreeByTrustedDomain points a new helper straight at a trusted domain, past
        /// the setting.
        /// </summary>
        private string server;
        private readonly string userName;
        private readonly string password;
        private LdapConnection connection;
        /// <summary>
        /// Set by Open from the root entry and meaningful only while connection is open; Tree and
        /// FlatName compare DNs against it case-insensitively.
        /// </summary>
        private string baseDN;
        private string configurationDN;
        /// <summary>
        /// NetBIOS domain name cached by FlatName; it stays null, and is searched again on the next
        /// read, while no partition matches.
        /// </summary>
        private string flatName;

        public ADHelper(string domainName, string userName, string password)
        {
            // The setting wins over domainName; an empty or missing setting makes the domain name
            // itself the LDAP host.
            server = ConfigurationManager.AppSettings["DomainController"];
            if (string.IsNullOrEmpty(server))
            {
                server = domainName;
            }
            this.userName = userName;
            this.password = password;
        }

        /// <summary>
        /// True when the account can bind to targetDomain and its user entry is found; a
        /// server-down error still escapes as a COMException from Open.
        /// </summary>
        public static bool ValidateDomainQueryAccount(string targetDomain, string adminName, string password, string domain)
        {
            using (ADHelper helper = new ADHelper(targetDomain, adminName, password))
            {
                SearchResultEntry account;
                return helper.Open(adminName, password, out account);
            }
        }

        /// <summary>
        /// Computer objects also carry objectClass user, so the class filter excludes them
        /// explicitly.
        /// </summary>
        public bool UserExists(string userName, out string domainUserName, out Guid userID, out string displayName)
        {
            return AccountExists(userName, "(objectClass=user)(!(objectClass=computer))", out domainUserName, out userID, out displayName);
        }

        public bool GroupExists(string groupName, string adminName, string adminPass, string domain,
            out string domainGroupName, out Guid groupID, out string displayName)
        {
            return AccountExists(groupName, "(objectClass=group)", out domainGroupName, out groupID, out displayName);
        }

        public bool ValidateUserAndGetUserInfo(string userName, string password, out Guid userID, out Guid[] groupIDs)
        {
            userID = Guid.Empty;
            groupIDs = null;
            SearchResultEntry account;
            // Binding as this user means the helper's connection stays bound with that user's
            // rights for any later call on the same instance.
            if (!Open(userName, password, out account))
            {
                return false;
            }
            userID = GuidOf(account);
            // Each memberOf DN is read with a base search for its objectGUID; when the attribute
            // is absent, Values gives an empty array and so does groupIDs.
            groupIDs = Values(account, "memberOf")
                .Select(dn => GuidOf(Search(dn, "(objectClass=group)", SearchScope.Base, "objectGUID").Single())).ToArray();
            return true;
        }

        /// <summary>
        /// Directory errors come back as a unit with HasError set rather than as exceptions;
        /// oneLevel keeps only the OUs directly under the domain root.
        /// </summary>
        public OrganizationUnit GetOUTree(bool oneLevel)
        {
            try
            {
                return Tree(BaseDN, oneLevel);
            }
            catch (Exception ex) when (ex is DirectoryException || ex is COMException)
            {
                return ErrorUnit(ex);
            }
        }

        /// <summary>The OU tree of a trusted domain, read from that domain's own directory; null if it cannot be reached.</summary>
        public OrganizationUnit GetOUTreeByTrustedDomain(Guid domainGroupId, string domainName)
        {
            // A separate helper with the same credentials, forced to use domainName as host so the
            // DomainController setting cannot send it to this domain's server; its connection is
            // disposed when the call ends.
            using (ADHelper trusted = new ADHelper(domainName, userName, password) { server = domainName })
            {
                try
                {
                    return trusted.Tree(trusted.BaseDN, false);
                }
                catch (COMException)
                {
                    // An unreachable trusted domain yields null, while a bind or search failure
                    // yields an error unit.
                    return null;
                }
                catch (DirectoryException ex)
                {
                    return ErrorUnit(ex);
                }
            }
        }

        /// <summary>The subtree rooted at the OU; null if the OU is gone.</summary>
        public OrganizationUnit GetOUTreeByOU(Guid ouGuid)
        {
            try
            {
                // Resolving the GUID first lets an OU that was moved or renamed still be found
                // under its current DN.
                string dn = FindOU(ouGuid);
                return dn == null ? null : Tree(dn, false);
            }
            catch (Exception ex) when (ex is DirectoryException || ex is COMException)
            {
                return ErrorUnit(ex);
            }
        }

        public List<ADComputer> GetComputersByOU(OrganizationUnit ou, bool oneLevel)
        {
            // The virtual root stands for the whole domain, so its computers are searched from the
            // domain DN rather than looked up by GUID.
            string dn = ou.IsVirtualRoot ? BaseDN : FindOU(ou.Guid);
            if (dn == null)
            {
                // An OU that no longer exists gives an empty list, not an error.
                return new List<ADComputer>();
            }
            return Search(dn, "(objectClass=computer)", oneLevel ? SearchScope.OneLevel : SearchScope.Subtree,
                    "cn", "objectGUID", "operatingSystem", "operatingSystemServicePack")
                .Select(e => new ADComputer()
                {
                    Name = Value(e, "cn"),
                    Guid = GuidOf(e),
                    DistinguishedName = e.DistinguishedName,
                    OperatingSystem = Value(e, "operatingSystem"),
                    OperatingSystemServicePack = Value(e, "operatingSystemServicePack")
                }).ToList();
        }

        public void Dispose()
        {
            if (connection != null)
            {
                connection.Dispose();
                // Clearing the field makes a second Dispose do nothing and tells BaseDN to
                // reconnect.
                connection = null;
            }
        }

        /// <summary>
        /// Opens lazily with the constructor's credentials when there is no connection, so any
        /// query may connect; a failed bind becomes an LdapException with code 49, which the public
        /// methods catch as a DirectoryException.
        /// </summary>
        private string BaseDN
        {
            get
            {
                if (connection == null)
                {
                    SearchResultEntry account;
                    if (!Open(userName, password, out account))
                    {
                        throw new LdapException(InvalidCredentials, "The user name or password is incorrect.");
                    }
                }
                return baseDN;
            }
        }

        private string DnsName
        {
            // Joins the values of the base DN's RDNs with dots: DC=corp,DC=local gives corp.local.
            get { return string.Join(".", SplitDN(BaseDN).Select(RdnValue)); }
        }

        private string FlatName
        {
            get
            {
                if (flatName == null)
                {
                    // Reading BaseDN first opens the connection, which also sets configurationDN
                    // for the search below.
                    string domainDN = BaseDN;
                    // Each cross-reference under the configuration's Partitions container holds a
                    // NetBIOS name and the naming context it names; the one whose nCName equals
                    // the domain DN supplies the flat name.
                    flatName = Search("CN=Partitions," + configurationDN, "(nETBIOSName=*)", SearchScope.OneLevel, "nETBIOSName", "nCName")
                        .Where(e => string.Equals(Value(e, "nCName"), domainDN, StringComparison.OrdinalIgnoreCase))
                        .Select(e => Value(e, "nETBIOSName")).FirstOrDefault();
                }
                return flatName;
            }
        }

        /// <summary>
        /// Connects, starts TLS and binds as the account (DOMAIN\name or name@domain, as AD takes them), then reads its entry.
        /// A directory that takes only a DN as the bind name (OpenLDAP) gets the DN of the entry found by that name.
        /// False if there is no such account or the password is wrong.
        /// </summary>
        private bool Open(string name, string pwd, out SearchResultEntry account)
        {
            account = null;
            // Drops any previous connection so every Open starts a fresh session.
            Dispose();
            // The last colon splits off the port: "dc1:636" gives host dc1 and port 636; with no
            // colon, or one at index 0, the whole string is the host.
            int colon = server.LastIndexOf(':');
            LdapDirectoryIdentifier id = colon > 0
                ? new LdapDirectoryIdentifier(server.Substring(0, colon), int.Parse(server.Substring(colon + 1)))
                : new LdapDirectoryIdentifier(server);
            // The session starts anonymous because the root entry has to be read before the domain
            // DN is known.
            connection = new LdapConnection(id, null, AuthType.Anonymous);
            connection.SessionOptions.ProtocolVersion = 3;
            try
            {
                connection.Bind();
                // TLS is started on the already bound anonymous session, and the credential binds
                // that follow run inside it.
                connection.SessionOptions.StartTransportLayerSecurity(null);
                // An empty DN with base scope reads the root entry, which names the naming
                // contexts.
                SearchResultEntry root = Search("", "(objectClass=*)", SearchScope.Base,
                    "defaultNamingContext", "configurationNamingContext", "namingContexts").Single();
                // Active Directory returns defaultNamingContext; other directories give
                // namingContexts, and only its first value is taken.
                baseDN = Value(root, "defaultNamingContext") ?? Value(root, "namingContexts");
                configurationDN = Value(root, "configurationNamingContext") ?? "CN=Configuration," + baseDN;
                // Without a password no account is bound, and the method falls through to false.
                if (!string.IsNullOrEmpty(pwd))
                {
                    string filter = "(&(objectClass=user)" + NameFilter(name) + ")";
                    // Basic is a simple bind, which sends the password as given inside the TLS
                    // session started above.
                    connection.AuthType = AuthType.Basic;
                    try
                    {
                        // Directories that accept DOMAIN\name or a UPN as the bind name succeed
                        // here directly.
                        connection.Bind(new NetworkCredential(name, pwd));
                    }
                    catch (DirectoryOperationException)
                    {
                        // The name form was refused: bind anonymously, find the entry with the
                        // same filter, and bind again with its DN; an account that cannot be found
                        // gives false.
                        connection.AuthType = AuthType.Anonymous;
                        connection.Bind(new NetworkCredential());
                        SearchResultEntry entry = Search(baseDN, filter, SearchScope.Subtree, "cn").FirstOrDefault();
                        if (entry == null)
                        {
                            Dispose();
                            return false;
                        }
                        connection.AuthType = AuthType.Basic;
                        connection.Bind(new NetworkCredential(entry.DistinguishedName, pwd));
                    }
                    // Read after the bind, so objectGUID and memberOf come back with the account's
                    // own rights; a bind that succeeds but finds no user entry still ends in
                    // false.
                    account = Search(baseDN, filter, SearchScope.Subtree, "objectGUID", "memberOf").FirstOrDefault();
                    if (account != null)
                    {
                        return true;
                    }
                }
            }
            catch (LdapException ex) when (ex.ErrorCode != InvalidCredentials)
            {
                // Any LDAP error other than bad credentials, including a failed connect or TLS
                // start, leaves no connection behind and becomes a COMException carrying
                // ServerNotOperational.
                Dispose();
                throw new COMException(string.Format("The server {0} is not operational: {1}", server, ex.Message), ServerNotOperational);
            }
            catch (LdapException)
            {
            }
            // Reached on a wrong password (code 49), an empty password or a missing account.
            Dispose();
            return false;
        }

        private bool AccountExists(string name, string classFilter, out string otherName, out Guid id, out string displayName)
        {
            otherName = null;
            id = Guid.Empty;
            displayName = null;
            SearchResultEntry entry = Search(BaseDN, "(&" + classFilter + NameFilter(name) + ")", SearchScope.Subtree,
                "objectGUID", "cn", "displayName", "sAMAccountName", "userPrincipalName").FirstOrDefault();
            if (entry == null)
            {
                return false;
            }
            id = GuidOf(entry);
            // Falls back to cn when the entry has no displayName.
            displayName = Value(entry, "displayName") ?? Value(entry, "cn");
            string sam = Value(entry, "sAMAccountName");
            otherName = name.Contains('\\') ? Value(entry, "userPrincipalName") ?? sam + "@" + DnsName : FlatName + "\\" + sam;
            return true;
        }

        private string FindOU(Guid guid)
        {
            // objectGUID is matched on its raw bytes, each written as \xx; ToByteArray yields the
            // same byte order that GuidOf reads back, so a GUID obtained from GuidOf finds the
            // same entry.
            string filter = "(&(objectClass=organizationalUnit)(objectGUID=" + string.Concat(guid.ToByteArray().Select(b => "\\" + b.ToString("x2"))) + "))";
            return Search(BaseDN, filter, SearchScope.Subtree).Select(e => e.DistinguishedName).FirstOrDefault();
        }

        /// <summary>The OU tree under rootDN (the domain root, or an OU that heads the tree itself).</summary>
        private OrganizationUnit Tree(string rootDN, bool oneLevel)
        {
            // Keyed by DN, case-insensitively, so each entry can find its parent from the DN
            // suffix.
            Dictionary<string, OrganizationUnit> units = new Dictionary<string, OrganizationUnit>(StringComparer.OrdinalIgnoreCase);
            OrganizationUnit root = null;
            // Only the domain root gets a virtual root unit named after the DNS domain; for an OU
            // root, the OU itself, returned by the subtree search, becomes the root.
            if (string.Equals(rootDN, baseDN, StringComparison.OrdinalIgnoreCase))
            {
                root = new OrganizationUnit()
                {
                    Name = DnsName,
                    Guid = GuidOf(Search(rootDN, "(objectClass=*)", SearchScope.Base, "objectGUID").Single()),
                    IsVirtualRoot = true,
                    FullPath = DnsName,
                    FlatName = FlatName
                };
                units[rootDN] = root;
            }
            IEnumerable<SearchResultEntry> entries = Search(rootDN, "(objectClass=organizationalUnit)",
                oneLevel ? SearchScope.OneLevel : SearchScope.Subtree, "objectGUID").OrderBy(e => SplitDN(e.DistinguishedName).Length);
            foreach (SearchResultEntry entry in entries)
            {
                string dn = entry.DistinguishedName;
                // Strips the domain suffix and its comma: OU=Sales,OU=East,DC=corp,DC=local gives
                // OU=Sales,OU=East, and FullPath becomes corp.local\East\Sales.
                string[] rdns = SplitDN(dn.Substring(0, dn.Length - baseDN.Length - 1));
                OrganizationUnit unit = new OrganizationUnit()
                {
                    Name = RdnValue(rdns[0]),
                    Guid = GuidOf(entry),
                    FullPath = DnsName + string.Concat(rdns.Reverse().Select(r => "\\" + RdnValue(r))),
                    FlatName = FlatName
                };
                units[dn] = unit;
                OrganizationUnit parent;
                // The parent DN is dn minus its first RDN and comma; an entry whose parent is not
                // in the map becomes the root if there is none yet, and any later such entry is
                // left out of the tree.
                if (units.TryGetValue(dn.Substring(SplitDN(dn)[0].Length + 1), out parent))
                {
                    parent.Children.Add(unit);
                }
                else if (root == null)
                {
                    root = unit;
                }
            }
            return root;
        }

        private List<SearchResultEntry> Search(string dn, string filter, SearchScope scope, params string[] attributes)
        {
            List<SearchResultEntry> entries = new List<SearchResultEntry>();
            SearchRequest request = new SearchRequest(dn, filter, scope, attributes);
            // Asks for 500 entries per page; the server returns a cookie until the last page, and
            // the loop resends the same request with that cookie until it comes back empty or
            // missing.
            PageResultRequestControl page = new PageResultRequestControl(500);
            request.Controls.Add(page);
            while (true)
            {
                SearchResponse response = (SearchResponse)connection.SendRequest(request);
                entries.AddRange(response.Entries.Cast<SearchResultEntry>());
                PageResultResponseControl next = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
                if (next == null || next.Cookie == null || next.Cookie.Length == 0)
                {
                    return entries;
                }
                page.Cookie = next.Cookie;
            }
        }

        private static OrganizationUnit ErrorUnit(Exception ex)
        {
            // ErrorMessage holds the short text for display, and ErrorDetailMessage the full
            // ToString with the stack trace.
            return new OrganizationUnit() { HasError = true, ErrorMessage = ex.Message, ErrorDetailMessage = ex.ToString() };
        }

        private static string NameFilter(string name)
        {
            int slash = name.IndexOf('\\');
            return slash < 0 && name.Contains('@')
                ? "(userPrincipalName=" + Escape(name) + ")"
                : "(sAMAccountName=" + Escape(name.Substring(slash + 1)) + ")";
        }

        private static string Escape(string value)
        {
            // Escapes filter metacharacters as a backslash plus two hex digits: a*b becomes a\2ab.
            return Regex.Replace(value, @"[\\*()\0]", m => "\\" + ((int)m.Value[0]).ToString("x2"));
        }

        private static string[] SplitDN(string dn)
        {
            // Splits only on commas not escaped by a backslash: OU=R\,D,DC=corp gives OU=R\,D and
            // DC=corp.
            return Regex.Split(dn, @"(?<!\\),");
        }

        private static string RdnValue(string rdn)
        {
            // Drops the attribute type and unescapes backslash pairs: OU=R\,D gives R,D.
            return Regex.Replace(rdn.Substring(rdn.IndexOf('=') + 1), @"\\(.)", "$1");
        }

        private static Guid GuidOf(SearchResultEntry entry)
        {
            // Takes the first objectGUID value, so the entry must have been read with that
            // attribute requested.
            return new Guid((byte[])entry.Attributes["objectGUID"].GetValues(typeof(byte[]))[0]);
        }

        private static string[] Values(SearchResultEntry entry, string name)
        {
            // An absent attribute gives an empty array, so Value returns null and callers can
            // chain ?? fallbacks.
            return entry.Attributes.Contains(name) ? (string[])entry.Attributes[name].GetValues(typeof(string)) : new string[0];
        }

        private static string Value(SearchResultEntry entry, string name)
        {
            return Values(entry, name).FirstOrDefault();
        }
    }
}
