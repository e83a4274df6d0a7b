using System;

namespace BradaTro.Ada.DE.Internal
{
    public enum GroupSortCriteria
    {
        ID,
        GroupName,
        Mail
    }
}

namespace BradaTro.Ada.DE
{
    [Serializable]
    public class Group : DTCacheExpiry, IEquatable<Group>
    {
        public string ID;
        public int PrimaryGroupToken;
        public string GroupName;
        public string DisplayName;
        public string Mail;

        public Group()    {    }

        #region IEquatable<Group> Members

        /// <summary>
        /// Equal when IDs match ignoring case and the PrimaryGroupToken values are equal; names and
        /// mail are ignored. A null group is never equal.
        /// </summary>
        public bool Equals(Group other)
        {
            if (this == other)
                return true;

            if (other == null)
                return false;

            if (string.Equals(this.ID, other.ID, StringComparison.InvariantCultureIgnoreCase) &&
            this.PrimaryGroupToken == other.PrimaryGroupToken)
                return true;

            return false;
        }

        #endregion

        /// <summary>
        /// The same equality as Equals(Group), so that hash sets and dictionaries find equal groups.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as Group);
        }

        public override int GetHashCode()
        {
            return (ID == null ? 0 : StringComparer.InvariantCultureIgnoreCase.GetHashCode(ID)) ^ PrimaryGroupToken;
        }
    }
}
