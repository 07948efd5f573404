/*
 * One record with grouping fields and two decimal amounts. The percentage measure divides Income
 * by ReferenceIncome.
 */
namespace PivotGridTest
{
    public class Person
    {
        public string Gender { get; set; }
        public int AgeGroup { get; set; }
        public string TypeCode { get; set; }
        public decimal Income { get; set; }
        public decimal ReferenceIncome { get; set; }
    }
}
