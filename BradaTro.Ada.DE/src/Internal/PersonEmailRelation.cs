/*
 * A cached pairing of a person ID with one email address. PersonEmailRelationSortCriteria, whose
 * values 0 and 1 pick the order, lets the pairs be sorted by either field.
 */
using System;

namespace BradaTro.Ada.DE.Internal
{
    public enum PersonEmailRelationSortCriteria
    {
        PersonID,
        Email
    }

    [Serializable]
    public class PersonEmailRelation : DTCacheExpiry, IEquatable<PersonEmailRelation>
    {
        public string PersonID;
        public string Email;
        public PersonEmailRelation()
        { }
        public PersonEmailRelation(string id, string email)
        {
            PersonID=id;
            this.Email = email;
        }

        public PersonEmailRelation(string id, string email, bool isGroup)
        {
            PersonID = id;
            Email = email;
        }

        /// <summary>
        /// Compares both fields with case-sensitive ==, which is stricter than the case-insensitive
        /// comparers.
        /// </summary>
        public bool Equals(PersonEmailRelation other)
        {
            if (this.PersonID == other.PersonID &&
            this.Email == other.Email)
            {
                return true;
            }
            return false;
        }
    }
}
