using System;
using System.DirectoryServices;
using System.Collections.Generic;

using System.Linq;
using System.Security.Principal;
using System.Diagnostics;

using LANDETRO.Directory.Base;

namespace BradaTro.Ada.DE
{
    /// <summary>
    /// Base for directory engines. Subclasses supply the root entry, the bind prefix and the
    /// conversion of entries into Person and Group objects.
    /// </summary>
    public abstract class AdaEngineDS : IAdaEngine, IDisposable
    {

        /// <summary>
        /// Searcher root directory entry
        /// </summary>
        protected DirectoryEntry searchRoot;

        /// <summary>
        /// Initialize searcher root directory entry
        /// </summary>
        protected DirectoryEntry SearchRoot
        {
            get
            {
                // The root entry is created on first use and reused by every search until Dispose.
                if (searchRoot == null)
                {
                    searchRoot = GetRootDirectory();
                }
                return searchRoot;
            }
        }

        /// <summary>
        /// Get the prefix used when building moniker
        /// </summary>
        protected abstract string Prefix { get; }

        /// <summary>
        /// Get the category to use when issuing log messages
        /// </summary>
        protected abstract string Category { get; }

        /// <summary>
        /// Default search scope
        /// </summary>
        protected SearchScope searchScope = SearchScope.Subtree;

        /// <summary>
        /// Properties to load for the Person object
        /// </summary>
        protected string[] personPropsToLoad = new string[]{
            "cn",
            "displayName",
            "proxyAddresses",
            "sAMAccountName",
            "objectGUID",
            "distinguishedName",
            "mail"
        };

        /// <summary>
        /// Properties to load for the Group object
        /// </summary>
        protected string[] groupPropsToLoad = new string[]{
            "cn",
            "name",
            "primaryGroupToken",
            "proxyAddresses",
            "sAMAccountName",
            "objectGUID",
            "distinguishedName",
            "mail"
        };

        /// <summary>
        /// Disposed flag
        /// </summary>
        protected bool disposed = false;

        /// <summary>
        /// Constructor
        /// </summary>
        public AdaEngineDS()
        {

        }

        /// <param name="filter">The filter that will be passed to DirectorySearcher.Filter</param>
        /// <param name="propertiesToReturn">The filter that will be passed to DirectorySearcher.PropertiesToLoad</param>
        /// <returns>
        /// Collection of Dictionary items, where each item is a filter result.
        /// On error returns empty collection
        /// </returns>
        public List<Dictionary<string, string>> ExecuteFilter(
            string filter
            , string[] propertiesToReturn
            )
        {
            // Null is returned when the filter or the property list is missing. Otherwise a list
            // is returned, which may be empty.
            if (String.IsNullOrEmpty(filter) || (propertiesToReturn == null))
            {
                Trace.WriteLine(String.Format("Warning: ExecuteFilter: Empty parameters provided", filter), Category);
                return null;
            }

            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();

            Trace.WriteLine(String.Format("ExecuteFilter: Executing filter ....[{0}]", filter), Category);

            using (DirectorySearcher searcher = new DirectorySearcher(SearchRoot, filter))
            {
                // Paging lets FindAll return more entries than a single server response allows, in
                // pages of 1000.
                searcher.PageSize = 1000;

                using (SearchResultCollection results = searcher.FindAll())
                foreach (SearchResult r in results)
                {
                    Dictionary<string, string> v = new Dictionary<string, string>();

                    // Each result is handled in its own try, so one unreadable entry is logged and
                    // skipped while the rest are kept.
                    try
                    {
                        for (int i = 0; i < propertiesToReturn.Length; i++)
                        {
                            string prop = propertiesToReturn[i];
                            string val;

                            // objectGuid is binary, so it is turned into a hex string rather than
                            // read as text.
                            if (prop.Equals("objectGuid"))
                            {
                                val = Utils.ConvertHexToString(r.Properties["objectGuid"][0] as Array);
                            }
                            else
                            {
                                val = r.GetProperty(prop);
                            }

                            // Empty values are omitted, and a result with no non-empty property is
                            // not added at all.
                            if (!String.IsNullOrEmpty(val))
                            {
                                v.Add(prop, val);
                            }
                        }

                        if ((v != null) && (v.Count > 0))
                        {
                            list.Add(v);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(String.Format("Warning: ExecuteFilter: Failed with [{0}]", ex.ToString()), Category);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Enumarate the AD directory to get all the accounts that starts with the given values
        /// </summary>
        /// <param name="sStartsWith">used to match the account DisplayName</param>
        /// <returns>Collection of Person objects</returns>
        public Person[] GetAccounts(string sStartsWith)
        {
            // In String.Format the doubled brace "{{" produces a literal "{". Entries whose cn
            // starts with "SystemMailbox{" are therefore excluded.
            return FindPerson(String.Format("(&(objectClass=user)(objectCategory=person)(mail=*)(displayName={0}*)(!(cn=SystemMailbox{{*)))", EscapeLDAPString(sStartsWith)));
        }

        /// <summary>
        /// Enumarate the AD directory to get all the accounts that starts with the given values
        /// </summary>
        /// <param name="sStartsWith">used to match the account email</param>
        /// <returns>Collection of Person objects</returns>
        public Person[] GetAccountsByEmail(string sStartsWith)
        {
            // Matches the prefix against either the mail attribute or an SMTP proxy address.
            return FindPerson(String.Format("(&(objectClass=user)(objectCategory=person)(|(mail={0}*)(proxyAddresses=SMTP:{0}*))(!(cn=SystemMailbox{{*)))", EscapeLDAPString(sStartsWith)));
        }

        /// <summary>
        /// Get all the groups with name that starts with the provided string value
        /// </summary>
        /// <param name="sStartsWith">name of the group start with must match</param>
        /// <returns>Collection of Group objects</returns>
        public Group[] GetGroups(string sStartsWith)
        {
            // This is a bitwise-AND matching rule on groupType. 2147483648 is 0x80000000, the same
            // bit GetIdentityType tests as SecurityGroupMask, so only groups with that bit set
            // match the name prefix.
            return FindGroup(String.Format("(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648)(name={0}*))", EscapeLDAPString(sStartsWith)));
        }

        /// <summary>
        /// Open directory entry and construct Group object.
        /// </summary>
        /// <param name="sID">id of the group to open</param>
        /// <returns>Group instance</returns>
        public Group OpenGroup(string sID)
        {
            Group group;
            // Binds directly by GUID, so no search is issued. Errors are logged and then rethrown
            // to the caller.
            string query = ConcatWithMoniker("<GUID=" + sID + ">");

            try
            {
                Trace.WriteLine(string.Format("OpenGroup: opening group using query[{0}]...", query), Category);

                using (DirectoryEntry groupDE = new DirectoryEntry(query))
                {
                    group = CreateGroupFromDirEntry(groupDE);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("ERROR: OpenGroup: failed to open group[{0}] with err[{1}]", sID, ex.Message), Category);
                throw;
            }

            return group;
        }

        /// <summary>
        /// Check if the user is group member
        /// </summary>
        /// <param name="sUserID"></param>
        /// <param name="sGroupID"></param>
        /// <param name="suppressException">if true exceptions are suppressed</param>
        /// <returns></returns>
        public bool IsUserInGroup(string sUserID, string sGroupID, bool suppressException = true)
        {
            Trace.WriteLine(String.Format("IsUserInGroup[{0}][{1}]: >>", sUserID, sGroupID), Category);

            string usrQuery = ConcatWithMoniker("<GUID=" + sUserID + ">");
            string grpQuery = ConcatWithMoniker("<GUID=" + sGroupID + ">");

            // try to retrieve DN since it's faster to resolve memership using moniker with DN and tokenGroups attribute
            try
            {
                using (DirectoryEntry usrDE = new DirectoryEntry(usrQuery))
                {
                    string dn = usrDE.Properties["distinguishedName"][0].ToString();

                    // The user is rebound by DN for the membership lookup below. The GUID binding
                    // is only used here to read distinguishedName.
                    usrQuery = ConcatWithMoniker(dn);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("ERROR: failed to retrieve user's DN[{0}]", e.Message), Category);
                // If the DN cannot be read, the code falls back to GUID binding so that the
                // membership check still runs.
                usrQuery = ConcatWithMoniker("<GUID=" + sUserID + ">");
            }

            try
            {
                using (DirectoryEntry grpDE = new DirectoryEntry(grpQuery))
                using (DirectoryEntry usrDE = new DirectoryEntry(usrQuery))
                {
                    // The group SID and each token are converted with the same hex conversion, so
                    // comparing the strings is the same as comparing the SID bytes.
                    string gSID = Utils.ConvertHexToString(grpDE.Properties["objectSid"][0] as Array);

                    Trace.WriteLine(String.Format("IsUserInGroup: group SID[{0}]", gSID), Category);

                    // tokenGroups is a constructed attribute that is only returned when requested
                    // explicitly, so it has to be loaded into the cache before it is read.
                    usrDE.RefreshCache(new string[] { "tokenGroups" });

                    // tokenGroups holds the SIDs of every security group the user belongs to,
                    // including through nesting. A single pass over it therefore covers indirect
                    // membership.
                    foreach (byte[] groupToken in usrDE.Properties["tokenGroups"])
                    {
                        string uGSID = Utils.ConvertHexToString(groupToken);

                        Trace.WriteLine(String.Format("IsUserInGroup: user's token group[{0}]", uGSID), Category);

                        if (uGSID == gSID)
                        {
                            Trace.WriteLine("IsUserInGroup: true<<", Category);
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("ERROR: IsUserInGroup: exception while enumerating user groups[{0}]", e.Message), Category);
                // With suppressException set to true, any failure is reported as false, which
                // callers cannot tell apart from "not a member".
                if (!suppressException)
                {
                    throw;
                }
            }

            Trace.WriteLine("IsUserInGroup: false<<", Category);
            return false;
        }

        /// <summary>
        /// Enumerate group members. 
        /// </summary>
        /// <param name="group">Group to enumerate to retrieve members for</param>
        /// <returns>collection of Person objects</returns>
        public Person[] GetGroupMembers(Group group)
        {
            Dictionary<string, Person> persons = new Dictionary<string, Person>();
            Dictionary<string, bool> groups = new Dictionary<string, bool>();

            // The visited-group set is seeded with the starting group's ID before it is handed to
            // the recursive overload.
            groups[group.ID] = true;

            GetGroupMembers(group, ref persons, ref groups);

            // Persons are collected in a dictionary, so a member reached through several groups is
            // returned once per key.
            Person[] res = new Person[persons.Values.Count];

            persons.Values.CopyTo(res, 0);

            return res;
        }

        /// <summary>
        /// Retrieve user by ID
        /// </summary>
        /// <param name="sID"></param>
        /// <returns></returns>
        public Person OpenPerson(string sID)
        {
            Person person;
            // Same GUID binding as OpenGroup. A failure to bind or convert propagates to the
            // caller after logging.
            string query = ConcatWithMoniker("<GUID=" + sID + ">");

            try
            {
                Trace.WriteLine(string.Format("OpenPerson: opening person using query[{0}]...", query), Category);

                using (DirectoryEntry personDE = new DirectoryEntry(query))
                {
                    person = CreatePersonFromDirEntry(personDE);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("ERROR: OpenPerson: failed to open person[{0}] with err[{1}]", sID, ex.Message), Category);
                throw;
            }

            Trace.WriteLine(string.Format("OpenPerson: resulting person user name[{0}]", person.UserName), Category);
            return person;
        }

        /// <summary>
        /// Find person using provided query string
        /// </summary>
        /// <param name="sQuery"></param>
        /// <returns></returns>
        public Person[] FindPerson(string sQuery)
        {
            List<Person> persons = new List<Person>();

            try
            {
                Trace.WriteLine(String.Format("FindPerson: searching for person using query[{0}]...", sQuery), Category);
                // Only personPropsToLoad is fetched, so CreatePersonFromSearchResult can rely on
                // those attributes alone.
                using (DirectorySearcher searcher = new DirectorySearcher(SearchRoot, sQuery, personPropsToLoad, searchScope))
                {
                    searcher.PageSize = 100;

                    using (SearchResultCollection searchResult = searcher.FindAll())
                    {
                        foreach (SearchResult result in searchResult)
                        {
                            // A person that fails to convert is logged and skipped, while a
                            // failure of the search itself is rethrown below.
                            try
                            {
                                Person person = CreatePersonFromSearchResult(result);

                                Trace.WriteLine(String.Format("FindPerson: resulting person user name[{0}]", person.UserName), Category);

                                persons.Add(person);
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine(string.Format("Warning: FindPerson: failed to open entry[{0}], error: {1}", result.Path, ex), Category);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("ERROR: FindPerson: failed to search the directory[{0}] using\tquery[{1}]", ex.Message, sQuery), Category);
                throw;
            }

            return persons.ToArray();
        }

        /// <summary>
        /// Find group using provided query string
        /// </summary>
        /// <param name="sQuery">string query in LDAP format</param>
        /// <returns>Group instance</returns>
        public virtual Group[] FindGroup(string sQuery)
        {
            List<Group> groups = new List<Group>();

            Trace.WriteLine(String.Format("FindGroup: searching for group[{0}]...", sQuery), Category);
            try
            {
                using (DirectorySearcher searcher = new DirectorySearcher(SearchRoot, sQuery, groupPropsToLoad, searchScope))
                {
                    searcher.PageSize = 100;

                    using (SearchResultCollection searchResult = searcher.FindAll())
                    {
                        foreach (SearchResult result in searchResult)
                        {
                            // Unlike FindPerson, a single failing result here aborts the whole
                            // search and is rethrown.
                            groups.Add(CreateGroupFromSearchResult(result));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("ERROR: FindGroup: failed to find group[{0}] using filter[{1}]", ex.Message, sQuery), Category);
                throw;
            }

            return groups.ToArray();
        }

        /// <summary>
        /// Resolving an email address to persons
        /// </summary>
        /// <param name="sEmail">email address</param>
        /// <returns>collection of Person objects</returns>
        public Person[] ResolveEmail(string sEmail)
        {
            List<Person> persons = new List<Person>();

            // The address is escaped before it is logged and formatted into the filter, so the
            // reserved characters *, (, ), \ and / match literally.
            sEmail = EscapeLDAPString(sEmail);

            Trace.WriteLine(string.Format("ResolveEmail: ({0})>>", sEmail), Category);

            try
            {
                // Matches either the mail attribute or an smtp: entry in proxyAddresses.
                string query = string.Format("(|(proxyaddresses=smtp:{0})(mail={0}))", sEmail);
                string[] props = new string[] { "objectClass", "objectGuid", "primaryGroupToken" };

                using (DirectorySearcher searcher = new DirectorySearcher(SearchRoot, query, props, searchScope))
                {
                    searcher.PageSize = 100;
                    using (SearchResultCollection searchResult = searcher.FindAll())
                    {
                        foreach (SearchResult result in searchResult)
                        {
                            // Only the last objectClass value is examined, which in the directory
                            // is the most specific class of the object.
                            string cls = result.Properties["objectClass"][result.Properties["objectClass"].Count - 1].ToString();

                            Trace.WriteLine(string.Format("ResolveEmail: object class[{0}]", cls), Category);

                            if (cls.Equals("user", StringComparison.OrdinalIgnoreCase) ||
                                cls.Equals("inetOrgPerson", StringComparison.OrdinalIgnoreCase)
                            )
                            {
                                Person person = OpenPerson(Utils.ConvertHexToString(result.Properties["objectGuid"][0] as Array));

                                persons.Add(person);
                                // Only the first user-class result is used, and any further
                                // matches for the address are ignored.
                                break;
                            }
                            else if (cls.Equals("group", StringComparison.OrdinalIgnoreCase))
                            {
                                // This Group only carries the ID and primaryGroupToken into the
                                // member enumeration, so its names are placeholders.
                                Group group = new Group();
                                group.GroupName = "unresolved";
                                group.DisplayName = "unresolved";
                                group.ID = Utils.ConvertHexToString(result.Properties["objectGuid"][0] as Array);
                                group.PrimaryGroupToken = (int)result.Properties["primaryGroupToken"][0];

                                Person[] members = GetGroupMembers(group);

                                persons.AddRange(members);
                                // A group address expands to all of its members. As with users,
                                // the first group result ends the loop.
                                break;
                            }
                            else
                            {
                                Trace.WriteLine(string.Format("WARNING: ResolveEmail: unknown class"), Category);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("ERROR: ResolveEmail: exception while resolving the email[{0}]", ex.Message), Category);
                throw;
            }

            Trace.WriteLine("ResolveEmail: <<", Category);
            return persons.ToArray();
        }

        /// <summary>
        /// Gets IdentityType for the entity having given email by processing ObjectClass and GroupType properties
        /// </summary>
        /// <param name="sEmail">email of the entity to determine IdentityType for</param>
        /// <returns>instance of IdentityType enum</returns>
        public IdentityType GetIdentityType(string sEmail)
        {
            const long SecurityGroupMask = 0x80000000L;

            IdentityType idType = IdentityType.Other;

            try
            {
                Trace.WriteLine(string.Format("GetIdentityType: opening objects having email [{0}]...", sEmail), Category);

                string query = string.Format("(|(proxyaddresses=smtp:{0})(mail={0}))", EscapeLDAPString(sEmail));
                string[] props = new string[] { "objectClass", "groupType", "name" };

                using (DirectorySearcher searcher = new DirectorySearcher(SearchRoot, query, props, searchScope))
                {
                    // Paging is set to 10 per page because the loop normally stops at the first
                    // user.
                    searcher.PageSize = 10;
                    using (SearchResultCollection searchResult = searcher.FindAll())
                    {
                        foreach (SearchResult result in searchResult)
                        {
                            // A user match wins and stops the loop. Group results do not stop it,
                            // so a later result can still change the answer.
                            if (result.Properties["objectClass"].Contains("user"))
                            {
                                Trace.WriteLine(String.Format("GetIdentityType: {0} is User", sEmail), Category);
                                idType = IdentityType.User;
                                break;
                            }
                            else if (result.Properties["objectClass"].Contains("group"))
                            {
                                // A group counts as a distribution group unless the security bit
                                // is set in groupType.
                                idType = IdentityType.DistributedGroup;

                                // groupType may be absent, in which case the group stays
                                // classified as a distribution group.
                                if (result.Properties["groupType"].Count > 0)
                                {
                                    // groupType arrives as a 32-bit int, so a group with the high
                                    // bit set reads as negative. Widening to Int64 sign-extends
                                    // it, and the AND with 0x80000000L still yields the mask. For
                                    // example, -2147483646 widens to 0xFFFFFFFF80000002, and
                                    // masking that gives 0x80000000.
                                    Int64 groupType = (int)result.Properties["groupType"][0];
                                    if ((groupType & SecurityGroupMask) == SecurityGroupMask)
                                    {
                                        idType = IdentityType.SecurityGroup;
                                    }
                                }
                                Trace.WriteLine(String.Format("GetIdentityType: {0} is Group type {1}", sEmail, idType), Category);
                            }
                            else
                            {
                                Trace.WriteLine(String.Format("GetIdentityType: {0} is Other", sEmail), Category);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("ERROR: GetIdentityType: failed to open object[{0}] with err[{1}]", sEmail, ex.Message), Category);
                throw;
            }

            return idType;

        }

        /// <summary>
        /// Concatenate provided query string with the prefix
        /// </summary>
        /// <param name="query">string to concatenate</param>
        /// <returns>string with the prefix</returns>
        protected string ConcatWithMoniker(String query)
        {
            // Builds a bind path from Prefix, for example Prefix "P" and query "<GUID=x>" give
            // "P/<GUID=x>".
            return String.Format("{0}/{1}", Prefix, query);
        }

        /// <summary>
        /// Open group bt provided sid
        /// </summary>
        /// <param name="sID">SID of the group to open</param>
        /// <returns>Group instance</returns>
        protected Group OpenGroupBySid(string sID)
        {
            Group group;
            // Binds by SID instead of GUID, and otherwise follows the same steps as OpenGroup.
            string query = ConcatWithMoniker("<SID=" + sID + ">");

            try
            {
                Trace.WriteLine(string.Format("OpenGroupBySid: opening group using query[{0}]...", query), Category);

                using (DirectoryEntry groupDE = new DirectoryEntry(query))
                {
                    group = CreateGroupFromDirEntry(groupDE);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("ERROR: OpenGroup: failed to open group[{0}] with err[{1}]", sID, ex.Message), Category);
                throw;
            }


            return group;
        }

        /// <summary>
        /// Returns the class of the AD account having such email (first found)
        /// </summary>
        /// <param name="sEmail">user email to search for</param>
        /// <returns>AD account class (user, group, etc.)</returns>
        public string GetObjectClassByEmail(string sEmail, out string sHomeMDB)
        {
            sHomeMDB = string.Empty;

            // To be consistant with ResolveEmail and escape all reserved LDAP characters in the email
            sEmail = EscapeLDAPString(sEmail);

            string query = string.Format("(|(proxyaddresses=smtp:{0})(mail={0}))", sEmail);
            string[] props = new string[] { "objectClass", "homeMDB" };

            using (DirectorySearcher searcher = new DirectorySearcher(SearchRoot, query, props, searchScope))
            {
                // Only the first match is used. When nothing matches, both the return value and
                // sHomeMDB are empty strings.
                SearchResult searchResult = searcher.FindOne();

                if (searchResult == null)
                {
                    Trace.WriteLine("GetObjectClassByEmail: no AD object exists with such email, exiting...", Category);
                    return string.Empty;
                }
                else
                {
                    string cls = searchResult.Properties["objectClass"][searchResult.Properties["objectClass"].Count - 1].ToString();
                    // homeMDB is optional, and sHomeMDB stays empty when the object has none.
                    if (searchResult.Properties["homeMDB"].Count > 0)
                    {
                        sHomeMDB = searchResult.Properties["homeMDB"][0].ToString();
                    }
                    return cls;
                }
            }
        }


        /// <summary>
        /// Replace reserved LDAP characters with their escaped equivalent according to RFC 4515
        /// </summary>
        /// <param name="s">input string</param>
        /// <returns>string with LDAP-reserved characters replaced by their escaped equivalent</returns>
        protected static string EscapeLDAPString(string s)
        {
            // A null or empty input is returned unchanged.
            if (String.IsNullOrEmpty(s))
            {
                return s;
            }
            // Backslash must be escaped first. If it came later, it would also double the
            // backslashes that the other replacements insert. For example, "a*b" becomes "a\2ab"
            // in this order, but would become "a\5c2ab" if the order were reversed.
            s = s.Replace("\\", "\\5c");
            s = s.Replace("*", "\\2a");
            s = s.Replace("(", "\\28");
            s = s.Replace(")", "\\29");
            s = s.Replace("/", "\\2f");
            return s;
        }

        /// <summary>
        /// Dispose of resources
        /// </summary>
        public void Dispose()
        {
            // The disposed flag makes repeated Dispose calls harmless, because the root entry is
            // released only once.
            if (!disposed)
            {
                if (searchRoot != null)
                {
                    searchRoot.Dispose();
                    searchRoot = null;
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Authenticate User with the given password
        /// </summary>
        /// <param name="sUser">user display name, cn or mail to authenticate</param>
        /// <param name="sPassword">password</param>
        /// <returns>Authentication result</returns>
        public abstract string AuthenticateUser(string sUser, string sPassword);
        
        /// <summary>
        /// Get groups that the provided user is a member of
        /// </summary>
        /// <param name="person"></param>
        /// <returns>collection of LANDETRO.Base.Group</returns>
        public abstract Group[] GetGroupsOfUser(Person person);

        /// <summary>
        /// Get the Person entity by provided user logon id
        /// </summary>
        /// <param name="userName">logon Name of the user to return Person object for</param>
        /// <returns>instance of the Person</returns>
        public abstract Person GetAccountByLoginName(string userName);

        /// <summary>
        /// Enumarate the AD directory to retreive the accounts that starts with the given values
        /// </summary>
        /// <param name="sStartsWith">used to match the account logon name</param>
        /// <returns>Collection of Person objects</returns>
        public abstract Person[] GetAccountsByLoginName(string sStartsWith);

        /// <summary>
        /// Return user by username as distinguishedName, alias, or cn
        /// </summary>
        /// <param name="sUserName">distinguished name, alias, or cn</param>
        /// <returns>instance of Person</returns>
        public abstract Person ResolveUser(string sUserName);

        /// <summary>
        /// Resolve group based on Name attribute
        /// </summary>
        /// <param name="sGroupName">group name</param>
        /// <returns>instance of Group</returns>
        public abstract Group ResolveGroup(string sGroupName);

        /// <summary>
        /// Create group instance from provided AD search result
        /// </summary>
        /// <param name="entry">provided AD search result</param>
        /// <returns>instance of Group</returns>
        protected abstract Group CreateGroupFromSearchResult(SearchResult entry);
        
        /// <summary>
        /// Create group instance from provided AD directory entry by moniker binding
        /// </summary>
        /// <param name="entry">provided AD directory entry</param>
        /// <returns>instance of Group</returns>
        protected abstract Group CreateGroupFromDirEntry(DirectoryEntry entry);

        /// <summary>
        /// Return instance of DirectoryEntry based on provided authentication information
        /// </summary>
        /// <returns>instance of DirectoryEntry</returns>
        protected abstract DirectoryEntry GetRootDirectory();

        /// <summary>
        /// Create person instance from provided AD search result
        /// </summary>
        /// <param name="srchRes">provided AD search result</param>
        /// <returns>instance of Person</returns>
        protected abstract Person CreatePersonFromSearchResult(SearchResult srchRes);
        
        /// <summary>
        /// Create person instance from provided AD directory entry by moniker binding
        /// </summary>
        /// <param name="entry">provided AD directory entry</param>
        /// <returns>instance of Person</returns>
        protected abstract Person CreatePersonFromDirEntry(DirectoryEntry entry);

        /// <summary>
        /// Fills persons and groups for the given group. Both dictionaries are shared across the
        /// whole traversal started by the public GetGroupMembers.
        /// </summary>
        protected abstract void GetGroupMembers(Group group, ref Dictionary<string, Person> persons, ref Dictionary<string, bool> groups);

    }
}
