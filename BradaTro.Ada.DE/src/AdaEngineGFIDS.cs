/*
 * Reads people and groups from the LANDETRO directory over LDAP, with connection strings fetched
 * once from the directory's management service through a disposable WCF client. LdapURL and Prefix
 * each cache the string they get from the service, and GroupSearchRoot builds the group container
 * path from Prefix, so Prefix is fetched before the first group search. Searches and bind-by-GUID
 * lookups yield SearchResult or DirectoryEntry objects, which the four Create overrides turn into
 * Person and Group values; attributes a search returns are limited to the lists set in the
 * constructor. GetGroupMembers walks nested groups recursively, sharing two dictionaries so each
 * person and group is handled once. AuthenticateUser swaps the thread principal only for the
 * length of one service call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LANDETRO.Directory.WCF;
using LANDETRO.Directory.Base;
using LANDETRO.Directory.Data;
using System.DirectoryServices;
using System.Configuration;

namespace BradaTro.Ada.DE
{
    public class AdaEngineGFIDS : AdaEngineDS
    {
        private DirectoryEntry groupSearchRoot; 

        private string prefix;

        private string ldapURL;

        /// <summary>
        /// Fetched from the management service on the first read and kept afterwards; while the
        /// service returns null or empty, every read calls it again. GetRootDirectory and
        /// ResolveUser bind to this URL.
        /// </summary>
        public string LdapURL
        {
            get
            {
                if (string.IsNullOrEmpty(ldapURL))
                {
                    // Get prefix property from the GFID service
                    // Client is disposable !!
                    using (WCFClient<LANDETRO.Directory.API.IManagement> svc = new WCFClient<LANDETRO.Directory.API.IManagement>())
                    {
                        ldapURL = svc.Client.GetLDAPUrl();
                        Diagnostic.Debug("BasePrefix: Initialized value with [{0}]", Category, ldapURL);
                    }
                }
                return ldapURL;
            }
        }
       

        /// <summary>
        /// Lazily built container used by FindGroup. The path is Prefix, then one '/', then either
        /// the GFIDSGroupContainer app setting or a fixed LANDETRO container when the setting is
        /// missing or empty, so the setting holds only the part after the host. The entry is
        /// cached, so a changed setting is not seen until the setter replaces it.
        /// </summary>
        public DirectoryEntry GroupSearchRoot
        {
            get
            {
                if (groupSearchRoot == null)
                {
                    string path = ConfigurationManager.AppSettings["GFIDSGroupContainer"];
                    // lets add the forward slash first if there is not one
                    // Cannot use Path cause Url have own formatting (no \\ only /)
                    // Cannot use the Uri cause cut the LDAP:
                    // Cannot use join function cause use \\ in case of Os Windows
                    string beginPath = this.Prefix.EndsWith("/") ? this.Prefix : this.Prefix + '/';
                    // Example: with Prefix P, which never ends in '/', and no setting, the path is
                    // P + "/CN=LANDETROGroups,CN=LANDETROPartition,DC=LANDETRODomain".
                    if (string.IsNullOrEmpty(path))
                    {
                        path = beginPath + @"CN=LANDETROGroups,CN=LANDETROPartition,DC=LANDETRODomain";
                    }
                    else
                    {
                        path = beginPath + path;
                    }
                    groupSearchRoot = new DirectoryEntry(path);
                }
                return groupSearchRoot;
            }

            // Assigning an entry skips the lazy build above; assigning null makes the next read
            // rebuild it from config.
            set { groupSearchRoot = value; }
        }

        #region AdaEngine

        /// <summary>
        /// ResolveUser and FindGroup pass these lists to their searches, so only these attributes
        /// reach CreatePersonFromSearchResult and CreateGroupFromSearchResult. Attributes not
        /// listed are not returned, and those methods take their fallbacks, e.g. cn for a group's
        /// display name because displayName is not listed.
        /// </summary>
        public AdaEngineGFIDS()
            : base()
        {
            
            personPropsToLoad = new string[] { 
                "cn", 
                "landetroDisplayName", 
                "proxyAddresses", 
                "objectGUID", 
                "distinguishedName", 
                "mail" };
            groupPropsToLoad = new string[] { 
                "cn", 
                "name", 
                "primaryGroupToken", 
                "proxyAddresses", 
                "objectGUID", 
                "distinguishedName", 
                "mail" };
        }
      
        #endregion

        /// <summary>
        /// Trace and debug category for every message from this engine, returned by the Category
        /// override.
        /// </summary>
        private string category = "AdaEngineGFDS";
        /// <summary>
        /// Base LDAP URL from the management service, cached after the first non-empty answer. It
        /// is stored without trailing '/' characters so callers add exactly one separator, as
        /// GroupSearchRoot does.
        /// </summary>
        protected override string Prefix
        {
            get
            {
                if (string.IsNullOrEmpty(prefix))
                {
                    // Get prefix property from the GFID service
                    // Client is disposable !!
                    using (WCFClient<LANDETRO.Directory.API.IManagement> svc = new WCFClient<LANDETRO.Directory.API.IManagement>())
                    {
                        prefix = svc.Client.GetLDAPBaseUrl();
                        // Trim the prefix to be sure that not any allowed char like '/' is on the end
                        // Put prefix into the standard format 
                        prefix = prefix.TrimEnd(Path.AltDirectorySeparatorChar);
                        Diagnostic.Debug("Prefix: Initialized value with [{0}]", Category, prefix);
                    }
                }
                return prefix;
            }
        }

        protected override string Category
        {
            get
            {
                return category;
            }
        }
        #region IAdaEngine Members

        /// <summary>
        /// Returns "name;True" or "name;False", the second part telling whether the authenticated
        /// principal is in the LANDETROAdministrator role, or null when the service returns no
        /// principal. Service failures are traced and rethrown.
        /// </summary>
        public override string AuthenticateUser(string sUser, string sPassword)
        {
            // Saved so the finally block can put it back even when Authenticate throws; the
            // temporary principal must not outlive this call.
            System.Security.Principal.IPrincipal principal = System.Threading.Thread.CurrentPrincipal;
            try
            {
                string result = null;
                System.Diagnostics.Trace.WriteLine(string.Format("AuthenticateUser: Authenticating User against LANDETRO DS"), Category);
                // Impersonate User, because the authentication must be done against the AD
                System.Threading.Thread.CurrentPrincipal = new GFIDSPrincipal(new GFIDSIdentity(sUser, sPassword));
                using (WCFClient<LANDETRO.Directory.API.ISecurity> proxy = new WCFClient<LANDETRO.Directory.API.ISecurity>(AuthenticationType.UsingPassword))
                {
                    GFIDSPrincipal retVal = proxy.Client.Authenticate(sUser, sPassword);
                    if (retVal != null)
                    {
                        // A bool formats as True or False, e.g. "user1;False" for a
                        // non-administrator.
                        result = string.Format("{0};{1}", retVal.Identity.Name, retVal.IsInRole("LANDETROAdministrator"));
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("ERROR: AuthenticateUser[{1}] failed[{0}]", ex.Message, sUser), Category);
                throw;
            }
            finally
            {
                // Restores identity
                System.Threading.Thread.CurrentPrincipal = principal;
            }
        }
        /// <summary>
        /// Binds to the user by GUID, reads tokenGroups (the SIDs of the user's groups) and turns
        /// each SID into a Group with OpenGroupBySid. SIDs that fail to open are skipped one at a
        /// time, and a failing bind or read is traced, not thrown, so the caller gets whatever was
        /// collected, possibly an empty array.
        /// </summary>
        public override Group[] GetGroupsOfUser(Person person)
        {
            List<Group> result = new List<Group>();

            System.Diagnostics.Trace.WriteLine("GetGroupsOfUser: >>", Category);
            string stringURL = ConcatWithMoniker("<GUID=" + person.ID + ">");
            try
            {
                using (System.DirectoryServices.DirectoryEntry entry = new System.DirectoryServices.DirectoryEntry(stringURL))
                {
                    // tokenGroups is a computed attribute, so it is requested by name before
                    // Properties can return it.
                    entry.RefreshCache(new string[] { "tokenGroups" });

                    foreach (byte[] sid in entry.Properties["tokenGroups"])
                    {
                        try
                        {
                            // The SID bytes are turned into a hex string, the form passed to
                            // OpenGroupBySid.
                            Group group = this.OpenGroupBySid(Utils.ConvertHexToString(sid));
                            result.Add(group);
                        }
                        catch 
                        { 
                            // could be security groups etc.
                        }
                    }
                }
            }
            catch (Exception actualException)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("ERROR: GetGroupsOfUser: exception while enumerating user groups[{0}]", actualException.Message), Category);                
            }
            System.Diagnostics.Trace.WriteLine("GetGroupsOfUser: <<", Category);
            return result.ToArray();
        }

        /// <summary>
        /// Matches a user by name or userPrincipalName, excluding objects whose cn starts with
        /// "SystemMailbox{" ("{{" is a literal brace in string.Format). Returns the person only
        /// when exactly one matches; zero or several matches give null.
        /// </summary>
        public override Person GetAccountByLoginName(string userName)
        {
            Person[] users = this.FindPerson(string.Format("(&(objectClass=user)(objectCategory=person)(|(name={0})(userPrincipalName={0}))(!(cn=SystemMailbox{{*)))", EscapeLdapFilterValue(userName)));
            if (users.Length == 1)
            {
                return users[0];
            }
            return null;
        }

        /// <summary>
        /// Like GetAccountByLoginName but returns every match, and '*' in the input stays a
        /// wildcard: the text is split on '*', each piece escaped, and the pieces rejoined with
        /// '*'. Example: "ab(c*" becomes "ab\28c*", matching names that start with "ab(c". A null
        /// input stays null, which string.Format inserts as an empty value.
        /// </summary>
        public override Person[] GetAccountsByLoginName(string sStartsWith)
        {
            string pattern = sStartsWith == null
                ? null
                : string.Join("*", sStartsWith.Split('*').Select(part => EscapeLdapFilterValue(part)));
            return FindPerson(string.Format("(&(objectClass=user)(objectCategory=person)(|(name={0})(userPrincipalName={0}))(!(cn=SystemMailbox{{*)))", pattern));
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Replaces backslash, '*', '(', ')' and NUL with a backslash and the two hex digits of the
        /// character code, so user text is matched literally inside an LDAP filter value. Example:
        /// "a*b" becomes "a\2ab". Null or empty input is returned as is. Because backslash is
        /// escaped too, text that is already escaped gets escaped again.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Builds a Group from a search hit. objectGUID, name and primaryGroupToken are read at
        /// index 0 without a check, as is cn when displayName is absent, so they must be present;
        /// displayName and mail are optional, with mail defaulting to empty.
        /// </summary>
        protected override Group CreateGroupFromSearchResult(SearchResult entry)
        {
            Group result = new Group();

            result.ID = Utils.ConvertHexToString((byte[])entry.Properties["objectGUID"][0]);

            result.GroupName = string.Empty;

            if (entry.Properties["distinguishedName"] != null)
            {
                string dn = entry.Properties["distinguishedName"][0].ToString();
            }

            result.GroupName += entry.Properties["name"][0].ToString();

            if (entry.Properties["displayName"] != null && entry.Properties["displayName"].Count > 0)
            {
                result.DisplayName = entry.Properties["displayName"][0].ToString();
            }
            else
            {
                result.DisplayName = entry.Properties["cn"][0].ToString();
            }

            result.PrimaryGroupToken = (int)entry.Properties["primaryGroupToken"][0];

            if (entry.Properties["mail"] != null && entry.Properties["mail"].Count > 0)
            {
                result.Mail = entry.Properties["mail"][0].ToString();
            }
            else
            {
                result.Mail = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Same mapping as CreateGroupFromSearchResult but from a bound entry: name, displayName
        /// and cn go through GetProperty, and an empty displayName falls back to cn.
        /// </summary>
        protected override Group CreateGroupFromDirEntry(DirectoryEntry entry)
        {
            Group result = new Group();

            result.ID = Utils.ConvertHexToString((byte[])entry.Properties["objectGUID"][0]);

            result.GroupName = entry.GetProperty("name");

            result.DisplayName = entry.GetProperty("displayName");
            if (string.IsNullOrEmpty(result.DisplayName))
            {
                result.DisplayName = entry.GetProperty("cn");
            }

            // primaryGroupToken is a computed attribute, so it is loaded into the property cache
            // by name before it is read.
            entry.RefreshCache(new string[] { "primaryGroupToken" });
            result.PrimaryGroupToken = (int)entry.Properties["primaryGroupToken"][0];

            if (entry.Properties["mail"] != null && entry.Properties["mail"].Count > 0)
            {
                result.Mail = entry.Properties["mail"][0].ToString();
            }
            else
            {
                result.Mail = string.Empty;
            }

            return result;
        }
        /// <summary>
        /// Builds a Person from a bound entry. DisplayName prefers landetroDisplayName and UserName
        /// prefers name; each falls back to cn when empty. Mail is whatever GetProperty returns for
        /// mail.
        /// </summary>
        protected override Person CreatePersonFromDirEntry(DirectoryEntry entry)
        {
            Person result = new Person();

            result.ID = entry.NativeGuid;
            result.DisplayName = entry.GetProperty("landetroDisplayName");
            if (string.IsNullOrEmpty(result.DisplayName))
            {
                result.DisplayName = entry.GetProperty("cn");
            }

            result.UserName = string.Empty;

            result.Mail = entry.GetProperty("mail");
            result.UserName = entry.GetProperty("name");

            // username could have been found above
            if (string.IsNullOrEmpty(result.UserName))
            {
                result.UserName += entry.Properties["cn"][0].ToString();
            }

            if (entry.Properties["proxyAddresses"] != null)
            {
                string address;
                // Each proxy address is lowercased, and only those starting with "smtp:" in any
                // case are kept, with the 5-character prefix cut off. Example: "SMTP:A.B@Host"
                // adds "a.b@host"; an "X400:..." value is ignored.
                foreach (object addr in entry.Properties["proxyAddresses"])
                {
                    address = addr.ToString().ToLower();
                    if (address.StartsWith("smtp:"))
                    {
                        result.ProxyEmails.Add(address.Substring(5));
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Search-hit counterpart of CreatePersonFromDirEntry: DisplayName from landetroDisplayName
        /// else cn, UserName from name else cn, mail defaulting to empty, and smtp proxy addresses
        /// collected the same way. objectGUID must be present, and so must cn whenever a preferred
        /// attribute is missing.
        /// </summary>
        protected override Person CreatePersonFromSearchResult(SearchResult srchRes)
        {
            Person result = new Person();

            if (srchRes.Properties["landetroDisplayName"] != null && srchRes.Properties["landetroDisplayName"].Count > 0)
            {
                result.DisplayName = srchRes.Properties["landetroDisplayName"][0].ToString();
            }
            else
            {
                result.DisplayName = srchRes.Properties["cn"][0].ToString();
            }

            result.ID = Utils.ConvertHexToString((byte[])srchRes.Properties["objectGUID"][0]);
            result.UserName = string.Empty;
            if (srchRes.Properties["distinguishedName"] != null)
            {
                string dn = srchRes.Properties["distinguishedName"][0].ToString();
            }
            if (srchRes.Properties["name"] != null && srchRes.Properties["name"].Count > 0)
            {
                result.UserName += srchRes.Properties["name"][0].ToString();
            }
            else
            {
                result.UserName += srchRes.Properties["cn"][0].ToString();
            }

            if (srchRes.Properties["mail"] != null && srchRes.Properties["mail"].Count > 0)
            {
                result.Mail = srchRes.Properties["mail"][0].ToString();
            }
            else
            {
                result.Mail = string.Empty;
            }

            if (srchRes.Properties["proxyAddresses"] != null)
            {
                string address;
                foreach (object addr in srchRes.Properties["proxyAddresses"])
                {
                    address = addr.ToString().ToLower();
                    if (address.StartsWith("smtp:"))
                    {
                        result.ProxyEmails.Add(address.Substring(5));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a new, uncached entry on LdapURL for each call, so the caller owns it. Failures,
        /// including a failing service call inside LdapURL, are wrapped in ApplicationException.
        /// </summary>
        protected override DirectoryEntry GetRootDirectory()
        {
            try
            {
                return new DirectoryEntry(this.LdapURL);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Error: GetRootDirectory: " + ex.Message, Category);
                throw new ApplicationException("Cannot retrieve GC root", ex);
            }
        }

        /// <summary>
        /// Collects the people in a group and its nested groups into persons, keyed by GUID hex
        /// string so a person reached through several groups appears once. groups records each
        /// nested group already entered, which stops membership loops. Any failure is traced and
        /// rethrown, leaving the dictionaries holding whatever was added before it.
        /// </summary>
        protected override void GetGroupMembers(Group group, ref Dictionary<string, Person> persons, ref Dictionary<string, bool> groups)
        {
            Diagnostic.Debug("GetGroupMembers: With groupGuid [{0}]>>", Category, group.ID);

            List<LANDETRO.Directory.Data.User> result = new List<User>();

            try
            {
                using (DirectoryEntry root = new DirectoryEntry(this.ConcatWithMoniker("<GUID=" + group.ID + ">")))
                {
                    root.RefreshCache();
                    PropertyValueCollection members = root.Properties["member"];
                    // Each value is a member's distinguished name, bound through
                    // ConcatWithMoniker.
                    foreach (Object mem in members)
                    {
                        if (mem == null)
                        {
                            continue;
                        }

                        using (DirectoryEntry entry = new DirectoryEntry(this.ConcatWithMoniker(mem.ToString())))
                        {
                            if (entry != null && entry.Properties["objectClass"] != null)
                            {
                                // The first objectClass value equal to "user" or "group" decides
                                // how the member is handled, and break ends the scan; members with
                                // neither class are skipped.
                                foreach (object cls in entry.Properties["objectClass"])
                                {
                                    if (cls != null && cls.Equals("user"))
                                    {
                                        string uguid = Utils.ConvertHexToString((byte[])entry.Properties["objectGuid"][0]);
                                        // Already collected through another group, so nothing more
                                        // is done for this member.
                                        if (persons.ContainsKey(uguid))
                                        {
                                            break;
                                        }
                                        Person user = this.CreatePersonFromDirEntry(entry);

                                        persons.Add(uguid, user);
                                        break;
                                    }
                                    else if (cls != null && cls.Equals("group"))
                                    {
                                        string gguid = Utils.ConvertHexToString((byte[])entry.Properties["objectGuid"][0]);
                                        if (groups.ContainsKey(gguid))
                                        {
                                            break;
                                        }

                                        // Marked before recursing, so a nested group that lists an
                                        // ancestor is stopped by the check above. Example: A
                                        // contains B and B contains A; walking A enters B, B's
                                        // member A is entered once more, then B is found in groups
                                        // and the walk ends.
                                        groups[gguid] = true; // avoid loops through parent nesting

                                        Group nestedGroup = this.OpenGroup(gguid);
                                        this.GetGroupMembers(nestedGroup, ref persons, ref groups);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("ERROR: GetGroupMembers: failed to retrieve group members[{0}] using id[{1}]", ex.Message, group.GroupName), Category);
                throw;
            }
            System.Diagnostics.Trace.WriteLine("GetGroupMembers: <<", Category);
        }
        #endregion
        /// <summary>
        /// Looks up a user whose name equals sUserName (escaped) under the LdapURL root and maps
        /// the hit. No hit throws ApplicationException, which the catch traces and rethrows like
        /// any other failure.
        /// </summary>
        public override Person ResolveUser(string sUserName)
        {
            Person result;
            try
            {
                DirectoryEntry root = SearchRoot;

                System.Diagnostics.Trace.WriteLine(string.Format("ResolveUser: root [{0}]", Prefix), Category);
                using (DirectoryEntry de = new DirectoryEntry(this.LdapURL))
                {
                    using(DirectorySearcher deSearch = new DirectorySearcher(
                        de,
                        "(&(objectCategory=user)(name=" + EscapeLdapFilterValue(sUserName) + "))",
                        this.personPropsToLoad,
                        this.searchScope))
                    {

                        // FindOne yields a single result even when several users share the name.
                        SearchResult sr = deSearch.FindOne();

                        if(sr == null)
                        {
                            System.Diagnostics.Trace.WriteLine("ResolveUser: cannot find the user", Category);
                            throw new ApplicationException("cannot find user");
                        }
                        System.Diagnostics.Trace.WriteLine("Creating person", Category);
                        result = this.CreatePersonFromSearchResult(sr);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("ERROR: ResolveUser: failed while searching for the user[{0}]", ex.Message), Category);
                throw;
            }

            System.Diagnostics.Trace.WriteLine("ResolveUser: <<", Category);
            return result;
        }

        public override Group ResolveGroup(string sGroupName)
        {
            throw new Exception("The method or operation is not implemented.");
        }


        /// <summary>
        /// Runs the caller's complete LDAP filter, unchanged, under GroupSearchRoot and maps every
        /// hit with CreateGroupFromSearchResult. A failure in the search or in mapping any one hit
        /// is traced and rethrown, so no partial array is returned.
        /// </summary>
        public override Group[] FindGroup(string sQuery)
        {
            List<Group> results = new List<Group>();

            System.Diagnostics.Trace.WriteLine(string.Format("FindGroup: LANDETRO DS searching for group [{0}]...", sQuery), Category);
            try
            {
                using (DirectorySearcher searcher = new DirectorySearcher(this.GroupSearchRoot, sQuery, this.groupPropsToLoad, this.searchScope))
                {
                    // A nonzero page size makes the searcher fetch results in pages of 100, so
                    // result sets larger than the server's size limit still come back in full.
                    searcher.PageSize = 100;
                    using (SearchResultCollection result = searcher.FindAll())
                    {
                        foreach (SearchResult entry in result)
                        {
                            results.Add(this.CreateGroupFromSearchResult(entry));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("ERROR: FindGroup: failed to find group[{0}] using filter[{1}]", ex.Message, sQuery), Category);
                throw;
            }

            return results.ToArray();
        }
    }
}
