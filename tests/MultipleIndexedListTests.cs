/*
 * Tests a list that keeps one sorted order per value of a sort-criteria enum, each order with its
 * own comparer, using memberships sorted by person and by group. The tests cover stable order for
 * equal keys, lookups in the active or a named order, misses, removal from every order, and
 * constructor and enum checks. The last test checks group equality in a set.
 */
using System.Collections.Generic;
using System.Linq;
using BradaTro.Ada.DE;
using BradaTro.Ada.DE.Internal;
using Xunit;

namespace Security.Tests
{
    public class MultipleIndexedListTests
    {
        static MultipleIndexedList<PersonGroupMembership> Memberships()
        {
            // The constructor takes the enum type and one comparer per order, by person id and by
            // group id.
            return new MultipleIndexedList<PersonGroupMembership>(typeof(PersonGroupMembershipSortCriteria),
                new ComparePersonGroupMembership_PersonID(), new ComparePersonGroupMembership_GroupID());
        }

        [Fact]
        public void EqualKeysKeepTheirInsertionOrder()
        {
            var list = Memberships();
            foreach (string group in new[] { "g1", "g2", "g3", "g4" })
            {
                list.Add(new PersonGroupMembership("p1", group));
            }

            PersonGroupMembership first;
            // Among four equal keys, the first one found is the first one added. FindMultiple
            // returns all four in insertion order.
            Assert.True(list.TryFind(PersonGroupMembershipSortCriteria.PersonID, new ComparePersonGroupMembership_PersonID(), "p1", out first));
            Assert.Equal("g1", first.GroupID);
            Assert.Equal(new[] { "g1", "g2", "g3", "g4" },
                list.FindMultiple(PersonGroupMembershipSortCriteria.PersonID, new ComparePersonGroupMembership_PersonID(), "p1").Select(m => m.GroupID));
        }

        [Fact]
        public void EachSortOrderFindsItsOwnKey()
        {
            var list = Memberships();
            list.Add(new PersonGroupMembership("p2", "g1"));
            list.Add(new PersonGroupMembership("p1", "g2"));
            list.Add(new PersonGroupMembership("p3", "g1"));

            // The list enumerates by person first, giving p1, p2, p3 whatever the insertion order.
            // Setting ActiveList switches the enumeration to the group order.
            Assert.Equal(new[] { "p1", "p2", "p3" }, list.Select(m => m.PersonID));
            list.ActiveList = PersonGroupMembershipSortCriteria.GroupID;
            Assert.Equal(new[] { "g1", "g1", "g2" }, list.Select(m => m.GroupID));

            var groupComparer = new ComparePersonGroupMembership_GroupID();
            // Searching for G1 finds the g1 entries, so the group comparer ignores case. The range
            // is inclusive: two matches give 0 to 1.
            IndexRange range = list.FindIndexes(groupComparer, "G1");
            Assert.Equal(0, range.Start);
            Assert.Equal(1, range.End);
            Assert.Equal(new[] { "p2", "p3" }, list.FindMultiple(groupComparer, "g1").Select(m => m.PersonID));
            Assert.Equal(2, list.FindIndex(groupComparer, "g2"));
            Assert.Equal("p1", list.Find(PersonGroupMembershipSortCriteria.GroupID, groupComparer, "g2").PersonID);
        }

        [Fact]
        public void MissingKeysAreReportedAsNotFound()
        {
            var list = Memberships();
            list.Add(new PersonGroupMembership("p1", "g1"));
            var comparer = new ComparePersonGroupMembership_PersonID();

            PersonGroupMembership found;
            // A miss gives false and null, NotFound, an empty range and an empty result, while
            // Find throws.
            Assert.False(list.TryFind(comparer, "p0", out found));
            Assert.Null(found);
            Assert.Equal(MultipleIndexedList<PersonGroupMembership>.NotFound, list.FindIndex(comparer, "p9"));
            Assert.Equal(0, list.FindIndexes(comparer, "p9").Count);
            Assert.Empty(list.FindMultiple(comparer, "p9"));
            Assert.Throws<MultipleIndexedListObjectNotFoundException>(() => list.Find(comparer, "p9"));
        }

        [Fact]
        public void RemoveTakesTheElementOutOfEveryList()
        {
            var list = Memberships();
            list.Add(new PersonGroupMembership("p1", "g1"));
            list.Add(new PersonGroupMembership("p1", "g2"));
            list.Add(new PersonGroupMembership("p2", "g1"));

            // A new but equal instance is removed, so removal goes by equality and not by
            // reference. The element leaves both orders.
            list.Remove(new PersonGroupMembership("p1", "g1"));

            Assert.Equal(2, list.Count);
            Assert.Equal(new[] { "g2" }, list.FindMultiple(new ComparePersonGroupMembership_PersonID(), "p1").Select(m => m.GroupID));
            Assert.Equal(new[] { "p2" },
                list.FindMultiple(PersonGroupMembershipSortCriteria.GroupID, new ComparePersonGroupMembership_GroupID(), "g1").Select(m => m.PersonID));
        }

        [Fact]
        public void ConstructorRejectsAComparerCountThatDoesNotFitTheSortOrders()
        {
            // One comparer is too few for PersonSortCriteria, and a type that is not an enum gets
            // its own exception.
            Assert.Throws<InsufficientIComparerCountException>(() =>
                new MultipleIndexedList<Person>(typeof(PersonSortCriteria), new ComparePerson_ID()));
            Assert.Throws<EnumeratorTypeExpectedException>(() =>
                new MultipleIndexedList<Person>(typeof(string), new ComparePerson_ID()));
        }

        [Fact]
        public void ASortOrderOfAnotherEnumIsRejected()
        {
            var list = Memberships();
            // ActiveList accepts only values of the enum given at construction.
            Assert.Throws<InvalidEnumeratorException>(() => list.ActiveList = PersonSortCriteria.Mail);
        }

        [Fact]
        public void GroupsLoadedSeparatelyWithTheSameIdAreOneGroupInASet()
        {
            // ABC and abc with the same token count as one group, and a different token makes a
            // second. Equality therefore uses the id without case together with the token.
            var groups = new HashSet<Group>
            {
                new Group { ID = "ABC", PrimaryGroupToken = 5 },
                new Group { ID = "abc", PrimaryGroupToken = 5 },
                new Group { ID = "abc", PrimaryGroupToken = 6 },
            };

            Assert.Equal(2, groups.Count);
        }
    }
}
