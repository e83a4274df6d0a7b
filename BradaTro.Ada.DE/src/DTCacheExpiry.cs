/*
 * Base for cached entries: records the local creation time and reports expiry once the entry's age
 * in minutes reaches a limit.
 */
using System;

namespace BradaTro.Ada.DE
{
    [Serializable]
    public abstract class DTCacheExpiry
    {
        internal DateTime dtCreated;

        public DTCacheExpiry()
        {
            dtCreated = DateTime.Now;
        }
        
        /// <summary>
        /// An age exactly equal to the limit already counts as expired.
        /// </summary>
        internal bool HasExpired( double timeStamp )
        {
            if ((DateTime.Now - dtCreated).TotalMinutes >= timeStamp)
            {
                return true;
            }
            return false;

        }
    }
}
