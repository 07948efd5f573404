/*
 * Turns a cell's records into one decimal ratio: the sum of the measure it is attached to, divided
 * by a base measure read from the records. The base measure is looked up by name when the flat
 * data source raises Initialized, and the item-based Evaluate relies on that lookup. The
 * single-value overload throws.
 */
using Infragistics.Olap.FlatData;
using System.Collections;
using Infragistics.Olap;
using System;

namespace PivotGridTest
{
    public class PctTotalAggregator : Aggregator<decimal>
    {
        private FlatDataSource _flatDataSource;
        private IAggregateable _baseMeasure;
        private string BaseMeasureName;

        public PctTotalAggregator(FlatDataSource flatDataSource, string baseMeasureName)
        {
            this.BaseMeasureName = baseMeasureName;
            this._flatDataSource = flatDataSource;
            _flatDataSource.Initialized += DataSource_Initialized;
        }

        private void DataSource_Initialized(object sender, EventArgs e)
        {
            _baseMeasure = (IAggregateable)_flatDataSource.Cube.Measures[BaseMeasureName];
        }


        public override IAggregationResult<decimal, decimal> Evaluate(IAggregationResult<decimal, decimal> oldResult, decimal value)
        {
            throw new NotSupportedException();
        }

        public override IAggregationResult<decimal, decimal> Evaluate(IAggregationResult<decimal, decimal> oldResult, IAggregateable aggregateable, IEnumerable items)
        {
            double numerator = 0.0;
            double denominator = 0.0;
            foreach (var record in items)
            {
                numerator += Convert.ToDouble(aggregateable.GetValue(record));
                // Overwritten on each record, so it holds the last record's base value. For
                // example, incomes 100 and 112 with ReferenceIncome 5000 give 212 / 5000 = 0.0424.
                denominator = Convert.ToDouble(_baseMeasure.GetValue(record));
            }
            // A zero denominator, including an empty set of items, gives 0.
            decimal value = (denominator == 0.0) ? 0m : (decimal)(numerator / denominator);
            return new SingleResult<decimal>(value);
        }
    }
}
