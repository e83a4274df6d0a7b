/*
 * A cached pairing of a person ID with a group ID, sortable by either side through
 * PersonGroupMembershipSortCriteria.
 */
using System;

namespace BradaTro.Ada.DE.Internal
{
    public enum PersonGroupMembershipSortCriteria
    {
        PersonID,
        GroupID
    }
    [Serializable]
    public class PersonGroupMembership : DTCacheExpiry, IEquatable<PersonGroupMembership>
    {
        public string PersonID;
        public string GroupID;

        public PersonGroupMembership()
        {        }
        public PersonGroupMembership( string personid , string groupid)
        {
            this.PersonID = personid;
            this.GroupID = groupid;
        }

        /// <summary>
        /// Both IDs must match exactly, case included, unlike the comparers that sort these pairs.
        /// </summary>
        public bool Equals(PersonGroupMembership other)
        {
            if (this.GroupID == other.GroupID &&
                this.PersonID == other.PersonID)
            {
                return true;
            }
            return false;
        }
    }
}
