/*
 * Defines the exceptions raised by MultipleIndexedList and IndexRange. IndexRange is an inclusive
 * span of list positions that the range searches return, and it enumerates each index from Start
 * to End.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace BradaTro.Ada.DE.Internal
{
    /// <summary>
    /// Thrown by the MultipleIndexedList constructor when its sort-order type is not an enum; the
    /// message calls the class MultiSort and the argument typeOfEnum.
    /// </summary>
    public class EnumeratorTypeExpectedException : ApplicationException
    {
        public EnumeratorTypeExpectedException()
            : base("The constructor argument 'typeOfEnum' must be an enumerator type which defines the sort orders to be apply to the MultiSort class object")
        {
        }
    }
    public class InsufficientIComparerCountException : ApplicationException
    {
        /// <summary>
        /// Thrown whenever the number of comparers differs from the number of enum members,
        /// including when too many are passed.
        /// </summary>
        public InsufficientIComparerCountException(int count)
            : base("There were not enough IComparer objects passed to the constructor of the MultiSort class. The constructor expected " + count + "IComparer objects")
        {
        }
    }
    /// <summary>
    /// Thrown by MultipleIndexedList when an enum argument is of a different type than the one
    /// given to its constructor, or when its value is at or above the number of lists.
    /// </summary>
    public class InvalidEnumeratorException : ApplicationException
    {
        public InvalidEnumeratorException() : base("Invalid enumerator.") { }
    }
    /// <summary>
    /// Thrown by Find when no element matches the key; TryFind reports the same case by returning
    /// false.
    /// </summary>
    public class MultipleIndexedListObjectNotFoundException : ApplicationException
    {
        public MultipleIndexedListObjectNotFoundException() : base("Object not found in list.") { }
    }

    public class IndexRange: IEnumerable<int>
    {
        int _start;
        int _end;
        internal IndexRange(int start, int end)
        {
            _start = start;
            _end = end;
        }
        public int Start { get { return _start; } }
        public int End { get { return _end; } }
        public int Count
        {
            get
            {
                // Both ends are inclusive, so (2, 4) counts 3. A Start of NotFound (-1) marks the
                // empty range and counts 0.
                if (_start != MultipleIndexedList<int>.NotFound)
                    return _end - _start + 1;
                else
                    return 0;
            }
        }

        #region IEnumerable<int> Members

        /// <summary>
        /// The empty range (-1, -1) yields nothing, as Count reports 0.
        /// </summary>
        public IEnumerator<int> GetEnumerator()
        {
            if (_start == MultipleIndexedList<int>.NotFound)
                yield break;
            for (int i = _start; i <= _end; ++i)
                yield return i;
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
