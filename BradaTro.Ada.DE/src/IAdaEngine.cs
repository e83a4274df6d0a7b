/*
 * Declares the operations callers use to look up people and groups: searching by query or prefix,
 * opening by ID, resolving names and addresses, checking group membership, authenticating, and
 * running raw filter queries. IdentityType gives the kinds an address can be classified as.
 */
using System.Collections.Generic;

namespace BradaTro.Ada.DE
{
    public enum IdentityType
    {
        User,
        SecurityGroup,
        DistributedGroup,
        Other
    }

    public interface IAdaEngine
    {
        Person[] FindPerson(string sQuery);
        Person OpenPerson(string sID);
        Group[] GetGroupsOfUser(Person person);
        Group[] FindGroup(string sQuery);
        Group OpenGroup(string sID);
        Person[] GetGroupMembers(Group group);
        Person[] ResolveEmail(string sEmail);
        Person ResolveUser(string sUserName);
        Group ResolveGroup(string sGroupName);
        bool IsUserInGroup(string sUserID, string sGroupID, bool suppressException = true);
        Person[] GetAccounts(string sStartsWith);
        Person[] GetAccountsByLoginName(string sStartsWith);
        Person GetAccountByLoginName(string userName);
        Group[] GetGroups(string sStartsWith);
        string AuthenticateUser(string sUser, string sPassword);
        Person[] GetAccountsByEmail(string sStartsWith);
        /// <summary>
        /// Classifies an address as one of the four IdentityType values.
        /// </summary>
        IdentityType GetIdentityType(string sEmail);
        List<Dictionary<string, string>> ExecuteFilter(string filter, string[] propertiesToReturn);
    }
}
