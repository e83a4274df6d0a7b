/*
 * Caches directory lookups of persons, groups, person-group memberships and person-email links in
 * front of an IAdaEngine. A lookup returns a cached entry when one is present; otherwise it asks
 * the engine and stores the answer. The constructor is private, so the one shared instance comes
 * from CreateInstance; at construction it picks its engine from a registry value and starts a
 * cleanup thread. That thread wakes every _cleanupTimeout and drops entries HasExpired reports as
 * old, along with the rows tied to them. All six lists share one ReaderWriterLock: a lookup reads
 * under the reader lock, releases it, calls the engine, then stores results under the writer lock.
 * Dispose stops the thread and clears the shared instance.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.DirectoryServices;
using System.Threading;

using BradaTro.Ada.DE.Internal;
using System.Configuration;
using Microsoft.Win32;

namespace BradaTro.Ada.DE
{
    /// <summary>
    /// The shared instance owns a running cleanup thread, so it lives until Dispose signals that
    /// thread to stop.
    /// </summary>
    public class AdaDirectoryCache : IDisposable
    {

        /// <summary>
        /// The trace category for every log line, built on first use from the app domain's friendly
        /// name with '/' and '-' removed. For example, a domain named 'app/v-1' gives
        /// 'AdaCacheappv1'.
        /// </summary>
        protected string CAT
        {
            get
            {
                if (String.IsNullOrWhiteSpace(this.category))
                {
                    this.category = "AdaCache" + Thread.GetDomain().FriendlyName.Replace("/", "").Replace("-", ""); // normalize file name on windows
                }
                return this.category;
            }
        }

        private TimeSpan _cacheTTL = TimeSpan.FromMinutes(10);
        // defaults to 10 minutes

        private TimeSpan _timeout = TimeSpan.FromSeconds(30);
        // defaults 30 seconds
        private TimeSpan _cleanupTimeout = TimeSpan.FromMinutes(5);
        // defaults to 5 minutes
        private string category = null;

        /// <summary>
        /// The age limit passed to HasExpired for persons and groups during cleanup. GetAccounts
        /// also compares it in minutes against dtGetAllAccounts. Being const, no setting can change
        /// it.
        /// </summary>
        private const int _expiryTime = 10;
        // no longer support for configurable expiry time per person
        private int expiryTimePersonsDeleted = 120;
        // expiry time for Persons in PersonsDeletedCache

        private static AdaDirectoryCache _instance = null;
        private static readonly object _instanceLock = new object();

        /// <summary>
        /// Answers every lookup the lists cannot. It is set once in the constructor, with
        /// AdaEngineADDS as the fallback when CreateEngine throws, so a constructed instance always
        /// has an engine.
        /// </summary>
        private IAdaEngine _engine = null;

        private Thread _thCleanupThread;
        /// <summary>
        /// Only Dispose sets this event. The cleanup thread waits on it between passes, so setting
        /// it both cuts the current wait short and ends the loop.
        /// </summary>
        private ManualResetEvent _evStop = new ManualResetEvent(false);
        /// <summary>
        /// One lock over all six lists and dtGetAllAccounts. Lookups may read in parallel, while
        /// every add, replace and cleanup pass takes the writer lock. Each acquire waits up to
        /// _timeout (30 seconds) and then throws.
        /// </summary>
        private ReaderWriterLock _cacheLock = new ReaderWriterLock();

        /// <summary>
        /// Holds live persons, indexed by ID, UserName and Mail through the three comparers given
        /// in the constructor. Each ID is kept at most once, because AddPersonToCache removes an
        /// existing entry with that ID before adding.
        /// </summary>
        MultipleIndexedList<Person> personCache = null;
        /// <summary>
        /// Holds ID-only Person markers for IDs whose OpenPerson call failed with the one error
        /// code that GetUserInfoByID checks. Cleanup ages these markers against
        /// expiryTimePersonsDeleted, not _expiryTime.
        /// </summary>
        MultipleIndexedList<Person> personDeletedCache = null;
        /// <summary>
        /// Holds groups, indexed by ID, GroupName and Mail, with one entry per ID kept by
        /// AddGroupToCache.
        /// </summary>
        MultipleIndexedList<Group> groupCache = null;
        /// <summary>
        /// Rows are added only by GetGroupMembers, one for each member the engine returns, so a
        /// group's rows stand for its member list as last loaded.
        /// </summary>
        MultipleIndexedList<PersonGroupMembership> personGroupCache = null;
        // Memberships which are found
        MultipleIndexedList<PersonGroupMembership> personNotInGroupCache = null;
        // Memberships which are explicitly not in group
        MultipleIndexedList<PersonEmailRelation> personEmailCache = null;
        /// <summary>
        /// Set by CreateEngine from the registry and read there to choose the engine type.
        /// </summary>
        bool isGFIDSMode = false;

        // comparers
        ComparePerson_ID _compareP_ID = new ComparePerson_ID();
        ComparePerson_UserName _compareP_UserName = new ComparePerson_UserName();
        ComparePerson_Mail _compareP_Mail = new ComparePerson_Mail();

        CompareGroup_ID _compareG_ID = new CompareGroup_ID();
        CompareGroup_GroupName _compareG_GroupName = new CompareGroup_GroupName();
        CompareGroup_Mail _compareG_Mail = new CompareGroup_Mail();

        /// <summary>
        /// Each search passes the comparer instance that matches the sort criterion it names, e.g.
        /// GroupID with _comparePG_GroupID. The lookup therefore runs against the index built with
        /// that same comparer.
        /// </summary>
        ComparePersonGroupMembership_GroupID _comparePG_GroupID = new ComparePersonGroupMembership_GroupID();
        ComparePersonGroupMembership_PersonID _comparePG_PersonID = new ComparePersonGroupMembership_PersonID();

        ComparePersonEmailRelation_Mail _comparePER_Mail = new ComparePersonEmailRelation_Mail();
        ComparePersonEmailRelation_PersonID _comparePER_PersonID = new ComparePersonEmailRelation_PersonID();

        /// <summary>
        /// When true, every Add helper and every direct list write returns without storing
        /// anything, GetAccounts skips its all-accounts shortcut, and cleanup passes are skipped.
        /// Lookups still read the lists, which stay empty, so every call goes to the engine.
        /// </summary>
        private volatile bool _cacheDisabled = false; // backward/forward compatibility switch
        /// <summary>
        /// The time of the last unfiltered GetAccounts that filled personCache. Null means
        /// personCache cannot be taken to hold every account; cleanup sets it back to null as soon
        /// as it drops any person.
        /// </summary>
        private DateTime? dtGetAllAccounts = null;

        /// <summary>
        /// Builds the empty indexed lists first, then reads TTLDeletedPersonsCache, picks the
        /// engine and reads ADACache2Disabled. It starts the cleanup thread last, once every field
        /// that thread reads is set.
        /// </summary>
        private AdaDirectoryCache()
        {
            this.personDeletedCache = new MultipleIndexedList<Person>(typeof(PersonSortCriteria), new IComparer<Person>[] { this._compareP_ID, this._compareP_UserName, this._compareP_Mail });
            this.personCache = new MultipleIndexedList<Person>(typeof(PersonSortCriteria), new IComparer<Person>[] { this._compareP_ID, this._compareP_UserName, this._compareP_Mail });

            this.groupCache = new MultipleIndexedList<Group>(typeof(GroupSortCriteria), new IComparer<Group>[] { this._compareG_ID, this._compareG_GroupName, this._compareG_Mail });

            this.personGroupCache = new MultipleIndexedList<PersonGroupMembership>(typeof(PersonGroupMembershipSortCriteria),
                                    new IComparer<PersonGroupMembership>[] { this._comparePG_PersonID, this._comparePG_GroupID });

            this.personNotInGroupCache = new MultipleIndexedList<PersonGroupMembership>(typeof(PersonGroupMembershipSortCriteria),
                                    new IComparer<PersonGroupMembership>[] { this._comparePG_PersonID, this._comparePG_GroupID });

            this.personEmailCache = new MultipleIndexedList<PersonEmailRelation>(typeof(PersonEmailRelationSortCriteria), new IComparer<PersonEmailRelation>[] { this._comparePER_PersonID, this._comparePER_Mail });

            Trace.WriteLine("AdaCache: constructed", this.CAT);

            try
            {
                // A missing, empty or non-numeric value keeps the default of 120. Any integer is
                // taken as written, e.g. '60' gives 60.
                string str_expiryTimePersonsDeleted = ConfigurationManager.AppSettings["TTLDeletedPersonsCache"];
                int temp_expiryTimePersonsDeleted;
                if (!String.IsNullOrEmpty(str_expiryTimePersonsDeleted) && int.TryParse(str_expiryTimePersonsDeleted, out temp_expiryTimePersonsDeleted))
                {
                    expiryTimePersonsDeleted = temp_expiryTimePersonsDeleted;
                }
                Trace.WriteLine("AdaCache: TTL for deleted persons cache: " + expiryTimePersonsDeleted, this.CAT);
                // CreateEngine logs and rethrows its own failures, so any failure there lands in
                // the catch below, which installs AdaEngineADDS instead.
                this._engine = CreateEngine();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("WARNING: AdaCache: failed to load engine dynamically[{0}], loading default AdaEngine...", ex.Message), this.CAT);
                this._engine = new AdaEngineADDS();
            }

            // Only the text 'true', in any casing, disables the cache. A missing key or any other
            // value leaves it on.
            string cacheDisabledSetting = ConfigurationManager.AppSettings["ADACache2Disabled"];
            if (cacheDisabledSetting != null && cacheDisabledSetting.Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                this._cacheDisabled = true;
                Trace.WriteLine("AdaCache: Cache2 DISABLED!", this.CAT);
            }

            // A new Thread is a foreground thread by default, so this one keeps running until
            // Dispose signals _evStop or aborts it.
            this._thCleanupThread = new Thread(CleanupThread);
            this._thCleanupThread.Start();

            Trace.WriteLine("AdaCache: engine constructed", this.CAT);
        }

        /// <summary>
        /// Reads 'Enabled' under HKLM\Software\&lt;RegKeyURL&gt;\GFIDS. Registry.GetValue returns
        /// the default 0 when the value is missing and null when the key is missing, and
        /// Convert.ToBoolean maps both null and 0 to false. Only a non-zero numeric value selects
        /// AdaEngineGFIDS.
        /// </summary>
        private IAdaEngine CreateEngine()
        {
            IAdaEngine adaEngine = null;
            try
            {
                this.isGFIDSMode = Convert.ToBoolean(Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\" + ConfigurationManager.AppSettings["RegKeyURL"] + @"\GFIDS", "Enabled", 0));
                Trace.WriteLine(string.Format("CreateEngine: IsGFIDSMode [{0}]", this.isGFIDSMode), this.CAT);
                if (isGFIDSMode)
                {
                    adaEngine = new AdaEngineGFIDS();
                }
                else
                {
                    adaEngine = new AdaEngineADDS();
                }
            }
            catch (Exception e)
            {
                // The exception is logged together with its inner exception and then rethrown, so
                // the constructor's handler decides which engine is used.
                Trace.WriteLine(String.Format("ERROR: AdaCache: failed to load assembly[{0}] \r\n [{1}]", e.ToString(), Convert.ToString(e.InnerException)), this.CAT);
                adaEngine = new AdaEngineADDS();
                throw;
            }

            return adaEngine;
        }

        /// <summary>
        /// Returns the same instance on every later call once one exists, until it is disposed.
        /// </summary>
        public static AdaDirectoryCache CreateInstance()
        {
            // Under the lock, so concurrent first calls build one instance and one cleanup thread.
            lock (_instanceLock)
            {
                if (null == AdaDirectoryCache._instance)
                {
                    AdaDirectoryCache._instance = new AdaDirectoryCache();
                }
            }

            return AdaDirectoryCache._instance;
        }

        /// <summary>
        /// Loops until _evStop is set. Each round waits up to _cleanupTimeout, then, under the
        /// writer lock, removes expired persons with their email and membership rows, expired
        /// groups with their membership rows, and expired deleted-person markers. An error in a
        /// pass is logged and the loop goes back to waiting.
        /// </summary>
        private void CleanupThread()
        {
            Trace.WriteLine("Cleanup thread started...", this.CAT);

            while (true)
            {
                try
                {
                    // should I stop waiting
                    if (this._evStop.WaitOne(this._cleanupTimeout, false))
                    {
                        // Reached only when Dispose has set the event; a wait that times out
                        // returns false and falls through to a cleanup pass.
                        Trace.WriteLine("Stop signal received for cleanup thread", this.CAT);
                        break;
                    }

                    // While the cache is disabled the lists stay empty, so the pass is skipped but
                    // the thread keeps waiting for the stop signal.
                    if (this._cacheDisabled)
                    {
                        continue;
                    }

                    // cleanup timeout reached...
                    try
                    {
                        // Every removal in a pass happens within this one writer-lock hold, so a
                        // reader sees the lists either before the whole pass or after it.
                        this._cacheLock.AcquireWriterLock(this._timeout);

                        Trace.WriteLine("Starting Cache Cleanup...", this.CAT);

                        // handle Person Cache
                        List<Person> expiredPersons = new List<Person>();

                        // Expired items are collected first and removed in a second loop, so that
                        // personCache is not changed while it is being enumerated.
                        foreach (Person person in this.personCache)
                        {
                            if (person.HasExpired(_expiryTime))
                            {
                                expiredPersons.Add(person);
                            }
                        }

                        foreach (Person p in expiredPersons)
                        {
                            // Email rows are removed first, so no PersonEmailRelation is left
                            // pointing at a person that is no longer cached.
                            RemoveEmailsForPerson(p.ID);
                            // A group that loses this member's row no longer lists all its members,
                            // so all of its rows go and GetGroupMembers asks the engine again.
                            // FindMultiple returns a copy, so the removals do not disturb it.
                            foreach (PersonGroupMembership membership in this.personGroupCache.FindMultiple<String>(PersonGroupMembershipSortCriteria.PersonID, this._comparePG_PersonID, p.ID))
                            {
                                this.RemoveFromPersonGroupCache(this.personGroupCache, PersonGroupMembershipSortCriteria.GroupID, this._comparePG_GroupID, membership.GroupID);
                            }
                            // remove membersips also, inclusive of all lookups (including members in a group)
                            this.RemoveFromPersonGroupCache(this.personGroupCache, PersonGroupMembershipSortCriteria.PersonID, this._comparePG_PersonID, p.ID);
                            // This person's negative answers are removed too, so IsUserInGroup
                            // asks the engine again the next time.
                            this.RemoveFromPersonGroupCache(this.personNotInGroupCache, PersonGroupMembershipSortCriteria.PersonID, this._comparePG_PersonID, p.ID);

                            // The person itself goes last, after every row keyed by its ID.
                            this.personCache.Remove(p);
                        }

                        // Once any person is dropped, personCache no longer holds every account,
                        // so the next unfiltered GetAccounts has to go to the engine.
                        if (expiredPersons.Count > 0)
                        {
                            dtGetAllAccounts = null;
                        }

                        expiredPersons.Clear();

                        // handle Group cache
                        List<Group> expiredGroups = new List<Group>();

                        foreach (Group group in this.groupCache)
                        {
                            if (group.HasExpired(_expiryTime))
                            {
                                expiredGroups.Add(group);
                            }
                        }

                        // A group's rows in both membership lists go with it, so GetGroupMembers
                        // and IsUserInGroup ask the engine again for that group.
                        foreach (Group g in expiredGroups)
                        {
                            // remove memberships also
                            this.RemoveFromPersonGroupCache(this.personGroupCache, PersonGroupMembershipSortCriteria.GroupID, this._comparePG_GroupID, g.ID);
                            this.RemoveFromPersonGroupCache(this.personNotInGroupCache, PersonGroupMembershipSortCriteria.GroupID, this._comparePG_GroupID, g.ID);

                            // remove group
                            this.groupCache.Remove(g);
                        }

                        expiredGroups.Clear();

                        // deleteded person cache
                        List<Person> expiredPersonsDeleted = new List<Person>();

                        // Deleted-person markers use the configurable expiryTimePersonsDeleted
                        // (default 120) instead of _expiryTime, so they can stay longer than
                        // ordinary entries.
                        foreach (Person person in this.personDeletedCache)
                        {
                            if (person.HasExpired(expiryTimePersonsDeleted))
                            {
                                expiredPersonsDeleted.Add(person);
                            }
                        }

                        foreach (Person p in expiredPersonsDeleted)
                        {
                            personDeletedCache.Remove(p);
                        }
                        
                        Trace.WriteLine("Cleaning up complete", this.CAT);
                    }
                    catch (Exception e)
                    {
                        // Any exception in a pass is logged and the rest of that pass is skipped;
                        // removals already made stay made.
                        Trace.WriteLine(String.Format("ERROR: Exception occured while cleaning up the cache[{0}]", e.Message), this.CAT);
                    }
                    finally
                    {
                        this._cacheLock.ReleaseWriterLock();
                    }
                }
                catch (ThreadAbortException e)
                {
                    // Raised in this thread when Dispose calls Abort after its Join times out; it
                    // is logged here.
                    Trace.WriteLine("ERROR: Aborting cleanup thread: " + e.Message, this.CAT);
                    break;
                }
                catch (Exception e)
                {
                    // Any other exception is logged and the loop goes back to waiting, so one
                    // failed round does not end the thread.
                    Trace.WriteLine(String.Format("ERROR: Exception in cleanup thread[{0}]", e.Message), this.CAT);
                }
            }

            Trace.WriteLine("Cleanup thread finished...", this.CAT);
        }

        /// <summary>
        /// Removes every row of the given list whose sortCriteria key equals searchId. FindIndexes
        /// gives the inclusive run Start..End of matching positions in that sorted index. The rows
        /// are copied out first, so the positions are read before any Remove changes the index. All
        /// callers already hold the writer lock.
        /// </summary>
        private void RemoveFromPersonGroupCache(MultipleIndexedList<PersonGroupMembership> membership, PersonGroupMembershipSortCriteria sortCriteria, MultipleIndexedList<PersonGroupMembership>.ITypeComparer<String> comparer, String searchId)
        {
            IndexRange range = membership.FindIndexes<String>(sortCriteria, comparer, searchId);
            if (range.Count > 0)
            {
                List<PersonGroupMembership> objects = new List<PersonGroupMembership>();
                for (int i = range.Start; i <= range.End; i++)
                {
                    PersonGroupMembership obj = membership.GetObject(sortCriteria, i);
                    objects.Add(obj);
                }

                foreach (PersonGroupMembership member in objects)
                {
                    membership.Remove(member);
                }
            }
        }

        // this should never be cached
        public List<Dictionary<string, string>> ExecuteFilter(string filter, string[] propertiesToReturn)
        {
            // Passes straight through to the engine: no lock is taken and no list is read or
            // written.
            Trace.WriteLine("ExecuteFilter: Executing filter " + filter, this.CAT);
            return _engine.ExecuteFilter(filter, propertiesToReturn);
        }

        /// <summary>
        /// A null or empty prefix means all accounts. If a full load was stamped no more than
        /// _expiryTime minutes ago, every cached person is returned without asking the engine.
        /// Otherwise the engine is asked, each result replaces any cached person with the same ID,
        /// and an unfiltered call stamps dtGetAllAccounts.
        /// </summary>
        public Person[] GetAccounts(string sStartsWith)
        {
            Trace.WriteLine("GetAccounts: " + sStartsWith, this.CAT);

            if (String.IsNullOrEmpty(sStartsWith) && !this._cacheDisabled && this.dtGetAllAccounts != null)
            {
                // special case, GetAccounts all
                try
                {
                    this._cacheLock.AcquireReaderLock(this._timeout);
                    // For example, a full load stamped 9 minutes ago gives 9 <= 10 and is served
                    // from the cache; at 10.5 minutes the call falls through to the engine.
                    TimeSpan ts = (DateTime.Now - this.dtGetAllAccounts.Value);

                    if (ts.TotalMinutes <= _expiryTime)
                    {
                        Trace.WriteLine("GetAccounts: (all) from cache", this.CAT);
                        // return cache
                        List<Person> all = new List<Person>();

                        // The result is whatever personCache holds now, which may include persons
                        // that other lookups added after the full load.
                        foreach (Person person in this.personCache)
                        {
                            all.Add(person);
                        }

                        return all.ToArray();
                    }
                }
                catch (Exception e)
                {
                    // A failure while reading the cache is logged, and the engine path below runs
                    // instead.
                    Trace.WriteLine("warning:GetAccounts: failed to fetch persons from cache " + e.Message, this.CAT);
                }
                finally
                {
                    this._cacheLock.ReleaseReaderLock();
                }
            }

            // cache-miss
            Person[] persons = this._engine.GetAccounts(sStartsWith);
            // One timestamp covers the whole batch and is taken after the engine returns, so every
            // person from this call ages together.
            DateTime dtCreated = DateTime.Now;

            Trace.WriteLine("GetAccounts: resolved, adding to cache...", this.CAT);

            try
            {
                this._cacheLock.AcquireWriterLock(this._timeout);

                // AddPersonToCache replaces by ID, so repeating a query refreshes the entries
                // rather than duplicating them.
                foreach (Person person in persons)
                {
                    this.AddPersonToCache(person, dtCreated);
                }

                // Only the unfiltered call marks personCache as full; a prefix query such as 'jo'
                // adds persons but leaves dtGetAllAccounts unchanged.
                if (String.IsNullOrEmpty(sStartsWith))
                {
                    // special case
                    this.dtGetAllAccounts = dtCreated;
                }
            }
            catch (Exception e)
            {
                // A failure while storing is only logged, and the engine's result is still
                // returned.
                Trace.WriteLine("warning:GetAccounts: failed to add persons to cache " + e.Message, this.CAT);
            }
            finally
            {
                this._cacheLock.ReleaseWriterLock();
            }

            Trace.WriteLine("GetAccounts: returning...", this.CAT);
            return persons;
        }

        /// <summary>
        /// Never reads the cache: it always asks the engine and then stores each returned person,
        /// replacing any entry with the same ID.
        /// </summary>
        public Person[] GetAccountsByEmail(string sStartsWith)
        {
            Person[] persons = this._engine.GetAccountsByEmail(sStartsWith);
            DateTime dtTimestamp = DateTime.Now;

            try
            {
                this._cacheLock.AcquireWriterLock(this._timeout);

                foreach (Person person in persons)
                {
                    this.AddPersonToCache(person, dtTimestamp);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("warning:GetAccountsByEmail: failed to add persons to cache " + e.Message, this.CAT);
            }
            finally
            {
                this._cacheLock.ReleaseWriterLock();
            }

            return persons;
        }

        /// <summary>
        /// Works like GetAccountsByEmail, but uses the engine's login-name search; the results
        /// still go into personCache, indexed by ID, UserName and Mail.
        /// </summary>
        public Person[] GetAccountsByLoginName(string sStartsWith)
        {
            Person[] persons = this._engine.GetAccountsByLoginName(sStartsWith);
            DateTime dtTimestamp = DateTime.Now;

            try
            {
                this._cacheLock.AcquireWriterLock(this._timeout);

                foreach (Person person in persons)
                {
                    this.AddPersonToCache(person, dtTimestamp);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("warning:GetAccountsByLoginName: failed to add persons to cache " + e.Message, this.CAT);
            }
            finally
            {
                this._cacheLock.ReleaseWriterLock();
            }

            return persons;
        }

        /// <summary>
        /// Looks up sUserName in personCache's UserName index and returns the cached object on a
        /// hit. On a miss it asks the engine and caches the result. A failure in the read step is
        /// not caught and reaches the caller, unlike a failure in the write step.
        /// </summary>
        public Person GetAccountByLoginName(String sUserName)
        {
            Trace.WriteLine("GetAccountByLoginName: looking for: " + sUserName, this.CAT);

            // first try to fetch it from cache

            try
            {
                this._cacheLock.AcquireReaderLock(this._timeout);

                int findIndex = this.personCache.FindIndex<String>(PersonSortCriteria.UserName, this._compareP_UserName, sUserName);
                if (findIndex == MultipleIndexedList<Person>.NotFound)
                {
                    Trace.WriteLine("GetAccountByLoginName: not found, resolving...", this.CAT);
                }
                else
                {
                    Trace.WriteLine("GetAccountByLoginName: cache hit", this.CAT);
                    // Returning inside the try still runs finally, so the reader lock is released
                    // before the caller receives the person.
                    return this.personCache.GetObject(PersonSortCriteria.UserName, findIndex);
                }
            }
            finally
            {
                this._cacheLock.ReleaseReaderLock();
            }

            // cache-miss resolve and add it to cache

            // resolve
            Person user = this._engine.GetAccountByLoginName(sUserName);
            Trace.WriteLine("GetAccountByLoginName: resovled, adding to cache...", this.CAT);

            try
            {
                this._cacheLock.AcquireWriterLock(this._timeout);

                // If the engine returns null, AddPersonToCache throws on person.ID, the catch
                // below logs it, and null is returned to the caller.
                this.AddPersonToCache(user, DateTime.Now);
            }
            catch (Exception e)
            {
                Trace.WriteLine("warning:GetAccountByLoginName: failed to add person to cache " + e.Message, this.CAT);
            }
            finally
            {
                this._cacheLock.ReleaseWriterLock();
            }

            Trace.WriteLine("GetAccountByLoginName: returning...", this.CAT);
            return user;
        }

        /// <summary>
        /// Always asks the engine and caches every returned group, replacing any entry with the
        /// same ID. No membership rows are touched.
        /// </summary>
        public Group[] GetGroups(String sStartsWith)
        {
            Group[] groups = this._engine.GetGroups(sStartsWith);
            DateTime dtTimestamp = DateTime.Now;

            try
            {
                this._cacheLock.AcquireWriterLock(this._timeout);

                foreach (Group group in groups)
                {
                    this.AddGroupToCache(group, dtTimestamp);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("warning:GetGroups: failed to add groups to cache " + e.Message, this.CAT);
            }
            finally
            {
                this._cacheLock.ReleaseWriterLock();
            }

            return groups;
        }

        /// <summary>
        /// Serves the members from cache only when the group itself is cached and has at least one
        /// membership row; each member is then fetched through GetUserInfoByID. Otherwise it opens
        /// the group if needed, asks the engine for the members, and stores each member plus one
        /// membership row.
        /// </summary>
        public Person[] GetGroupMembers(String sID)
        {
            Trace.WriteLine("GetGroupMembers: grpid " + sID, this.CAT);

            Group group = null;
            List<string> memberIDs = null;

            // first look in cache
            try
            {
                this._cacheLock.AcquireReaderLock(this._timeout);

                int findIndex = this.groupCache.FindIndex<String>(GroupSortCriteria.ID, _compareG_ID, sID);

                if (findIndex == MultipleIndexedList<Group>.NotFound)
                {
                    Trace.WriteLine("GetGroupMembers: not found, resolving...", this.CAT);
                }
                else
                {
                    Trace.WriteLine("GetGroupMembers: cache hit...", this.CAT);
                    group = this.groupCache.GetObject(GroupSortCriteria.ID, findIndex);

                    // Reads the run of rows with this group's ID, by position, under the reader
                    // lock. Only the IDs are kept, so the lock can be released before the members
                    // are looked up.
                    IndexRange foundMemberships = this.personGroupCache.FindIndexes<String>(PersonGroupMembershipSortCriteria.GroupID, this._comparePG_GroupID, group.ID);
                    if (foundMemberships.Count > 0)
                    {
                        // we can return it from person-group cache
                        memberIDs = new List<string>();
                        for (int i = foundMemberships.Start; i <= foundMemberships.End; i++)
                        {
                            PersonGroupMembership membership = this.personGroupCache.GetObject(PersonGroupMembershipSortCriteria.GroupID, i);
                            memberIDs.Add(membership.PersonID);
                        }
                    }
                }
            }
            finally
            {
                this._cacheLock.ReleaseReaderLock();
            }

            // Members are looked up after the reader lock is released, because GetUserInfoByID
            // takes the lock itself and may ask for the writer lock. For example, three rows give
            // three GetUserInfoByID calls in row order. A member ID with a deleted-person marker
            // makes that call throw, and the exception reaches the caller.
            if (memberIDs != null && memberIDs.Count > 0)
            {
                // from cache
                List<Person> members = new List<Person>();
                foreach (string memberID in memberIDs)
                {
                    Person person = this.GetUserInfoByID(memberID);
                    members.Add(person);
                }

                return members.ToArray();
            }

            // cache miss
            if (null == group)
            {
                // Reached when the group was not cached. A cached group with no rows skips this
                // step and goes straight to the engine's member query.
                group = this._engine.OpenGroup(sID);
                DateTime createDT = DateTime.Now;

                try
                {
                    this._cacheLock.AcquireWriterLock(this._timeout);
                    this.AddGroupToCache(group, createDT);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("warning:GetGroupMembers: failed to add groups to cache " + e.Message, this.CAT);
                }
                finally
                {
                    this._cacheLock.ReleaseWriterLock();
                }
            }

            // now remember to add memberships (Person-Group) to cache...
            Person[] pMembers = this._engine.GetGroupMembers(group);
            DateTime dtTimestamp = DateTime.Now;
            Trace.WriteLine(String.Format("GetGroupMembers: members resolved[{0}]", pMembers.Length), this.CAT);

            // A group with no members adds no rows, so an empty group always goes back to the
            // engine on the next call; a disabled cache stores no rows at all.
            if (pMembers.Length > 0 && !this._cacheDisabled)
            {
                Trace.WriteLine("GetGroupMembers: adding to cache...", this.CAT);
                try
                {
                    this._cacheLock.AcquireWriterLock(this._timeout);

                    // Each member is refreshed in personCache and gets one row linking its ID to
                    // group.ID. These rows are what the cached path above and IsUserInGroup later
                    // read.
                    foreach (Person pMember in pMembers)
                    {
                        this.AddPersonToCache(pMember, dtTimestamp);

                        this.personGroupCache.Add(new PersonGroupMembership(pMember.ID, group.ID));
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("warning:GetGroupMembers: failed to add to cache " + e.Message, this.CAT);
                }
                finally
                {
                    this._cacheLock.ReleaseWriterLock();
                }
            }

            Trace.WriteLine("GetGroupMembers: returning...", this.CAT);

            // return resolved
            return pMembers;
        }

        /// <summary>
        /// Tries three sources in order. First, email rows that map the address to person IDs.
        /// Second, a cached group whose Mail equals the address, expanded through GetGroupMembers.
        /// Third, the engine's ResolveEmail. Only the persons from ResolveEmail are cached here; a
        /// group expansion caches through GetGroupMembers.
        /// </summary>
        public Person[] GetUsersByEmail(string sEmail)
        {
            Trace.WriteLine("GetUsersByEmail: looking for: " + sEmail, this.CAT);
            // first look by email in the person's cache
            List<String> personIDsByEmail = null;
            string groupIDByEmail = null;
            try
            {
                this._cacheLock.AcquireReaderLock(this._timeout);
                // A person enters this index through AddPersonEmailsToCache, under its Mail and
                // under each proxy address that differs from it, so a proxy address finds the same
                // person as the primary one.
                IndexRange ofPersonByEmail = this.personEmailCache.FindIndexes<String>(PersonEmailRelationSortCriteria.Email, this._comparePER_Mail, sEmail);
                if (ofPersonByEmail.Count > 0)
                {
                    Trace.WriteLine("GetUsersByEmail: cache hit...", this.CAT);
                    personIDsByEmail = new List<string>();
                    for (int i = ofPersonByEmail.Start; i <= ofPersonByEmail.End; i++)
                    {
                        PersonEmailRelation perLookup = this.personEmailCache.GetObject(PersonEmailRelationSortCriteria.Email, i);
                        personIDsByEmail.Add(perLookup.PersonID); // could have repeating objects
                    }
                }
                else
                {
                    Trace.WriteLine("GetUsersByEmail: GROUP", this.CAT);
                    // next check by email in the group's cache and resolve over to IDs
                    int foundGroupIndex = this.groupCache.FindIndex<string>(GroupSortCriteria.Mail, this._compareG_Mail, sEmail);
                    // The group index is checked only when no person row matched, so an address
                    // held by both a person and a cached group resolves to the person.
                    if (foundGroupIndex != MultipleIndexedList<Group>.NotFound)
                    {
                        Trace.WriteLine("GetUsersByEmail: cache hit....", this.CAT);
                        Group group = this.groupCache.GetObject(GroupSortCriteria.Mail, foundGroupIndex);
                        groupIDByEmail = group.ID;
                    }
                }
            }
            finally
            {
                this._cacheLock.ReleaseReaderLock();
            }

            if (personIDsByEmail != null && personIDsByEmail.Count > 0)
            {
                // return person to a email resolve query
                List<Person> persons = new List<Person>();

                // Each ID is fetched through GetUserInfoByID outside the reader lock; that call
                // may go to the engine if the person is no longer cached.
                foreach (string personID in personIDsByEmail)
                {
                    Person p = this.GetUserInfoByID(personID);
                    persons.Add(p);
                }

                Trace.WriteLine("<<GetUsersByEmail: " + persons.Count, this.CAT);
                return persons.ToArray();
            }

            // A group's address expands to the group's members, using cached membership rows when
            // there are any.
            if (groupIDByEmail != null)
            {
                //return Group member expansion
                return this.GetGroupMembers(groupIDByEmail);
            }

            // last, if it was a cache miss perform a lookup directly into the engine
            Person[] resolved = this._engine.ResolveEmail(sEmail);
            Trace.WriteLine(String.Format("GetUsersByEmail: found[{0}] person(s)", resolved.Length), this.CAT);

            // Resolved persons are cached with their email rows, so a repeat lookup hits the email
            // index when the address is the person's Mail or one of its ProxyEmails.
            DateTime dtTimestamp = DateTime.Now;
            // now try to add this to cache
            if (resolved.Length > 0)
            {
                Trace.WriteLine("GetUsersByEmail: adding to cache...", this.CAT);
                try
                {
                    this._cacheLock.AcquireWriterLock(this._timeout);
                    foreach (Person p in resolved)
                    {
                        this.AddPersonToCache(p, dtTimestamp);
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("warning:GetUsersByEmail: failed to put resolved data into cache " + e.Message, this.CAT);
                }
                finally
                {
                    this._cacheLock.ReleaseWriterLock();
                }
            }

            return resolved;
        }

        /// <summary>
        /// Follows the same read-then-resolve pattern as GetAccountByLoginName and shares its
        /// UserName index, but sends misses to the engine's ResolveUser.
        /// </summary>
        public Person GetUserInfoByName(string sUserName)
        {
            Trace.WriteLine("GetUsersByName: looking for: " + sUserName, this.CAT);
            // first check in cache
            try
            {
                this._cacheLock.AcquireReaderLock(this._timeout);
                int findIndex = this.personCache.FindIndex<string>(PersonSortCriteria.UserName, this._compareP_UserName, sUserName);
                if (findIndex == MultipleIndexedList<Person>.NotFound)
                {
                    Trace.WriteLine("GetUserInfoByName: not found, resolving...", this.CAT);
                }
                else
                {
                    Trace.WriteLine("GetUserInfoByName: cache hit", this.CAT);
                    return this.personCache.GetObject(PersonSortCriteria.UserName, findIndex);
                }
            }
            finally
            {
                this._cacheLock.ReleaseReaderLock();
            }

            // cache-miss resolve and add it to person's cache

            Person person = this._engine.ResolveUser(sUserName);
            Trace.WriteLine("GetUserInfoByName: resovled, adding to cache...", this.CAT);

            // now add it to cache
            try
            {
                this._cacheLock.AcquireWriterLock(this._timeout);

                this.AddPersonToCache(person, DateTime.Now);
            }
            catch (Exception e)
            {
                Trace.WriteLine("warning:GetUserInfoByName: failed to add person to cache " + e.Message, this.CAT);
            }
            finally
            {
                this._cacheLock.ReleaseWriterLock();
            }

            Trace.WriteLine("GetUserInfoByName: returning...", this.CAT);
            return person;
        }

        /// <summary>
        /// Checks personCache by ID first, then personDeletedCache; a marker there makes the call
        /// throw DirectoryServicesCOMException without asking the engine. On a miss in both lists
        /// it opens the person through the engine and caches it. An engine failure with the error
        /// code checked below also records a marker before being rethrown.
        /// </summary>
        public Person GetUserInfoByID(string sID)
        {
            Trace.WriteLine("GetUserInfoByID: looking for: " + sID, this.CAT);
            // first check in cache
            try
            {
                this._cacheLock.AcquireReaderLock(this._timeout);
                int findIndex = this.personCache.FindIndex<string>(PersonSortCriteria.ID, this._compareP_ID, sID);
                if (findIndex == MultipleIndexedList<Person>.NotFound)
                {
                    Trace.WriteLine("GetUserInfoByID: not found in person cache attempting in person deleted cache...", this.CAT);
                    findIndex = this.personDeletedCache.FindIndex<string>(PersonSortCriteria.ID, _compareP_ID, sID);
                    if (findIndex == MultipleIndexedList<Person>.NotFound)
                    {
                        Trace.WriteLine("GetUserInfoByID: not found in person deleted cache resolving...", this.CAT);
                    }
                    else
                    {
                        Trace.WriteLine("GetUserInfoByID: Found in person deleted cache. Rethrowing...", this.CAT);
                        throw new DirectoryServicesCOMException("There is no such object on the server");
                    }
                }
                else
                {
                    Trace.WriteLine("GetUserInfoByID: cache hit...", this.CAT);
                    return this.personCache.GetObject(PersonSortCriteria.ID, findIndex);
                }
            }
            finally
            {
                this._cacheLock.ReleaseReaderLock();
            }

            // cache-miss resolve and add it to person's cache
            Person person = null;
            try
            {
                // Exceptions of other types from OpenPerson are not caught here and reach the
                // caller with nothing recorded.
                person = this._engine.OpenPerson(sID);
            }
            catch (DirectoryServicesCOMException comex)
            {
                Trace.WriteLine(String.Format("Warning: GetUserInfoByID: Failed with [{0}]...", comex.ToString()), this.CAT);
                // Only this one error code records a marker; any other
                // DirectoryServicesCOMException is rethrown unrecorded.
                if (comex.ErrorCode == -2147016656)
                {
                    // looking for deleted person in ADDS/LANDETRODs
                    // add it to special Person Deleted Cache
                    // then when looking for a person check this list

                    Trace.WriteLine(String.Format("GetUserInfoByID: Added user with [{0}] to person deleted cache...", sID), this.CAT);
                    // The entry carries only the ID, so it can match only lookups by ID. Later
                    // GetUserInfoByID calls for this ID throw before reaching the engine, until
                    // cleanup drops the entry after expiryTimePersonsDeleted. Like every cache
                    // write it takes the writer lock, and a disabled cache stores nothing.
                    this.UsingWriterLock(() => { if (!this._cacheDisabled) personDeletedCache.Add(new Person() { ID = sID }); });
                }

                // throw; keeps the original stack trace and error code for the caller.
                throw;
            }
            
            Trace.WriteLine("GetUserInfoByID: resolved, adding to cache...", this.CAT);

            // now add it to cache
            try
            {
                this._cacheLock.AcquireWriterLock(this._timeout);

                this.AddPersonToCache(person, DateTime.Now);

            }
            catch (Exception e)
            {
                Trace.WriteLine("warning:GetUserInfoByID: failed to add person to cache " + e.Message, this.CAT);
            }
            finally
            {
                this._cacheLock.ReleaseWriterLock();
            }

            Trace.WriteLine("GetUserInfoByID: returning...", this.CAT);
            return person;
        }

        /// <summary>
        /// Looks up sGroupName in the GroupName index under the reader lock. On a miss it resolves
        /// the name through the engine and caches the group, replacing any entry with the same ID.
        /// </summary>
        public Group GetGroupInfoByName(String sGroupName)
        {
            Trace.WriteLine("GetGroupInfoByName: looking for: " + sGroupName, this.CAT);

            Group group = null;

            // first look it up in cache
            try
            {
                this._cacheLock.AcquireReaderLock(this._timeout);

                int findIndex = this.groupCache.FindIndex<string>(GroupSortCriteria.GroupName, this._compareG_GroupName, sGroupName);
                if (findIndex == MultipleIndexedList<Group>.NotFound)
                {
                    Trace.WriteLine("GetGroupInfoByName: not found, resolving...", this.CAT);
                }
                else
                {
                    Trace.WriteLine("GetGroupInfoByName: cache hit...", this.CAT);
                    group = this.groupCache.GetObject(GroupSortCriteria.GroupName, findIndex);
                    return group;
                }
            }
            finally
            {
                this._cacheLock.ReleaseReaderLock();
            }

            group = this._engine.ResolveGroup(sGroupName);
            DateTime dtTimestamp = DateTime.Now;
            Trace.WriteLine("GetGroupInfoByName: resolved, adding to cache...", this.CAT);
            try
            {
                this._cacheLock.AcquireWriterLock(this._timeout);

                this.AddGroupToCache(group, dtTimestamp);
            }
            catch (Exception e)
            {
                Trace.WriteLine("warning:GetGroupInfoByName: failed to add person to cache " + e.Message, this.CAT);
            }
            finally
            {
                this._cacheLock.ReleaseWriterLock();
            }

            Trace.WriteLine("GetGroupInfoByName: returning...", this.CAT);
            return group;
        }

        /// <summary>
        /// Follows the same pattern keyed by group ID, resolving misses with OpenGroup.
        /// IsUserInGroup calls this to get the group that it stores membership answers against.
        /// </summary>
        public Group GetGroupInfoByID(String sID)
        {
            Trace.WriteLine("GetGroupInfoByID: looking for: " + sID, this.CAT);

            Group group = null;

            // first look it up in cache
            try
            {
                this._cacheLock.AcquireReaderLock(this._timeout);

                int findIndex = this.groupCache.FindIndex<string>(GroupSortCriteria.ID, this._compareG_ID, sID);
                if (findIndex == MultipleIndexedList<Group>.NotFound)
                {
                    Trace.WriteLine("GetGroupInfoByID: not found, resolving...", this.CAT);
                }
                else
                {
                    Trace.WriteLine("GetGroupInfoByID: cache hit...", this.CAT);
                    group = this.groupCache.GetObject(GroupSortCriteria.ID, findIndex);
                    return group;
                }
            }
            finally
            {
                this._cacheLock.ReleaseReaderLock();
            }

            group = this._engine.OpenGroup(sID);
            DateTime dtTimestamp = DateTime.Now;
            Trace.WriteLine("GetGroupInfoByID: resolved, adding to cache...", this.CAT);

            try
            {
                this._cacheLock.AcquireWriterLock(this._timeout);

                this.AddGroupToCache(group, dtTimestamp);
            }
            catch (Exception e)
            {
                Trace.WriteLine("warning:GetGroupInfoByID: failed to add person to cache " + e.Message, this.CAT);
            }
            finally
            {
                this._cacheLock.ReleaseWriterLock();
            }

            Trace.WriteLine("GetGroupInfoByID: returning...", this.CAT);
            return group;
        }

        /// <summary>
        /// Gets the person through GetUserInfoByID, so a deleted marker or an engine error ends the
        /// call there. It then always asks the engine for the person's groups and caches each
        /// group. No membership rows are stored, so IsUserInGroup gains nothing from this call. A
        /// failure while adding the groups is not caught and reaches the caller.
        /// </summary>
        public Group[] GetGroupsOfUser(String sID)
        {
            Trace.WriteLine("GetGroupsOfUser: ", this.CAT);

            Person p = this.GetUserInfoByID(sID);
            DateTime createTime = DateTime.Now;

            // the engines 'knowledge' about direct-membership
            Group[] groups = this._engine.GetGroupsOfUser(p);
            try
            {
                this._cacheLock.AcquireWriterLock(this._timeout);

                Trace.WriteLine("GetGroupsOfUser: add to cache", this.CAT);

                foreach (Group group in groups)
                {
                    this.AddGroupToCache(group, createTime);
                }
            }
            finally
            {
                this._cacheLock.ReleaseWriterLock();
            }

            Trace.WriteLine("GetGroupsOfUser: returning", this.CAT);
            return groups;
        }

        /// <summary>
        /// Answers from cache when personGroupCache has a row for the pair (true) or
        /// personNotInGroupCache has one (false), checked in that order. Otherwise it asks the
        /// engine and records the answer: false as a single pair row, true by loading the whole
        /// group's members through GetGroupMembers.
        /// </summary>
        public bool IsUserInGroup(String sUserID, String sGroupID, bool suppressException = true)
        {
            Trace.WriteLine(String.Format("IsUserInGroup: usrid[{0}], grpid[{1}]", sUserID, sGroupID), this.CAT);

            bool bResult = false;

            // first, check in cache
            try
            {
                this._cacheLock.AcquireReaderLock(this._timeout);
                // first check whether we have an object with the given user's id X groups-in-memberships

                IndexRange founds = this.personGroupCache.FindIndexes<String>(PersonGroupMembershipSortCriteria.PersonID, this._comparePG_PersonID, sUserID);
                // This user's rows form one run in the PersonID index, and each row is checked
                // against sGroupID. For example, a user cached in groups A and B has two rows, and
                // a query for B matches one of them.
                if (founds.Count > 0)
                {
                    for (int i = founds.Start; i <= founds.End; i++)
                    {
                        PersonGroupMembership membership = this.personGroupCache.GetObject(PersonGroupMembershipSortCriteria.PersonID, i);
                        if (membership.GroupID == sGroupID)
                        {
                            Trace.WriteLine("IsUserInGroup: Found in group", this.CAT);
                            return true;
                        }
                    }
                }

                // first check whether we have an object with the given user's id X groups-not-in-memberships
                founds = this.personNotInGroupCache.FindIndexes<String>(PersonGroupMembershipSortCriteria.PersonID, this._comparePG_PersonID, sUserID);
                // Negative rows are read only after the positive rows found no match, so a pair
                // present in both lists answers true.
                if (founds.Count > 0)
                {
                    for (int i = founds.Start; i <= founds.End; i++)
                    {
                        PersonGroupMembership membership = this.personNotInGroupCache.GetObject(PersonGroupMembershipSortCriteria.PersonID, i);
                        if (membership.GroupID == sGroupID)
                        {
                            Trace.WriteLine("IsUserInGroup: Not found in group", this.CAT);
                            return false;
                        }
                    }
                }
            }
            finally
            {
                this._cacheLock.ReleaseReaderLock();
            }

            Trace.WriteLine("IsUserInGroup: not found, resolving...", this.CAT);
            // not found in cache
            // lets find out by resolving it
            bResult = this._engine.IsUserInGroup(sUserID, sGroupID, suppressException);

            // add it to cache
            Group group = this.GetGroupInfoByID(sGroupID);
            // GetGroupInfoByID has already cached the group, and the AddGroupToCache below
            // replaces that entry with a fresh timestamp. If GetGroupInfoByID throws, the
            // exception reaches the caller even though the engine's answer is known.
            if (group != null)
            {
                Action addGroupToCache = () => { this.AddGroupToCache(group, DateTime.Now); };
                this.UsingWriterLock(addGroupToCache);

                if (!bResult)
                {
                    // Negative answers are cached per pair. Positive ones are not stored as a
                    // single pair; instead the whole group's members are loaded below.
                    // A disabled cache stores nothing, as in the Add helpers.
                    Action addPersonNotInGroupCache = () => { if (!this._cacheDisabled) this.personNotInGroupCache.Add(new PersonGroupMembership(sUserID, sGroupID)); };
                    this.UsingWriterLock(addPersonNotInGroupCache);
                    Trace.WriteLine("IsUserInGroup: adding to not found membership", this.CAT);
                }
                else
                {
                    // user found is in group, force a GetGroupMembers, and it's cached!
                    Trace.WriteLine("IsUserInGroup: adding found membership for all group members", this.CAT);
                    // The returned members are discarded; the call is made for its side effect.
                    // When the group had no rows yet, it stores one row per member, which later
                    // IsUserInGroup calls for any member of this group can hit.
                    this.GetGroupMembers(sGroupID);
                }
            }
            else
            {
                Trace.WriteLine(String.Format("IsUserInGroup: Could not resolve group with sId {0}", sGroupID));
            }
            // return resolved value
            return bResult;
        }

        /// <summary>
        /// Not cached: every call asks the engine.
        /// </summary>
        public IdentityType GetIdentityType(String sEmail)
        {
            return _engine.GetIdentityType(sEmail);
        }

        #region Helpers

        /// <summary>
        /// Runs the action while holding the writer lock and releases the lock even if the action
        /// throws; the exception still reaches the caller. It must not be called while this thread
        /// holds the reader lock, since ReaderWriterLock would then wait on itself until _timeout,
        /// and none of its callers do so.
        /// </summary>
        private void UsingWriterLock(Action action)
        {
            try
            {
                this._cacheLock.AcquireWriterLock(this._timeout);
                action();
            }
            finally
            {
                this._cacheLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Replaces by ID: an existing entry and its email rows are removed, then the new object,
        /// stamped with timeStamp, is added along with its emails. Membership rows are keyed by ID
        /// and are left in place. Every caller already holds the writer lock.
        /// </summary>
        private void AddPersonToCache(Person person, DateTime timeStamp)
        {
            if (_cacheDisabled)
            {
                return;
            }

            int findIndex = this.personCache.FindIndex<string>(PersonSortCriteria.ID, _compareP_ID, person.ID);
            if (findIndex != MultipleIndexedList<Person>.NotFound)
            {
                // remove it
                Person existingPerson = this.personCache.GetObject(PersonSortCriteria.ID, findIndex);


                RemoveEmailsForPerson(existingPerson.ID);

                personCache.Remove(existingPerson);
            }
            // add it
            person.dtCreated = timeStamp;
            this.personCache.Add(person);
            AddPersonEmailsToCache(person, timeStamp);
        }

        /// <summary>
        /// Uses the same replace-by-ID step as for persons but has no related rows to rebuild; the
        /// group's membership rows stay, keyed by its ID.
        /// </summary>
        private void AddGroupToCache(Group group, DateTime timeStamp)
        {
            if (_cacheDisabled)
            {
                return;
            }

            int findIndex = this.groupCache.FindIndex<string>(GroupSortCriteria.ID, _compareG_ID, group.ID);
            if (findIndex != MultipleIndexedList<Group>.NotFound)
            {
                // remove it
                Group existingGroup = this.groupCache.GetObject(GroupSortCriteria.ID, findIndex);
                this.groupCache.Remove(existingGroup);
            }
            // add it
            group.dtCreated = timeStamp;
            this.groupCache.Add(group);
        }

        /// <summary>
        /// Rebuilds the person's email rows: one for Mail, then one for each proxy address that
        /// differs from Mail ignoring case. For example, Mail M with proxies m (the same letters in
        /// another case) and P gives rows for M and P. Proxies are not de-duplicated among
        /// themselves, so a repeated proxy gives two rows, and GetUsersByEmail returns that person
        /// twice.
        /// </summary>
        private void AddPersonEmailsToCache(Person person, DateTime timeStamp)
        {
            if (_cacheDisabled)
            {
                return;
            }

            RemoveEmailsForPerson(person.ID);

            person.dtCreated = timeStamp;
            personEmailCache.Add(new PersonEmailRelation(person.ID, person.Mail));

            foreach (String sEmail in person.ProxyEmails)
            {
                if (String.Equals(sEmail, person.Mail, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                personEmailCache.Add(new PersonEmailRelation(person.ID, sEmail));
            }
        }

        /// <summary>
        /// Removes every email row whose PersonID matches. It copies the matched run out of the
        /// PersonID index first, as RemoveFromPersonGroupCache does; with no matches nothing
        /// changes.
        /// </summary>
        private void RemoveEmailsForPerson(string personID)
        {
            IndexRange findListByPersonID = personEmailCache.FindIndexes<string>(
                                        PersonEmailRelationSortCriteria.PersonID,
                                        _comparePER_PersonID,
                                        personID
                                    );

            if (findListByPersonID.Count > 0)
            {
                List<PersonEmailRelation> objects = new List<PersonEmailRelation>();

                for (int i = findListByPersonID.Start; i <= findListByPersonID.End; i++)
                {
                    PersonEmailRelation existingEmailRelation = personEmailCache.GetObject(PersonEmailRelationSortCriteria.PersonID, i);
                    objects.Add(existingEmailRelation);
                }

                foreach (PersonEmailRelation p in objects)
                {
                    personEmailCache.Remove(p);
                }
            }
        }
        #endregion

        #region Auths

        /// <summary>
        /// Passed to the engine unchanged; nothing about the credentials or the result is stored.
        /// </summary>
        public String AuthenticateUser(String sUser, String sPassword)
        {
            return this._engine.AuthenticateUser(sUser, sPassword);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Signals the cleanup thread, waits up to _timeout for it, aborts it if it is still
        /// running, then closes the event and clears the shared instance. The lists are left as
        /// they are. A second call reaches Set on the closed event, which throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            Trace.WriteLine("Stopping cleanup thread...", this.CAT);

            this._evStop.Set();

            try
            {
                // Join returns false when the thread is still busy after the timeout, for instance
                // while it waits on the writer lock during a pass.
                if (!this._thCleanupThread.Join(this._timeout))
                {
                    Trace.WriteLine("Cleanup thread did not finish in timely fashion, aborting...", this.CAT);

                    this._thCleanupThread.Abort();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("ERROR: Exception occured while trying to stop cleanup thread[{0}]", e.Message), this.CAT);
            }

            // Closed only after the join or the abort, once the thread no longer needs to wait on
            // it.
            this._evStop.Close();
            // The next CreateInstance builds a new cache instead of returning this disposed one.
            AdaDirectoryCache._instance = null;

            Trace.WriteLine("Cleanup thread stopped, disposal complete", this.CAT);
        }

        #endregion Disposal
    }
}
