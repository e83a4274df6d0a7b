/*
 * Person is a cached user entry, and PersonSortCriteria names three orders, by ID, UserName and
 * Mail, with numeric values 0 to 2.
 */
using System;
using System.Collections.Generic;

namespace BradaTro.Ada.DE.Internal
{
    public enum PersonSortCriteria
    {
        ID,
        UserName,
        Mail
    }
}

namespace BradaTro.Ada.DE
{
    [Serializable]
    public class Person : DTCacheExpiry, IEquatable<Person>
    {
        public string ID;
        public List<string> ProxyEmails;
        public string DisplayName;
        public string UserName;
        public string Mail;
        
        public Person()
        {
            ProxyEmails = new List<string>();
        }

        #region IEquatable<Person> Members

        /// <summary>
        /// Equal when the IDs match ignoring case and both hold the same number of proxy addresses.
        /// The addresses themselves and the other fields are not compared.
        /// </summary>
        public bool Equals(Person other)
        {
            if (this == other) 
                return true;

            if (string.Equals(this.ID, other.ID, StringComparison.InvariantCultureIgnoreCase)
                && this.ProxyEmails.Count == other.ProxyEmails.Count)
                return true;

            return false;
        }

        #endregion
    }
}
