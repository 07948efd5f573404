/*
 * Supplies the fixed sample records that the window filters and feeds to the pivot grid. GetPeople
 * builds a fresh list on every call, so callers can filter the result without changing any shared
 * data.
 */
using System.Collections.Generic;
using System.Linq;

namespace PivotGridTest
{
    public class Data
    {
        public static IQueryable<Person> GetPeople()
        {
            // Eight people, four per gender, and every ReferenceIncome is 5000. Gender "F" has no
            // type code "C" and gender "M" has no type code "E", so some gender and type-code
            // pairs match nobody.
            var people = new List<Person>
            {
                new Person { Gender="M", TypeCode="A", AgeGroup = 4, Income = 100M, ReferenceIncome = 5000M},
                new Person { Gender="M", TypeCode="B", AgeGroup = 3, Income = 112M, ReferenceIncome = 5000M},
                new Person { Gender="M", TypeCode="C", AgeGroup = 5, Income = 95M, ReferenceIncome = 5000M},
                new Person { Gender="M", TypeCode="D", AgeGroup = 3, Income = 130M, ReferenceIncome = 5000M},

                new Person { Gender="F", TypeCode="A", AgeGroup = 5, Income = 100M, ReferenceIncome = 5000M},
                new Person { Gender="F", TypeCode="B", AgeGroup = 3, Income = 112M, ReferenceIncome = 5000M},
                new Person { Gender="F", TypeCode="D", AgeGroup = 3, Income = 95M, ReferenceIncome = 5000M},
                new Person { Gender="F", TypeCode="E", AgeGroup = 2, Income = 130M, ReferenceIncome = 5000M}
            };
            // A queryable over an in-memory list, so later Where clauses run as ordinary LINQ to
            // Objects when the result is enumerated.
            return people.AsQueryable();
        }
    }
}
