/*
 * Resolves an e-mail address to a Person from an in-memory copy of the directory. On the first
 * ResolveEmail call, LoadData searches the first child of the global catalog for person and group
 * objects that have a mail value, stores each as a Person with only ID and lowercased Mail, and
 * sorts the list with PersonComparer. Later calls binary-search that list with the same comparer,
 * and the list itself serves as the lock that keeps loading and searching apart. Dispose releases
 * the cached global catalog entry.
 */
using System;
using System.Collections;
using System.DirectoryServices;

namespace BradaTro.Ada.DE
{
	/// <summary>
	/// Orders Person objects by Mail with string.CompareTo, a culture-aware comparison; sorting and
	/// searching both use it, so they agree. Mail must not be null on either side, which LoadData
	/// ensures by storing empty instead.
	/// </summary>
	internal class PersonComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			Person p0 = (Person)x;
			Person p1 = (Person)y;

			return p0.Mail.CompareTo(p1.Mail);
		}
	}

	public class AdaEngineLocal : IAdaEngine, IDisposable
	{
		private const string _cat = "AdaEngineLocal";
		private const SearchScope _searchScope = SearchScope.Subtree;
		/// <summary>
		/// Global catalog entry, created on first use by SearchRoot and disposed in Dispose.
		/// </summary>
		private DirectoryEntry _searchRoot;

		/// <summary>
		/// Cache of Person objects sorted by Mail once loading finishes; an empty list means not
		/// loaded, so a directory with no matching objects is searched again on each call.
		/// </summary>
		private ArrayList _persons = new ArrayList();

		/// <summary>
		/// The only attributes LoadData requests.
		/// </summary>
		private string[] _props = new string[] {"objectGUID", "mail"};

		public AdaEngineLocal()
		{
			System.Diagnostics.Trace.WriteLine( "AdaEngineLocal: constructed", _cat);
		}

		public Person[] GetAccounts(string sStartsWith)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public Person[] GetAccountsByLoginName(string sStartsWith)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public Person[] GetAccountsByEmail(string sStartsWith)
		{
			throw new Exception("The method or operation is not implemented.");
		}

        public Person GetAccountByLoginName(string userName)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public Group[] GetGroups(string sStartsWith)
		{
			throw new Exception("The method or operation is not implemented.");
		}

        public string AuthenticateUser(string sUser, string sPassword)
		{
			throw new Exception("The method or operation is not implemented.");
		}

        public Person[] FindPerson(string sQuery)
		{
			throw new Exception("The method or operation is not implemented.");
		}

        public Person OpenPerson(string sID)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public Group[] GetGroupsOfUser(Person person)
		{
			throw new Exception("The method or operation is not implemented.");
		}

        public Group[] FindGroup(string sQuery)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public Group OpenGroup(string sID)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public Person[] GetGroupMembers(Group group)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public Person[] ResolveEmail(string sEmail)
		{
			// Holds at most one match and is converted to an array at the end, so not found gives
			// an empty array.
			ArrayList result = new ArrayList();
			System.Diagnostics.Trace.WriteLine("ResolveEmail: " + sEmail, _cat);

			// This check runs outside the lock; LoadData repeats it under the lock so concurrent
			// first calls load only once.
			if(_persons.Count == 0)
			{
				System.Diagnostics.Trace.WriteLine("ResolveEmail: first time call, loading data...", _cat);
				LoadData();
			}

			int index = -1;
			try
			{
				Person tmp = new Person();
				// Lowercased as the stored mail is.
				tmp.Mail = sEmail.ToLower();
				// BinarySearch depends on the sort done in LoadData with the same comparer, so it
				// waits under the lock for a load still running. With duplicate addresses, only one
				// of them is returned.
				lock(_persons)
				{
					index = _persons.BinarySearch(tmp,new PersonComparer());
				}
			}
			catch(Exception ex)
			{
				// A failure here, such as a null sEmail failing in ToLower, is only traced; index
				// stays -1 and an empty array is returned.
				System.Diagnostics.Trace.WriteLine(ex, _cat);
			}
			if(index >= 0)
			{
				System.Diagnostics.Trace.WriteLine("ResolveEmail: data found", _cat);
				result.Add(_persons[index]);
			}
			else
			{
				System.Diagnostics.Trace.WriteLine("ResolveEmail: data not found", _cat);
			}
			return (Person[])result.ToArray(typeof(Person));
		}

        public Person ResolveUser(string sUserName)
		{
			throw new Exception("The method or operation is not implemented.");
		}

        public Group ResolveGroup(string sGroupName)
		{
			throw new Exception("The method or operation is not implemented.");
		}

        public bool IsUserInGroup(string sUserID, string sGroupID, bool suppressException = true)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public IdentityType GetIdentityType(string sEmail)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		private DirectoryEntry SearchRoot
		{
			get
			{
				if (_searchRoot == null)
				{
					_searchRoot = GetGCRoot();
				}

				return _searchRoot;
			}
		}

		/// <summary>
		/// Binds "GC:" and returns its first child, the root that LoadData searches under. Failures
		/// are wrapped in ApplicationException.
		/// </summary>
		private DirectoryEntry GetGCRoot()
		{
			try
			{
				System.Diagnostics.Trace.WriteLine("GetGCRoot", _cat);
				using (DirectoryEntry gc = new DirectoryEntry("GC:"))
				{
					IEnumerator ie = gc.Children.GetEnumerator();
					ie.MoveNext();
					DirectoryEntry result = (DirectoryEntry) ie.Current;
					return result;
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("GetGCRoot. Error: " + ex.Message, _cat);
				throw new ApplicationException("cannot retrieve GC root", ex);
			}
			
		}

		/// <summary>
		/// Fills and sorts _persons under its lock, doing nothing if another caller filled it
		/// first. Each hit becomes a Person with the objectGUID hex string and the first mail value
		/// lowercased, matching the lowercased probe in ResolveEmail.
		/// </summary>
		private void LoadData()
		{
			try
			{
				lock(_persons)
				{
					if(_persons.Count == 0)
					{
						System.Diagnostics.Trace.WriteLine("LoadData: lock acquired", _cat);
						try
						{
							// The filter keeps person and group objects with any mail value;
							// groups with an address are stored as Person too.
							DirectorySearcher searcher =
									new DirectorySearcher(
									SearchRoot,
									"(&((|(objectClass=person)(objectClass=group)))(mail=*))",
									_props,
									SearchScope.Subtree);
								
							// Pages of 100 let the search return more entries than the server's
							// size limit.
							searcher.PageSize = 100;							
							
						
							using (searcher)
							using (SearchResultCollection res = searcher.FindAll())
							{

								Person p;
								foreach (SearchResult sr in res)
								{
									p = new Person();

									p.ID = Utils.ConvertHexToString((byte[]) sr.Properties["objectGUID"][0]);
									
									if(sr.Properties["mail"]!=null&&sr.Properties["mail"].Count > 0)
									{
										p.Mail = sr.Properties["mail"][0].ToString().ToLower();
									}
									else
									{
										p.Mail = string.Empty;
									}
									
									_persons.Add(p);
								}
							}
						}
						catch(Exception ex)
						{
							System.Diagnostics.Trace.WriteLine(string.Format("ERROR: LoadData: failed to fill data[{0}]", ex.Message), _cat);
							// A partial, unsorted list is dropped, so the next call loads again.
							_persons.Clear();
							throw;
						}

						System.Diagnostics.Trace.WriteLine(string.Format("LoadData: num entries[{0}], sorting data...", _persons.Count), _cat);

						// Sorting once, after every hit is added, is what makes the BinarySearch
						// in ResolveEmail valid.
						_persons.Sort(new PersonComparer());
					}
				}
			}
			catch(Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(string.Format("ERROR: LoadData: failed to load data from directory[{0}]", ex.Message), _cat);
				throw;
			}
		}

        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> ExecuteFilter(string filter, string[] propertiesToReturn)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Releases the search root only if SearchRoot ever created it; the cached list is left as
        /// is.
        /// </summary>
        public void Dispose()
        {
            if (_searchRoot != null)
            {
                _searchRoot.Dispose();
            }
            System.Diagnostics.Trace.WriteLine("AdaEngineLocal: disposed", _cat);
        }
    }
}
