/*
 * Looks up people and groups in Active Directory through System.DirectoryServices and checks user
 * credentials. The DSUseLoggedOnDomain setting decides whether it binds to the global catalog or
 * to the LDAP namespace of the logged-on domain. Lookups build escaped LDAP filters, run them
 * under a search root and turn each hit into a Person or Group whose user name is a NetBIOS domain
 * plus sAMAccountName. That domain name comes from a process-wide map from naming-context DN to
 * NetBIOS name, read from the configuration partition and rebuilt under a lock once DomainCacheTTL
 * hours have passed. Credentials are checked by binding to rootDSE, then made canonical through
 * the Win32 account lookups, and group membership is expanded recursively through primary group
 * IDs and member attributes.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.Configuration;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Threading;

namespace BradaTro.Ada.DE
{
    /// <summary>
    /// Person and Group names are built as NETBIOS\account. The NetBIOS part is "UNKNOWN" when an
    /// object's DN has no matching domain in the cache.
    /// </summary>
    public class AdaEngineADDS : AdaEngineDS
    {
        // the cache here is using static member in order to be visible to all threads on the current domain
        // string -> domainname
        // value -> DC= notation
        private static NameValueCollection _domaincache = new NameValueCollection();
        /// <summary>
        /// Guards both the cache contents and its timestamp. A separate object is needed because
        /// GetDomainsList replaces _domaincache with a new instance on each rebuild, so locking the
        /// field itself would lock different objects over time.
        /// </summary>
        private static readonly object _domaincacheLock = new object();
        /// <summary>
        /// Trace category, built lazily by the Category property and kept per instance.
        /// </summary>
        private string category;
        /// <summary>
        /// Set by GetRootDirectory to match the namespace it bound to. ResolveUser reads it to
        /// choose how to build its search root, so it stays false until GetRootDirectory has run on
        /// this instance.
        /// </summary>
        private bool useLDAP;
        private string prefix = "GC:/";

        // cache time
        private static DateTime _domaincachestamp;
        /// <summary>
        /// Null means the setting has not been read yet. Unlike the cache and its stamp, this is
        /// per instance, so each engine reads configuration on its own first use.
        /// </summary>
        private int? domainCacheTTL = null;

        protected override string Prefix
        {
            get
            {
                return prefix;
            }
        }

        protected override string Category
        {
            get
            {
                // Built once per instance from the AppDomain's friendly name with '/' and '-'
                // removed, so a domain named "Web-App/1" gives the category
                // "AdaEngineADDSWebApp1".
                if (string.IsNullOrWhiteSpace(category))
                    category = "AdaEngineADDS" + System.Threading.Thread.GetDomain().FriendlyName.Replace("/", "").Replace("-", "");

                return category;
            }
        }

        /// <summary>
        /// Lifetime of the domain cache in hours. A missing or non-numeric DomainCacheTTL setting
        /// yields 1, and a parsed value is taken as is: "24" keeps entries for a day and -1 keeps
        /// them forever. Any other negative value makes every GetDomainsList call rebuild the map.
        /// The setter bypasses configuration entirely.
        /// </summary>
        public int DomainCacheTTL
        {
            get
            {
                if (!domainCacheTTL.HasValue)
                {
                    Trace.WriteLine(string.Format("DomainCacheTTL: initializing TTL ...."), Category);

                    string v = ConfigurationManager.AppSettings["DomainCacheTTL"];
                    int ti = -1;

                    if (string.IsNullOrEmpty(v) || !int.TryParse(v, out ti))
                    {
                        domainCacheTTL = 1;

                        Trace.WriteLine(string.Format("DomainCacheTTL: No value found setting default [{0}] ....", domainCacheTTL.Value.ToString()), Category);
                    }
                    else
                    {
                        domainCacheTTL = ti;

                        Trace.WriteLine(string.Format("DomainCacheTTL: Value found [{0}] ....", domainCacheTTL.Value.ToString()), Category);
                    }
                }

                return domainCacheTTL.Value;
            }
            set
            {
                domainCacheTTL = value;
            }
        }

        /// <summary>
        /// Reads DSUseLoggedOnDomain once: the text "true" in any letter case selects the LDAP
        /// namespace, and anything else, including a missing key, selects the global catalog.
        /// GetRootDirectory reads the same key again when it builds the search root.
        /// </summary>
        public AdaEngineADDS()
        {
            string v = ConfigurationManager.AppSettings["DSUseLoggedOnDomain"];
               
            if( v != null && v.ToLower() == "true" )
            {
                prefix = "LDAP:/";
            }
            else
            {
                prefix = "GC:/";
            }
        }

        /// <summary>
        /// Prefix search on sAMAccountName for mail-enabled person users. The input is escaped
        /// before the trailing * is appended, so "jo" becomes sAMAccountName=jo*, while a * typed
        /// by the caller only matches a literal asterisk. The doubled brace is string.Format's
        /// escape for '{', which produces the clause that drops entries whose cn starts with
        /// SystemMailbox{.
        /// </summary>
        public override Person[] GetAccountsByLoginName(string sStartsWith)
        {
            return FindPerson(
                string.Format("(&(objectClass=user)(objectCategory=person)(mail=*)(sAMAccountName={0}*)(!(cn=SystemMailbox{{*)))", Utils.EscapeLdapFilter(sStartsWith))
                );
        }

        /// <summary>
        /// Same filter with an exact name. It returns null both when no account matches and when
        /// more than one does, so a caller only ever gets an unambiguous hit.
        /// </summary>
        public override Person GetAccountByLoginName(string userName)
        {
            Person[] findPerson = FindPerson(string.Format("(&(objectClass=user)(objectCategory=person)(mail=*)(sAMAccountName={0})(!(cn=SystemMailbox{{*)))",
                                                           Utils.EscapeLdapFilter(userName)));

            if (findPerson.Length == 1)
            {
                return findPerson[0];
            }

            return null;
        }

        /// <summary>
        /// Returns the account's canonical DOMAIN\name on success and null on every failure,
        /// including a wrong password. Callers can only tell the causes apart from the trace.
        /// </summary>
        public override string AuthenticateUser(string sUser, string sPassword)
        {
            try
            {
                Trace.WriteLine(string.Format("AuthenticateUser: authenticating[{0}]...", sUser), Category);

                // A DirectoryEntry does not contact the server until it is used. Reading
                // NativeObject forces the bind with these credentials, so a bad password throws
                // here and lands in the catch below.
                using (DirectoryEntry searchRoot = new DirectoryEntry(ConcatWithMoniker("rootDSE"), sUser, sPassword,
                                                          AuthenticationTypes.Secure))
                {
                    object nativeObject = searchRoot.NativeObject;
                    Trace.WriteLine("AuthenticateUser: native object obtained", Category);
                }

                Trace.WriteLine(string.Format("AuthenticateUser: [{0}] authenticated, resolving account name...", sUser), Category);

                uint sidLen = 0;
                uint domainLen = 0;
                SID_NAME_USE snu;

                // first get the buffer sizes
                bool ret = AdaEngineADDS.LookupAccountName(null, sUser, null, ref sidLen, null, ref domainLen, out snu);
                // The size query is expected to fail with ERROR_INSUFFICIENT_BUFFER after filling
                // in sidLen and domainLen. Any other error code means the name cannot be resolved
                // at all. SetLastError on the import is what makes GetLastWin32Error report this
                // call.
                if (!ret && System.Runtime.InteropServices.Marshal.GetLastWin32Error() != (int)(Win32ErrorCode.ERROR_INSUFFICIENT_BUFFER))
                {
                    Trace.WriteLine(string.Format("ERROR: AuthenticateUser: failed to determine buffer sizes for user[{0}], err[{1}]",
                                                   sUser, System.Runtime.InteropServices.Marshal.GetLastWin32Error()), Category);
                    return null;
                }

                // allocate buffers
                byte[] sid = new byte[sidLen];
                // The capacity comes from the domain length in characters reported by the size
                // query. This builder is reused by the LookupAccountSid call below, which
                // overwrites its contents.
                StringBuilder domain = new StringBuilder((int)domainLen);

                // second call to get the correct values
                ret = AdaEngineADDS.LookupAccountName(null, sUser, sid, ref sidLen, domain, ref domainLen, out snu);
                if (!ret)
                {
                    Trace.WriteLine(string.Format("ERROR: AuthenticateUser: failed to lookup name[{0}] for user[{1}]",
                                                   System.Runtime.InteropServices.Marshal.GetLastWin32Error(), sUser), Category);
                    return null;
                }

                // A non-user type such as a group or computer is only traced. The method still
                // continues and returns that account's name.
                if (snu != SID_NAME_USE.SidTypeUser)
                {
                    Trace.WriteLine(string.Format("ERROR: AuthenticateUser: [{0}] is not a user account but [{1}]", sUser, snu), Category);
                }

                // Both lengths start at zero so the next size query reports fresh sizes for the
                // name and domain of the SID.
                uint nameLen = 0;
                domainLen = 0;

                // first. Get buffer sizes
                ret = AdaEngineADDS.LookupAccountSid(null, sid, null, ref nameLen, null, ref domainLen, out snu);
                // Same two-call pattern in reverse. Translating the SID back returns the name and
                // domain as the system stores them, rather than echoing the text the caller typed.
                if (!ret && System.Runtime.InteropServices.Marshal.GetLastWin32Error() != (int)(Win32ErrorCode.ERROR_INSUFFICIENT_BUFFER))
                {
                    Trace.WriteLine(string.Format("ERROR: AuthenticateUser: failed determine account buffer size for user[{0}], err[{1}]",
                                                   sUser, System.Runtime.InteropServices.Marshal.GetLastWin32Error()), Category);
                    return null;
                }

                // allocate buffers
                StringBuilder name = new StringBuilder((int)nameLen);


                // second. Lookup the account
                ret = AdaEngineADDS.LookupAccountSid(null, sid, name, ref nameLen, domain, ref domainLen, out snu);
                if (!ret)
                {
                    Trace.WriteLine(string.Format("ERROR: AuthenticateUser: failed to lookup sid[{0}] for user[{1}]",
                                                   System.Runtime.InteropServices.Marshal.GetLastWin32Error(), sUser), Category);
                    return null;
                }

                // The domain builder now holds the domain written by LookupAccountSid, and the
                // result has the form DOMAIN\name.
                string retAccount = string.Format(@"{0}\{1}", domain, name.ToString());

                Trace.WriteLine("AuthenticateUser: returning account: " + retAccount, Category);

                return retAccount;
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("ERROR: AuthenticateUser[{1}] failed[{0}]", e.Message, sUser), Category);
                // Failed to authenticate. Most likely it is caused by unknown user id or bad strPassword.
                return null;
            }
        }

        /// <summary>
        /// Returns the groups listed in the user's tokenGroups, which covers transitive
        /// memberships. Errors never escape: a group that cannot be opened is skipped, and a
        /// failure on the user itself returns whatever was collected, possibly an empty array.
        /// </summary>
        public override Group[] GetGroupsOfUser(Person person)
        {
            List<Group> groups = new List<Group>();

            Trace.WriteLine("GetGroupsOfUser: >>", Category);

            // Binds to the user through a GUID moniker, so the user's DN is not needed.
            string root = ConcatWithMoniker("<GUID=" + person.ID + ">");

            try
            {
                // Fetched once before the loop and passed along for every SID.
                NameValueCollection col = GetDomainsList();

                using (DirectoryEntry de = new DirectoryEntry(root))
                {
                    // tokenGroups is a constructed attribute that the server computes only when it
                    // is asked for explicitly, so it must be requested through RefreshCache before
                    // it can be read.
                    de.RefreshCache(new string[] { "tokenGroups" });

                    foreach (byte[] groupSid in de.Properties["tokenGroups"])
                    {
                        // enumerate each sid and read the group name and primary group token
                        try
                        {
                            // Each SID arrives as raw bytes. Its hex form is what the <SID=...>
                            // binding in OpenGroupBySid is built from.
                            Group group = OpenGroupBySid(Utils.ConvertHexToString(groupSid), col);

                            groups.Add(group);

                        }
                        catch
                        {
                            // ignore for now, might be that group doesn't exist in AD anymore, but still on the user's attribute
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("ERROR: GetGroupsOfUser: exception while enumerating user groups[{0}]", e.Message), Category);
            }

            Trace.WriteLine("GetGroupsOfUser: <<", Category);

            return groups.ToArray();
        }

        /// <summary>
        /// Resolves NETBIOS\account to a Person. The NetBIOS part is matched case-insensitively
        /// against the cached names, and the matching DN key becomes the search root. For example,
        /// "sales\ab12" with the entry DC=sales,DC=corp -&gt; SALES searches in GC mode under
        /// SearchRoot.Path + "/DC=sales,DC=corp". A missing backslash, an unknown domain or no
        /// match ends in an exception, never null.
        /// </summary>
        public override Person ResolveUser(string sUserName)
        {
            Trace.WriteLine(string.Format("ResolveUser: ({0})>>", sUserName), Category);

            DirectoryEntry oRoot;
            Person retPerson;

            int iIndex = sUserName.IndexOf('\\');

            if (iIndex < 0)
            {
                Trace.WriteLine("ResolveUser: username is invalid ( missing \\ )", Category);
                throw new ApplicationException("username is invalid");
            }

            string qualifiedDomainName = sUserName.Substring(0, iIndex);
            // Everything after the first backslash is the account, so "A\b\c" gives domain "A" and
            // account "b\c". Escaping then makes that backslash a literal in the filter.
            string accountName = sUserName.Substring(iIndex + 1);

            string root = string.Empty;
            NameValueCollection col = GetDomainsList();

            // Compares against the values (NetBIOS names), not the keys. The loop leaves iIndex
            // equal to col.Count only when nothing matched, and the check below relies on that.
            for (iIndex = 0; iIndex < col.Count; iIndex++)
            {
                if (col[iIndex].ToLower() == qualifiedDomainName.ToLower())
                {
                    // we found the domain we're looking for
                    root = col.Keys[iIndex];
                    break;
                }
            }

            if (iIndex >= col.Count)
            {
                Trace.WriteLine("WARNING: ResolveUser: cannot find user's domain in the domain list", Category);
                throw new ApplicationException("cannot find user's domain in the domain list");
            }

            try
            {
                DirectoryEntry oSearchRoot = SearchRoot;

                // In LDAP mode the DN key found above is discarded and the path is built from the
                // NetBIOS name the caller gave. In GC mode the DN key is appended to the root's
                // path.
                if( useLDAP )
                {
                    root = ConcatWithMoniker(qualifiedDomainName);
                }
                else
                {
                    root = oSearchRoot.Path + "/" + root;
                }

                Trace.WriteLine(string.Format("ResolveUser: root [{0}]", root), Category);

                // The account name is escaped, so filter characters in it are matched literally.
                // The properties and scope come from the base class.
                using (oRoot = new DirectoryEntry(root))
                using (DirectorySearcher adSearcher = new DirectorySearcher(oRoot,
                                                                             "(&(objectCategory=user)(sAMAccountName=" + Utils.EscapeLdapFilter(accountName) + "))",
                                                                             personPropsToLoad,
                                                                             searchScope)
                      )
                {
                    // FindOne returns only the first hit, so duplicates under the search root are
                    // not detected.
                    SearchResult sr = adSearcher.FindOne();

                    if (sr == null)
                    {
                        Trace.WriteLine("ResolveUser: cannot find the user", Category);
                        throw new ApplicationException("cannot find user");
                    }
                    Trace.WriteLine("Creating person", Category);

                    retPerson = CreatePersonFromSearchResult(sr);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format(@"ERROR: ResolveUser: failed while searching for the user[{0}]", e.Message), Category);
                // The ApplicationException for a missing user and any directory error are both
                // traced here and rethrown unchanged.
                throw;
            }

            Trace.WriteLine("ResolveUser: <<", Category);

            return retPerson;
        }

        /// <summary>
        /// Works like ResolveUser for groups, except that the search root follows Prefix rather
        /// than useLDAP. With an "LDAP:" prefix the whole SearchRoot path is searched; otherwise
        /// the group's domain DN is appended to it.
        /// </summary>
        public override Group ResolveGroup(string sGroupName)
        {
            Trace.WriteLine(string.Format("ResolveGroup: ({0})>>", sGroupName), Category);

            Group retGroup;

            int iIndex = sGroupName.IndexOf('\\');

            if (iIndex < 0)
            {
                Trace.WriteLine("ResolveGroup: groupname is invalid ( missing \\ )", Category);
                throw new ApplicationException("groupname is invalid");
            }

            string qualifiedDomainName = sGroupName.Substring(0, iIndex);
            string accountName = sGroupName.Substring(iIndex + 1);
            NameValueCollection col = GetDomainsList();

            // After a match, qualifiedDomainName is overwritten with the DN key, so from here on
            // it holds "DC=..." text rather than the NetBIOS name.
            for (iIndex = 0; iIndex < col.Count; iIndex++)
            {
                if (col[iIndex].ToLower() == qualifiedDomainName.ToLower())
                {
                    // we found the domain we're looking for
                    qualifiedDomainName = col.Keys[iIndex];
                    break;
                }
            }

            if (iIndex >= col.Count)
            {
                Trace.WriteLine("WARNING: ResolveGroup: cannot find group's domain in the domain list", Category);
                throw new ApplicationException("cannot find group's domain in the domain list");
            }

            try
            {
                // In GC mode the path is SearchRoot.Path + "/" + the domain DN, e.g.
                // ".../DC=sales,DC=corp". In LDAP mode it is SearchRoot.Path alone.
                using (DirectoryEntry oRoot = new DirectoryEntry(SearchRoot.Path + (Prefix.StartsWith("LDAP:")? string.Empty : "/" + qualifiedDomainName)))
                using (DirectorySearcher oSearcher = new DirectorySearcher(oRoot,
                                                                             "(&(objectCategory=group)(sAMAccountName=" + Utils.EscapeLdapFilter(accountName) + "))",
                                                                             groupPropsToLoad,
                                                                             searchScope)
                      )
                {
                    SearchResult sr = oSearcher.FindOne();

                    if (sr == null)
                    {
                        Trace.WriteLine("ResolveGroup: cannot find the group", Category);
                        throw new ApplicationException("cannot find group");
                    }

                    Trace.WriteLine("Creating group", Category);

                    retGroup = CreateGroupFromSearchResult(sr);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format(@"ERROR: ResolveGroup: failed while searching for the group[{0}]", e.Message), Category);
                throw;
            }

            Trace.WriteLine("ResolveGroup: <<", Category);

            return retGroup;
        }

        /// <summary>
        /// Collects mail-enabled users of a group into persons, keyed by hex objectGUID so a user
        /// reached twice is added once, and walks nested groups depth first. groups records nested
        /// groups already visited, which stops cycles such as two groups containing each other; the
        /// group passed in is not marked here. Any exception after the DN lookup aborts the whole
        /// walk, through every level of recursion, and is rethrown.
        /// </summary>
        protected override void GetGroupMembers(Group group, ref Dictionary<string, Person> persons, ref Dictionary<string, bool> groups)
        {
            Trace.WriteLine(string.Format("GetGroupMembers: >> using group[{0}]...", group.GroupName), Category);

            // step 1 - find his primary group and query its members

            string root = ConcatWithMoniker("<GUID=" + group.ID + ">");

            // first try opening with the group's guid to retrieve the group's distinguished name. Then use the DN as the search root.
            // This way we have the search scope limited in this DN's object sub-tree instaed of searching the whole AD.
            string groupDN = null;

            try
            {
                using (DirectoryEntry de = new DirectoryEntry(root))
                {
                    // A failed bind or a missing value leaves groupDN null, and the primary-member
                    // search below then falls back to the shared SearchRoot.
                    groupDN = de.Properties["distinguishedName"][0].ToString();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format(@"ERROR: failed to retrieve group's DN[{0}]", e.Message), Category);

                root = ConcatWithMoniker("<GUID=" + group.ID + ">");
            }

            // second, query its primary group members
            try
            {
                // Primary group membership is stored on each user as primaryGroupID, not in the
                // group's member attribute. These members are therefore found by searching for
                // users whose primaryGroupID equals the group's token.
                string primaryGroupFilter = "(&(objectCategory=user)(mail=*)(primaryGroupID=" + group.PrimaryGroupToken +
                                        ")(!(cn=SystemMailbox{*)))";

                DirectoryEntry oLocalSearchRoot = this.SearchRoot;
                bool dispose = false;

                if (groupDN != null && groupDN.Length > 0)
                {
                    Trace.WriteLine("GetGroupMembers: group's DN: " + groupDN, Category);

                    // The domain part starts at the first "dc=" in any letter case. For example,
                    // "CN=Staff,OU=Groups,DC=sales,DC=corp" gives a search root for
                    // "DC=sales,DC=corp", limiting the search to that domain.
                    int iPos = groupDN.ToLower().IndexOf("dc=");
                    if (iPos >= 0)
                    {
                        groupDN = ConcatWithMoniker(groupDN.Substring(iPos));

                        oLocalSearchRoot = new DirectoryEntry(groupDN);
                        // Only an entry created here is disposed in the finally below; the shared
                        // SearchRoot must stay open for later calls.
                        dispose = true;

                        Trace.WriteLine("GetGroupMembers: using this search root: " + groupDN, Category);
                    }
                }

                try
                {
                    using (DirectorySearcher adSearcher = new DirectorySearcher(oLocalSearchRoot,
                                                                                 primaryGroupFilter,
                                                                                 personPropsToLoad,
                                                                                 searchScope)
                          )
                    {
                        // A nonzero page size turns on paged results, so groups with more primary
                        // members than the server's per-query size limit are still returned in
                        // full.
                        adSearcher.PageSize = 100;

                        using (SearchResultCollection collection = adSearcher.FindAll())
                        {
                            foreach (SearchResult sr in collection)
                            {
                                // Uses the same hex objectGUID key as the member walk below, so a
                                // user found both ways is kept once.
                                string guid = Utils.ConvertHexToString((System.Array)sr.Properties["objectGuid"][0]);

                                if (!persons.ContainsKey(guid))
                                {
                                    Person person = CreatePersonFromSearchResult(sr);

                                    persons.Add(guid, person);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (dispose && oLocalSearchRoot != null)
                    {
                        oLocalSearchRoot.Dispose();
                    }
                }

                // third, query its "member" collection
                Trace.WriteLine("GetGroupMembers: enumerating \"member\" attribute...", Category);

                // root still holds the GUID moniker built at the start, so the member attribute is
                // read from the group bound by GUID.
                DirectoryEntry groupDE = new DirectoryEntry(root);

                try
                {
                    // Only member values stored on the group are walked here; primary members were
                    // already handled by the search above.
                    foreach (string memberNode in groupDE.Properties["member"])
                    {
                        // push down to a recursive LDAP query for group members
                        // note that the DN on this node are escaped with a single back slash: '\/'. 
                        // When we the recursive query the DN, the double back slashes need to be taken into account
                        string escapedNode = memberNode.Replace("/", @"\/");

                        root = Prefix + @"/" + escapedNode;

                        DirectoryEntry member = new DirectoryEntry(root);

                        try
                        {
                            // The member is bound on this first property read. A member that
                            // cannot be bound throws out of the loop into the outer catch, which
                            // aborts the walk.
                            string guid = Utils.ConvertHexToString((System.Array)member.Properties["objectGuid"][0]);

                            if (!persons.ContainsKey(guid))
                            {
                                // The last objectClass value is taken as the object's class.
                                // Anything other than "user" or "group" is skipped, and users
                                // without mail are not recorded, so they are read again if met a
                                // second time.
                                string objectType = member.Properties["objectClass"][member.Properties["objectClass"].Count - 1].ToString();

                                if (objectType == "user")
                                {
                                    Person person = CreatePersonFromDirEntry(member);

                                    // only add if the account has an email associated
                                    if (!String.IsNullOrEmpty(person.Mail))
                                    {
                                        persons.Add(guid, person);
                                    }
                                }
                                else if (objectType == "group")
                                {
                                    if (!groups.ContainsKey(guid)) // avoid recursion loops
                                    {
                                        // The group is marked before recursing, so a group that
                                        // contains itself, directly or through others, is opened
                                        // only once.
                                        groups[guid] = true;

                                        // OpenGroup takes the hex GUID, and the nested call then
                                        // repeats all three steps for that group.
                                        Group g = OpenGroup(guid);
                                        GetGroupMembers(g, ref persons, ref groups);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (member != null)
                            {
                                member.Dispose();
                            }
                        }
                    }
                }
                finally
                {
                    if (groupDE != null)
                    {
                        groupDE.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format(@"ERROR: GetGroupMembers: failed to retrieve group members[{0}] using id[{1}]", e.Message, group.GroupName), Category);
                throw;
            }

            Trace.WriteLine("GetGroupMembers: <<", Category);
        }

        /// <summary>
        /// Builds a Person from search-result properties. The display name falls back to cn, the ID
        /// is the hex objectGUID, and UserName is NETBIOS\sAMAccountName (or cn). For example, DN
        /// "CN=Ab,OU=X,DC=sales,DC=corp", cache entry DC=sales,DC=corp -&gt; SALES and
        /// sAMAccountName "ab12" give "SALES\ab12"; a DN outside the cache gives "UNKNOWN\ab12".
        /// </summary>
        protected override Person CreatePersonFromSearchResult(SearchResult srchRes)
        {
            Person person = new Person();

            if (srchRes.Properties["displayName"] != null && srchRes.Properties["displayName"].Count > 0)
            {
                person.DisplayName = srchRes.Properties["displayName"][0].ToString();
            }
            else
            {
                person.DisplayName = srchRes.Properties["cn"][0].ToString();
            }

            person.ID = Utils.ConvertHexToString((System.Array)srchRes.Properties["objectGUID"][0]);

            // create the NT4 username as: <domain>\<sAMAccountName>
            person.UserName = string.Empty;
            
            if (srchRes.Properties["distinguishedName"] != null)
            {
                string strDN = srchRes.Properties["distinguishedName"][0].ToString();
                // Finding "DC=" is case-sensitive. The NameValueCollection lookup that follows
                // ignores case, matching the nCName keys stored by GetDomainsList.
                string encodedDomain = strDN.Substring(strDN.IndexOf("DC="));

                NameValueCollection col = GetDomainsList();

                if (col[encodedDomain] != null)
                {
                    person.UserName = col[encodedDomain] + "\\";
                }
                else
                {
                    person.UserName = "UNKNOWN\\";
                }
            }
            
            if (srchRes.Properties["sAMAccountName"] != null && srchRes.Properties["sAMAccountName"].Count > 0)
            {
                person.UserName += srchRes.Properties["sAMAccountName"][0].ToString();
            }
            else
            {
                person.UserName += srchRes.Properties["cn"][0].ToString();
            }

            if (srchRes.Properties["mail"] != null && srchRes.Properties["mail"].Count > 0)
            {
                person.Mail = srchRes.Properties["mail"][0].ToString();
            }
            else
            {
                person.Mail = string.Empty;
            }

            // Each proxy address is lowercased as a whole. Only those starting with "smtp:" are
            // kept, with the prefix removed, so the primary "SMTP:" entry and the secondary
            // "smtp:" entries are both collected and other address types are dropped.
            if (srchRes.Properties["proxyAddresses"] != null)
            {
                foreach (Object mail in srchRes.Properties["proxyAddresses"])
                {
                    string pmail = mail.ToString().ToLower();

                    if (pmail.StartsWith("smtp:"))
                    {
                        person.ProxyEmails.Add(pmail.Substring("smtp:".Length));
                    }
                }
            }

            return person;
        }

        /// <summary>
        /// Same mapping as CreatePersonFromSearchResult but from a bound entry. The ID here is the
        /// entry's NativeGuid rather than the hex of objectGUID; GetGroupMembers keys persons by
        /// hex objectGUID independently of this ID.
        /// </summary>
        protected override Person CreatePersonFromDirEntry(DirectoryEntry entry)
        {
            Person person = new Person();

            person.ID = entry.NativeGuid;

            if (entry.Properties["displayName"] != null && entry.Properties["displayName"].Count > 0)
            {
                person.DisplayName = entry.Properties["displayName"][0].ToString();
            }
            else
            {
                person.DisplayName = entry.Properties["cn"][0].ToString();
            }

            // create the NT4 username as: <domain>\<sAMAccountName>
            person.UserName = string.Empty;

            if (entry.Properties["distinguishedName"] != null)
            {
                string strDN = entry.Properties["distinguishedName"][0].ToString();
                string encodedDomain = strDN.Substring(strDN.IndexOf("DC="));

                NameValueCollection col = GetDomainsList();

                if (col[encodedDomain] != null)
                {
                    person.UserName = col[encodedDomain] + "\\";
                }
                else
                {
                    person.UserName = "UNKNOWN\\";
                }
            }

            if (entry.Properties["sAMAccountName"] != null && entry.Properties["sAMAccountName"].Count > 0)
            {
                person.UserName += entry.Properties["sAMAccountName"][0].ToString();
            }
            else
            {
                person.UserName += entry.Properties["cn"][0].ToString();
            }

            if (entry.Properties["mail"] != null && entry.Properties["mail"].Count > 0)
            {
                person.Mail = entry.Properties["mail"][0].ToString();
            }
            else
            {
                person.Mail = string.Empty;
            }

            if (entry.Properties["proxyAddresses"] != null)
            {
                foreach (Object mail in entry.Properties["proxyAddresses"])
                {
                    string pmail = mail.ToString().ToLower();

                    if (pmail.StartsWith("smtp:"))
                    {
                        person.ProxyEmails.Add(pmail.Substring("smtp:".Length));
                    }
                }
            }

            return person;
        }

        /// <summary>
        /// sAMAccountName and primaryGroupToken have no fallback, so a result without them throws.
        /// The display name comes from "name", then cn. GetGroupMembers later uses
        /// PrimaryGroupToken to find primary members.
        /// </summary>
        protected override Group CreateGroupFromSearchResult(SearchResult entry)
        {
            Group group = new Group();

            group.ID = Utils.ConvertHexToString((System.Array)entry.Properties["objectGUID"][0]);

            // create the NT4 username as: <domain>\<sAMAccountName>
            group.GroupName = string.Empty;

            if (entry.Properties["distinguishedName"] != null)
            {
                string strDN = entry.Properties["distinguishedName"][0].ToString();
                var encodedDomain = strDN.Substring(strDN.IndexOf("DC="));

                NameValueCollection col = GetDomainsList();

                if (col[encodedDomain] != null)
                {
                    group.GroupName = col[encodedDomain] + "\\";
                }
                else
                {
                    group.GroupName = "UNKNOWN\\";
                }
            }

            group.GroupName += entry.Properties["sAMAccountName"][0].ToString();

            if (entry.Properties["name"] != null && entry.Properties["name"].Count > 0)
            {
                group.DisplayName = entry.Properties["name"][0].ToString();
            }
            else
            {
                group.DisplayName = entry.Properties["cn"][0].ToString();
            }

            group.PrimaryGroupToken = (int)entry.Properties["primaryGroupToken"][0];

            if (entry.Properties["mail"] != null && entry.Properties["mail"].Count > 0)
            {
                group.Mail = entry.Properties["mail"][0].ToString();
            }
            else
            {
                group.Mail = string.Empty;
            }

            return group;
        }

        /// <summary>
        /// Same mapping as CreateGroupFromSearchResult, but for an entry that is already bound.
        /// </summary>
        protected override Group CreateGroupFromDirEntry(DirectoryEntry entry)
        {
            Group group = new Group();

            group.ID = Utils.ConvertHexToString((System.Array)entry.Properties["objectGUID"][0]);

            // create the NT4 username as: <domain>\<sAMAccountName>
            group.GroupName = string.Empty;

            if (entry.Properties["distinguishedName"] != null)
            {
                string strDN = entry.Properties["distinguishedName"][0].ToString();
                string encodedDomain = strDN.Substring(strDN.IndexOf("DC="));

                NameValueCollection col = GetDomainsList();

                if (col[encodedDomain] != null)
                {
                    group.GroupName = col[encodedDomain] + "\\";
                }
                else
                {
                    group.GroupName = "UNKNOWN\\";
                }
            }

            group.GroupName += entry.Properties["sAMAccountName"][0].ToString();

            if (entry.Properties["name"] != null && entry.Properties["name"].Count > 0)
            {
                group.DisplayName = entry.Properties["name"][0].ToString();
            }
            else
            {
                group.DisplayName = entry.Properties["cn"][0].ToString();
            }

            // primaryGroupToken is a constructed attribute, so a bound entry does not hold it
            // until it is requested through RefreshCache.
            entry.RefreshCache(new string[] { "primaryGroupToken" });
            group.PrimaryGroupToken = (int)entry.Properties["primaryGroupToken"][0];

            if (entry.Properties["mail"] != null && entry.Properties["mail"].Count > 0)
            {
                group.Mail = entry.Properties["mail"][0].ToString();
            }
            else
            {
                group.Mail = string.Empty;
            }

            return group;
        }

        /// <summary>
        /// Binds to the "LDAP:" or "GC:" namespace object chosen by DSUseLoggedOnDomain and returns
        /// its first child as the search root. The namespace object is disposed, while the returned
        /// child is left for the caller. useLDAP is set here as a side effect for ResolveUser, and
        /// any error is wrapped in an ApplicationException.
        /// </summary>
        protected override DirectoryEntry GetRootDirectory()
        {
            // try to obtain the DE from the GC, then create the search root ( LDAP://<domain>/<root> )

            try
            {
                Trace.WriteLine("GetGCRoot", Category);

                string bindString;

                var v = ConfigurationManager.AppSettings["DSUseLoggedOnDomain"];

                if (v != null && v.ToLower() == "true") 
                {
                    Trace.WriteLine("GetGCRoot: using logged on domain", Category);

                    bindString = "LDAP:";
                    useLDAP = true;
                }
                else
                {
                    Trace.WriteLine("GetGCRoot: using GC", Category);

                    bindString = "GC:";
                    useLDAP = false;
                }

                DirectoryEntry searchRoot = new DirectoryEntry(bindString);

                IEnumerator iter = searchRoot.Children.GetEnumerator();
                iter.MoveNext();

                DirectoryEntry retRoot = (DirectoryEntry)iter.Current;
                searchRoot.Dispose();

                return retRoot;
            }
            catch (Exception e)
            {
                Trace.WriteLine("GetGCRoot. Error: " + e.Message, Category);

                throw new ApplicationException("cannot retrieve GC root", e);
            }
        }

        /// <summary>
        /// Returns a fresh copy of the NetBIOS map keyed by partition nCName, e.g. DC=sales,DC=corp
        /// -&gt; SALES. A cached map is served while it is younger than DomainCacheTTL hours, or
        /// always with -1; otherwise the Partitions container is read under the lock, so concurrent
        /// callers wait instead of querying in parallel. On failure the cache and its stamp stay
        /// unchanged, and the entries gathered before the error are returned, possibly none.
        /// </summary>
        private NameValueCollection GetDomainsList()
        {
            Trace.WriteLine("GetDomainsList: >>", Category);

            // The lock is on a fixed object, as _domaincache itself is replaced below.
            lock (_domaincacheLock)
            {
                if (_domaincache.Count > 0)
                {
                    // With a TTL of 1, a map loaded 59 minutes ago is served and one loaded 61
                    // minutes ago is rebuilt. An empty cache is always rebuilt, even with -1.
                    if (DateTime.Now.Subtract(_domaincachestamp) < TimeSpan.FromHours(DomainCacheTTL) || DomainCacheTTL == -1) // -1 keeps the cache forever
                    {
                        Trace.WriteLine("GetDomainsList: using cache <<", Category);

                        // A copy, so the Clear on a later refresh cannot empty it.
                        return new NameValueCollection(_domaincache);
                    }
                }

                NameValueCollection retValues = new NameValueCollection();

                try
                {
                    using (DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE"))
                    {
                        // The rootDSE of the logged-on domain gives the configuration naming
                        // context, under which the Partitions container has one child per
                        // partition.
                        string naming = rootDse.Properties["configurationNamingContext"][0].ToString();
                        string configNaming = "LDAP://CN=Partitions," + naming;

                        Trace.WriteLine("GetDomainsList: looking for partitions in: " + configNaming, Category);

                        using (DirectoryEntry de = new DirectoryEntry(configNaming))
                        {
                            // for each partition object found
                            foreach (DirectoryEntry de1 in de.Children)
                            {
                                Trace.WriteLine("GetDomainsList. Partition found:" + de1.Properties["nCName"].Value.ToString(), Category);

                                // Partitions without an nETBIOSName cannot be mapped to a NetBIOS
                                // domain and are skipped.
                                if (de1.Properties["nETBIOSName"] != null && de1.Properties["nETBIOSName"].Value != null)
                                {
                                    // save it in our hash for a faster forward path later on
                                    retValues[de1.Properties["nCName"].Value.ToString()] = de1.Properties["nETBIOSName"].Value.ToString();

                                    Trace.WriteLine("GetDomainsList. Domain found:" + de1.Properties["nETBIOSName"].Value.ToString(), Category);
                                }
                            }
                        }
                    }

                    // The stamp is taken only after the whole container was read without error.
                    _domaincachestamp = DateTime.Now;

                    _domaincache.Clear();
                    // The static field is replaced, not refilled, under the lock. Callers get copies,
                    // so the Clear does not empty a collection already handed out.
                    _domaincache = retValues;

                    Trace.WriteLine("GetDomainsList: saved to cache", Category);
                }
                catch (Exception e)
                {
                    // fail silently
                    Trace.WriteLine("Warning: GetDomainsList: " + e.Message, Category);
                }

                Trace.WriteLine("GetDomainList: <<", Category);

                // A copy is returned on both paths, so callers can change their map without
                // touching the shared cache.
                return new NameValueCollection(retValues);
            }
        }

        /// <summary>
        /// Mirrors the Win32 SID_NAME_USE values, which start at 1. AuthenticateUser only tells
        /// SidTypeUser apart from the rest.
        /// </summary>
        private enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report this call's error, and
        /// CharSet.Unicode binds the wide-character export. Passing null buffers with zero sizes
        /// makes the call report the sizes it needs.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool LookupAccountName(
                                     string lpSystemName,
                                     string lpAccountName,
                                     [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
                                     ref uint cbSid,

                                     StringBuilder ReferencedDomainName,
                                     ref uint cchReferencedDomainName,

                                     out SID_NAME_USE peUse
                                     );

        /// <summary>
        /// Same conventions as LookupAccountName. It writes the account and domain for a SID, and
        /// updates cchName and cchReferencedDomainName to the needed sizes when the buffers are too
        /// small.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool LookupAccountSid(
                                    string lpSystemName,
                                    [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
                                    System.Text.StringBuilder lpName,
                                    ref uint cchName,

                                    System.Text.StringBuilder ReferencedDomainName,
                                    ref uint cchReferencedDomainName,

                                    out SID_NAME_USE peUse
                                    );

        /// <summary>
        /// Binds to the &lt;SID=...&gt; moniker built from the hex SID and maps the entry through
        /// CreateGroupFromDirEntry while it is still open. Errors are traced and rethrown, and
        /// GetGroupsOfUser skips that group.
        /// </summary>
        private Group OpenGroupBySid(string sID, NameValueCollection domains)
        {
            Group retGroup;

            String root = ConcatWithMoniker("<SID=" + sID + ">");

            try
            {
                Trace.WriteLine(string.Format("OpenGroupBySid: opening group using query[{0}]...", root), Category);

                using (DirectoryEntry entry = new DirectoryEntry(root))
                {
                    retGroup = CreateGroupFromDirEntry(entry);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("ERROR: OpenGroup: failed to open group[{0}] with err[{1}]", sID, e.Message), Category);

                throw;
            }

            return retGroup;
        }
    }
}
