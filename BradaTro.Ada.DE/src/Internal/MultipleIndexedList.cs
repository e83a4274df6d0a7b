/*
 * Holds one set of elements in several lists, each kept sorted by its own comparer, so elements
 * can be found by binary search on any of several keys. An enum type given to the constructor
 * names the orders, and each member's numeric value indexes the list and comparer arrays. Add and
 * Remove update every list. Searches, indexing and enumeration read either the order named by an
 * Enum argument or the active order set through ActiveList, which starts at index 0. Searches take
 * either a whole element, compared with the list's IComparer, or a key compared through an
 * ITypeComparer.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace BradaTro.Ada.DE.Internal
{
    public class MultipleIndexedList<T> : IEnumerable<T>
    {
        /// <summary>
        /// Lets a search use a key of another type, such as a string ID, instead of a whole T. Its
        /// result must order elements exactly as the list's own comparer does, or the binary search
        /// can step past matches.
        /// </summary>
        public interface ITypeComparer<ComparisonType>
        {
            int Compare(T t, ComparisonType ct);
        }
        /// <summary>
        /// One list per enum member; all hold the same elements, only in different orders.
        /// </summary>
        private List<T>[] _list;
        /// <summary>
        /// Comparer i decides the order of list i.
        /// </summary>
        private IComparer<T>[] _comparers;
        
        /// <summary>
        /// Returned by the index searches when nothing matches, and used by IndexRange as the
        /// marker of an empty range.
        /// </summary>
        public static int NotFound = -1;

        Type _enumeratorType;

        /// <summary>
        /// Index of the list used by the indexer, by enumeration and by the overloads without an
        /// Enum argument; it is 0 until ActiveList is set.
        /// </summary>
        int _activeListIndex;

        /// <summary>
        /// Initializes a new instance of the MultipleIndexedList class which contains elements of type <typeparamref name="T"/>
        /// and are sorted with respect to the objects passed as comparers.
        /// </summary>
        /// <param name="comparers">The comparers which contain the logic on how to sort the enumerators returned by <paramref name="sortOrderEnumerator"/></param>
        /// <remarks>Provide a comparer for each sort order returned by  <paramref name="sortOrderEnumerator"/>. If an insufficient number of comparers are provided
        /// an instance of <see cref="InsufficientIComparerCountException"/> is thrown.
        /// </remarks>
        public MultipleIndexedList(Type sortOrderEnumerator, params IComparer<T>[] comparers)
        {
            if (!sortOrderEnumerator.IsEnum)
                throw new EnumeratorTypeExpectedException();
            _enumeratorType = sortOrderEnumerator;
            // Comparer i sorts the list reached by the enum member with numeric value i, so
            // comparers must be passed in the order of the enum's values. A count that differs in
            // either direction throws.
            int count = Enum.GetValues(sortOrderEnumerator).Length;
            if (count != comparers.Length)
                throw new InsufficientIComparerCountException(count);

            _list = new List<T>[count];
            _comparers = new IComparer<T>[count];

            // The comparers are copied into a private array, so later changes to the caller's
            // array do not reorder anything here.
            for (int i = 0; i < count; ++i)
            {
                _list[i] = new List<T>();
                _comparers[i] = comparers[i];
            }
        }

        /// <summary>
        /// Inserts into every list at the place its comparer dictates, after any elements that
        /// already compare equal, so equal elements keep insertion order. For example, adding c to
        /// [a, c, c, d] finds some c, moves to the last one at index 2 and inserts at 3. Adding b
        /// finds no match and inserts at the returned position 1.
        /// </summary>
        public void Add(T obj)
        {
            for (int i = 0; i < _list.Length; ++i)
            {
                int pos;
                if (BSearch(_list[i], _comparers[i], obj, out pos))
                    _list[i].Insert(FindLastOf(_list[i], _comparers[i], pos) + 1, obj);
                else
                    _list[i].Insert(pos, obj);
            }
        }

        /// <summary>
        /// Reads by position in the order named by e; an out-of-range index throws from List.
        /// </summary>
        public T GetObject(Enum e, int index)
        {
            return GetObject(ValidateEnumerator(e), index);
        }

        /// <summary>
        /// Matching is by comparer, not by reference. Returns the first position in the active list
        /// whose element compares equal to obj, or NotFound.
        /// </summary>
        public int FindIndex(T obj)
        {
            return FindIndex(_activeListIndex, obj);
        }
        public int FindIndex(Enum e, T obj)
        {
            return FindIndex(ValidateEnumerator(e), obj);
        }
        public int FindLastIndex(T obj)
        {
            return FindLastIndex(_activeListIndex, obj);
        }
        public int FindLastIndex(Enum e, T obj)
        {
            return FindLastIndex(ValidateEnumerator(e), obj);
        }

        /// <summary>
        /// Key-based counterpart of FindIndex: returns the first position in the active list whose
        /// element the ITypeComparer finds equal to ct, or NotFound.
        /// </summary>
        public int FindIndex<ComparisonType>(ITypeComparer<ComparisonType> mlc, ComparisonType ct)
        {
            return FindIndex<ComparisonType>(_activeListIndex, mlc, ct);
        }
        public int FindIndex<ComparisonType>(Enum e, ITypeComparer<ComparisonType> mlc, ComparisonType ct)
        {
            return FindIndex<ComparisonType>(ValidateEnumerator(e), mlc, ct);
        }
        public int FindLastIndex<ComparisonType>(ITypeComparer<ComparisonType> mlc, ComparisonType ct)
        {
            return FindLastIndex<ComparisonType>(_activeListIndex, mlc, ct);
        }
        public int FindLastIndex<ComparisonType>(Enum e, ITypeComparer<ComparisonType> mlc, ComparisonType ct)
        {
            return FindLastIndex<ComparisonType>(ValidateEnumerator(e), mlc, ct);
        }

        /// <summary>
        /// Returns the first matching element of the active list and throws
        /// MultipleIndexedListObjectNotFoundException when there is none. TryFind returns false and
        /// default(T) instead.
        /// </summary>
        public T Find<ComparisonType>(ITypeComparer<ComparisonType> mlc, ComparisonType ct)
        {
            return Find<ComparisonType>(_activeListIndex, mlc, ct);
        }
        public T Find<ComparisonType>(Enum e, ITypeComparer<ComparisonType> mlc, ComparisonType ct)
        {
            return Find<ComparisonType>(ValidateEnumerator(e), mlc, ct);
        }
        public bool TryFind<ComparisonType>(ITypeComparer<ComparisonType> mlc, ComparisonType ct, out T obj)
        {
            return TryFind<ComparisonType>(_activeListIndex, mlc, ct, out obj);
        }
        public bool TryFind<ComparisonType>(Enum e, ITypeComparer<ComparisonType> mlc, ComparisonType ct, out T obj)
        {
            return TryFind<ComparisonType>(ValidateEnumerator(e), mlc, ct, out obj);
        }

        /// <summary>
        /// Returns the inclusive span of all elements comparing equal to obj, or the empty range
        /// (NotFound, NotFound).
        /// </summary>
        public IndexRange FindIndexes(T obj)
        {
            return FindIndexes(_activeListIndex, obj);
        }
        public IndexRange FindIndexes(Enum e, T obj)
        {
            return FindIndexes(ValidateEnumerator(e), obj);
        }

        public IndexRange FindIndexes<ComparisonType>(ITypeComparer<ComparisonType> mlc, ComparisonType ct)
        {
            return FindIndexes<ComparisonType>(_activeListIndex, mlc, ct);
        }
        public IndexRange FindIndexes<ComparisonType>(Enum e, ITypeComparer<ComparisonType> mlc, ComparisonType ct)
        {
            return FindIndexes<ComparisonType>(ValidateEnumerator(e), mlc, ct);
        }

        /// <summary>
        /// Copies every match into a new array in list order; no match gives an empty array, never
        /// null.
        /// </summary>
        public T[] FindMultiple<ComparisonType>(ITypeComparer<ComparisonType> mlc, ComparisonType ct)
        {
            return GetObjects(_activeListIndex, FindIndexes<ComparisonType>(_activeListIndex, mlc, ct));
        }

        public T[] FindMultiple(Enum e, T obj)
        {
            int eValue = ValidateEnumerator(e);
            return GetObjects(eValue, FindIndexes(eValue, obj));
        }

        public T[] FindMultiple(T obj)
        {
            return GetObjects(_activeListIndex, FindIndexes(obj));
        }

        public T[] FindMultiple<ComparisonType>(Enum e, ITypeComparer<ComparisonType> mlc, ComparisonType ct)
        {
            int eValue = ValidateEnumerator(e);
            return GetObjects(eValue, FindIndexes(eValue, mlc, ct));
        }

        /// <summary>
        /// Reads only the active list, so the same index names a different element after ActiveList
        /// changes.
        /// </summary>
        public T this[int index]
        {
            get { return _list[_activeListIndex][index]; }
        }

        /// <summary>
        /// Removal uses List.Remove, which tests equality with T's default equality comparer rather
        /// than the sort comparers. It takes only the first such element from each list.
        /// </summary>
        public void Remove(T obj)
        {
            int i = _list.Length;
            while (i-- > 0)
            {
                _list[i].Remove(obj);
            }
        }

        public void Clear()
        {
            for (int i = 0; i < _list.Length; ++i)
                _list[i].Clear();
        }
        /// <summary>
        /// One capacity is applied to all lists; the getter reports the first list's.
        /// </summary>
        public int Capacity
        {
            get { return _list[0].Capacity; }
            set
            {
                for (int i = 0; i < _list.Length; i++)
                    _list[i].Capacity = value;
            }
        }
        /// <summary>
        /// Every list holds the same elements, so the first list's count stands for all of them.
        /// </summary>
        public int Count
        {
            get
            {
                return _list[0].Count;
            }
        }
        /// <summary>
        /// Write-only. Selects which order the indexer, enumeration and the Enum-less overloads
        /// use; the value is checked by ValidateEnumerator.
        /// </summary>
        public Enum ActiveList
        {
            set
            {
                _activeListIndex = ValidateEnumerator(value);
            }
        }

        /// <summary>
        /// Yields the active list in its sort order. As with any List, changing the collection
        /// during the loop makes the enumeration throw.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            foreach (T t in _list[_activeListIndex])
                yield return t;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #region BinarySearch
        /// <summary>
        /// Returns true with the index of some equal element, not necessarily the first, or false
        /// with position set to low, the index where lt would keep the list sorted. Searching 4 in
        /// [1, 3, 5]: mid 1 gives 3 &lt; 4, so low becomes 2; mid 2 gives 5 &gt; 4, so high becomes
        /// 1; the loop ends and position is 2. An empty list skips the loop and gives 0.
        /// </summary>
        bool BSearch(List<T> list, IComparer<T> c, T lt, out int position)
        {
            int low = 0;
            int high = list.Count - 1;
            int mid;
            int compResult = 0;
            // The compResult variable will hold the latest result from comparing two elements with
            // the specified comparison function. When a match is found (compResult == 0), the binary
            // search is halted, and the index of the matching element is returned.

            // Keep doing steps 1 .. 2, while we have not reached the last iteration.
            while (low <= high)
            {
                // STEP 1: Calculate the middle index, and select that element in the list.
                mid = (low + high) / 2;
                // The list element is the first argument, so a negative result means it sorts
                // before lt and the search moves right.
                compResult = c.Compare(list[mid], lt);

                // STEP 2: Compare this element with "lt" and narrow the search range.
                if (compResult < 0)
                {
                    low = mid + 1;
                    continue;
                }
                else if (compResult > 0)
                {
                    high = mid - 1;
                    continue;
                }
                position = mid;
                return true;
            }
            position = low;
            return false;
        }
        /// <summary>
        /// Same search with a key. The ITypeComparer receives the list element first, so a negative
        /// result must mean the element sorts before the key.
        /// </summary>
        bool BSearch<ComparisonType>(List<T> list, ITypeComparer<ComparisonType> mlc, ComparisonType ct, out int position)
        {
            int low = 0;
            int high = list.Count - 1;
            int mid;
            int compResult = 0;
            // The compResult variable will hold the latest result from comparing two elements with
            // the specified comparison function. When a match is found (compResult == 0), the binary
            // search is halted, and the index of the matching element is returned.

            // Keep doing steps 1 .. 2, while we have not reached the last iteration.
            while (low <= high)
            {
                // STEP 1: Calculate the middle index, and select that element in the list.
                mid = (low + high) / 2;
                compResult = mlc.Compare(list[mid], ct);

                // STEP 2: Compare this element with "ct" and narrow the search range.
                if (compResult < 0)
                {
                    low = mid + 1;
                    continue;
                }
                else if (compResult > 0)
                {
                    high = mid - 1;
                    continue;
                }
                position = mid;
                return true;
            }
            position = low;
            return false;
        }

        int FindLastIndex(int whichList, T obj)
        {
            int pos;
            // BSearch lands on any member of a run of equal elements; FindLastOf then walks right
            // to the end of that run.
            if (BSearch(_list[whichList], _comparers[whichList], obj, out pos))
                return FindLastOf(_list[whichList], _comparers[whichList], pos);
            return NotFound;
        }
        int FindIndex(int whichList, T obj)
        {
            int pos;
            // As in FindLastIndex, but walking left to the start of the run.
            if (BSearch(_list[whichList], _comparers[whichList], obj, out pos))
                return FindFirstOf(_list[whichList], _comparers[whichList], pos);
            return NotFound;
        }
        IndexRange FindIndexes(int whichList, T obj)
        {
            int pos;
            // Both ends of the range grow outward from the single hit that BSearch found.
            if (BSearch(_list[whichList], _comparers[whichList], obj, out pos))
                return new IndexRange(FindFirstOf(_list[whichList], _comparers[whichList], pos), FindLastOf(_list[whichList], _comparers[whichList], pos));
            else
                return new IndexRange(NotFound, NotFound);
        }

        int FindIndex<ComparisonType>(int whichList, ITypeComparer<ComparisonType> mlc, ComparisonType ct)
        {
            int pos;
            if (BSearch<ComparisonType>(_list[whichList], mlc, ct, out pos))
                return FindFirstOf<ComparisonType>(_list[whichList], mlc, ct, pos);
            return NotFound;
        }
        IndexRange FindIndexes<ComparisonType>(int whichList, ITypeComparer<ComparisonType> mlc, ComparisonType ct)
        {
            int pos;
            if (BSearch<ComparisonType>(_list[whichList], mlc, ct, out pos))
                return new IndexRange(FindFirstOf<ComparisonType>(_list[whichList], mlc, ct, pos), FindLastOf<ComparisonType>(_list[whichList], mlc, ct, pos));
            else
                return new IndexRange(NotFound, NotFound);
        }
        int FindLastIndex<ComparisonType>(int whichList, ITypeComparer<ComparisonType> mlc, ComparisonType ct)
        {
                int pos;
                if (BSearch<ComparisonType>(_list[whichList], mlc, ct, out pos))
                    return FindLastOf<ComparisonType>(_list[whichList], mlc, ct, pos);
                return NotFound;
        }
        bool TryFind<ComparisonType>(int whichList, ITypeComparer<ComparisonType> mlc, ComparisonType ct, out T obj)
        {
                int pos;
                // Reports the first element of the matching run, so Find and TryFind agree with
                // FindIndex.
                if (BSearch<ComparisonType>(_list[whichList], mlc, ct, out pos))
                {
                    pos = FindFirstOf<ComparisonType>(_list[whichList], mlc, ct, pos);
                    obj = _list[whichList][pos];
                    return true;
                }
                obj = default(T);
                return false;
        }
        T Find<ComparisonType>(int whichList, ITypeComparer<ComparisonType> mlc, ComparisonType ct)
        {
            T res;
            if (TryFind<ComparisonType>(whichList, mlc, ct, out res))
                return res;
            throw new MultipleIndexedListObjectNotFoundException();
        }

        /// <summary>
        /// Copies range.Start through range.End inclusive. A range of (1, 3) gives three elements,
        /// and an empty range gives a zero-length array.
        /// </summary>
        T[] GetObjects(int whichList, IndexRange range)
        {
            T[] res;
            if (range.Count > 0)
            {
                res = new T[range.Count];
                int i = 0;
                foreach (int iIndex in range)
                    res[i++] = GetObject(whichList, iIndex);
            }
            else
                res = new T[0];
            return res;
        }

        T GetObject(int whichList, int index)
        {
            return _list[whichList][index];
        }

        /// <summary>
        /// Walks left while each element equals its left neighbour under c, which takes time linear
        /// in the length of the run. From index 2 in [a, c, c, c, d]: list[2] equals list[1], so
        /// index becomes 1; list[1] differs from list[0], so 1 is returned.
        /// </summary>
        int FindFirstOf(List<T> list, IComparer<T> c, int index)
        {
            while ((index - 1 >= 0) && (0 == c.Compare(list[index], list[index - 1])))
            {
                --index;
            }
            return index;
        }

        /// <summary>
        /// The key version compares each left neighbour with ct directly rather than with the
        /// current element.
        /// </summary>
        int FindFirstOf<ComparisonType>(List<T> list, ITypeComparer<ComparisonType> mlc, ComparisonType ct, int index)
        {
            while ((index - 1 >= 0) && (0 == mlc.Compare(list[index-1], ct)))
            {
                --index;
            }
            return index;
        }

        /// <summary>
        /// Mirror of FindFirstOf: walks right while the next element compares equal, and stops at
        /// the last index of the run.
        /// </summary>
        int FindLastOf(List<T> list, IComparer<T> c, int index)
        {
            while ((index + 1 < list.Count) && (0 == c.Compare(list[index], list[index + 1])))
            {
                ++index;
            }
            return index;
        }

        int FindLastOf<ComparisonType>(List<T> list, ITypeComparer<ComparisonType> mlc, ComparisonType ct, int index)
        {
            while ((index + 1 < list.Count) && (0 == mlc.Compare(list[index + 1], ct)))
            {
                ++index;
            }
            return index;
        }

        #endregion

        /// <summary>
        /// Accepts only the exact enum type given to the constructor and turns the member into the
        /// integer that indexes the lists. Values at or above the number of lists throw
        /// InvalidEnumeratorException.
        /// </summary>
        int ValidateEnumerator(Enum e)
        {
            if (e.GetType() != _enumeratorType)
                throw new InvalidEnumeratorException();
            // Enum.Parse of the member's own text yields the same member, which Convert.ToInt32
            // turns into its numeric value.
            int enumValue = Convert.ToInt32(Enum.Parse(e.GetType(), e.ToString()));
            if (enumValue >= _list.Length)
                throw new InvalidEnumeratorException();
            return enumValue;
        }
    }

    /// <summary>
    /// Orders people by ID, ignoring case under the invariant culture. Both overloads read the same
    /// field, so element and key searches agree; string.Compare sorts a null ID before any other.
    /// </summary>
    public class ComparePerson_ID : MultipleIndexedList<Person>.ITypeComparer<string>, IComparer<Person>
    {

        public int Compare(Person p1, Person p2)
        {
            return string.Compare(p1.ID, p2.ID, StringComparison.InvariantCultureIgnoreCase);
        }
        public int Compare(Person p, string guid)
        {
            return string.Compare(p.ID, guid, StringComparison.InvariantCultureIgnoreCase);
        }
    }
    /// <summary>
    /// Same scheme keyed on UserName: names that differ only in case compare equal and sit in one
    /// run.
    /// </summary>
    public class ComparePerson_UserName : MultipleIndexedList<Person>.ITypeComparer<string>, IComparer<Person>
    {
        public int Compare(Person p1, Person p2)
        {
            return string.Compare(p1.UserName, p2.UserName, StringComparison.InvariantCultureIgnoreCase);
        }
        public int Compare(Person p, string username)
        {
            return string.Compare(p.UserName, username, StringComparison.InvariantCultureIgnoreCase);
        }
    }
    /// <summary>
    /// Keyed on Mail, the primary address only; ProxyEmails play no part in this order.
    /// </summary>
    public class ComparePerson_Mail : MultipleIndexedList<Person>.ITypeComparer<string>, IComparer<Person>
    {
        public int Compare(Person p1, Person p2)
        {
            return string.Compare(p1.Mail, p2.Mail, StringComparison.InvariantCultureIgnoreCase);
        }
        public int Compare(Person p, string mail)
        {
            return string.Compare(p.Mail, mail, StringComparison.InvariantCultureIgnoreCase);
        }
    }
    /// <summary>
    /// The group comparers follow the same scheme on ID, GroupName and Mail. PrimaryGroupToken is
    /// ignored here even though Group.Equals uses it.
    /// </summary>
    public class CompareGroup_ID : MultipleIndexedList<Group>.ITypeComparer<string>, IComparer<Group>
    {
        public int Compare(Group g1, Group g2)
        {
            return string.Compare(g1.ID, g2.ID, StringComparison.InvariantCultureIgnoreCase);
        }
        public int Compare(Group g, string guid)
        {
            return string.Compare(g.ID, guid, StringComparison.InvariantCultureIgnoreCase);
        }
    }
    public class CompareGroup_GroupName : MultipleIndexedList<Group>.ITypeComparer<string>, IComparer<Group>
    {
        public int Compare(Group g1, Group g2)
        {
            return string.Compare(g1.GroupName, g2.GroupName, StringComparison.InvariantCultureIgnoreCase);
        }
        public int Compare(Group g, string groupname)
        {
            return string.Compare(g.GroupName, groupname, StringComparison.InvariantCultureIgnoreCase);
        }
    }
    public class CompareGroup_Mail : MultipleIndexedList<Group>.ITypeComparer<string>, IComparer<Group>
    {
        public int Compare(Group g1, Group g2)
        {
            return string.Compare(g1.Mail, g2.Mail, StringComparison.InvariantCultureIgnoreCase);
        }
        public int Compare(Group g, string mail)
        {
            return string.Compare(g.Mail, mail, StringComparison.InvariantCultureIgnoreCase);
        }
    }
    /// <summary>
    /// Membership pairs can be sorted by GroupID here or by PersonID below. A run under the first
    /// order holds all pairs for one group; a run under the second holds all pairs for one person.
    /// </summary>
    public class ComparePersonGroupMembership_GroupID : MultipleIndexedList<PersonGroupMembership>.ITypeComparer<string>, IComparer<PersonGroupMembership>
    {
        public int Compare(PersonGroupMembership pg1, PersonGroupMembership pg2)
        {
            return string.Compare(pg1.GroupID, pg2.GroupID, StringComparison.InvariantCultureIgnoreCase);
        }

        public int Compare(PersonGroupMembership pg, string id)
        {
            return string.Compare(pg.GroupID, id, StringComparison.InvariantCultureIgnoreCase);
        }

    }
    public class ComparePersonGroupMembership_PersonID : MultipleIndexedList<PersonGroupMembership>.ITypeComparer<string>, IComparer<PersonGroupMembership>
    {
        public int Compare(PersonGroupMembership pg1, PersonGroupMembership pg2)
        {
            return string.Compare(pg1.PersonID, pg2.PersonID, StringComparison.InvariantCultureIgnoreCase);
        }

        public int Compare(PersonGroupMembership pg, string id)
        {
            return string.Compare(pg.PersonID, id, StringComparison.InvariantCultureIgnoreCase);
        }

    }
    /// <summary>
    /// Orders person-address pairs by Email; together with the PersonID comparer below, the same
    /// pairs can be searched from either side.
    /// </summary>
    public class ComparePersonEmailRelation_Mail : MultipleIndexedList<PersonEmailRelation>.ITypeComparer<string>, IComparer<PersonEmailRelation>
    {
        #region IComparer<PersonEmailRelation> Members

        public int Compare(PersonEmailRelation per1, PersonEmailRelation per2)
        {
            return string.Compare(per1.Email, per2.Email, StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion

        #region ITypeComparer<string> Members

        public int Compare(PersonEmailRelation per, string mail)
        {
            return string.Compare(per.Email, mail, StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion
    }

    public class ComparePersonEmailRelation_PersonID : MultipleIndexedList<PersonEmailRelation>.ITypeComparer<string>, IComparer<PersonEmailRelation>
    {
        #region IComparer<PersonEmailRelation> Members

        public int Compare(PersonEmailRelation per1, PersonEmailRelation per2)
        {
            return string.Compare(per1.PersonID, per2.PersonID, StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion

        #region ITypeComparer<string> Members

        public int Compare(PersonEmailRelation per, string id)
        {
            return string.Compare(per.PersonID, id, StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion
    }
}
