/*
 * Drives a flat data source, parsed from XAML attributes, over a people collection and checks its
 * computed cells and the filter helper's Data. xUnit builds a new instance for each test, so each
 * one starts with a fresh collection, source and helper. The source starts collapsed, so its
 * result is one grand-total cell until Expand or HierarchyChanged opens the Gender and AgeGroup
 * roots. After each FilterOption change, the test calls RefreshGrid before it checks anything.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Xaml;
using Infragistics.Olap;
using Infragistics.Olap.FlatData;
using Xunit;

namespace PivotGridTest.Tests
{
    /// <summary>
    /// Drives a data source declared as the windows declare theirs, through the filter helper as
    /// FlatDataExample wires it.
    /// </summary>
    public class PivotTests
    {
        private readonly ObservableCollection<Person> _people = new ObservableCollection<Person>(Data.GetPeople());
        private readonly FlatDataSource _source = Declare();
        private readonly XAMPivotFilterHelper<Person> _helper;

        /// <summary>
        /// OnResultChanged is added after ItemsSource is set, so it does not receive the refresh
        /// that setter runs; asserts on Data come after a later refresh.
        /// </summary>
        public PivotTests()
        {
            _helper = new XAMPivotFilterHelper<Person> { FlatDataSource = _source };
            _source.ItemsSource = _people;
            _source.ResultChanged += _helper.OnResultChanged;
        }

        /// <summary>
        /// The converter takes the text inside the first brackets, so "[Gender].[Gender]" becomes
        /// one hierarchy over the Gender property; it has no members until ItemsSource is set and
        /// RefreshGrid loads them.
        /// </summary>
        private static FlatDataSource Declare()
        {
            return (FlatDataSource)XamlServices.Parse(
                "<FlatDataSource xmlns='http://schemas.infragistics.com/olap' Rows='[Gender].[Gender]' " +
                "Columns='[AgeGroup].[AgeGroup]' Filters='[TypeCode].[TypeCode]' Measures='Income' />");
        }

        /// <summary>
        /// As the windows' ExpandDimensions does it.
        /// </summary>
        private static void Expand(XAMPivotFilterHelper<Person> helper)
        {
            // Deferring and then releasing computes the result once, on the switch back to false,
            // after both roots are expanded; an axis lists member rows only when its root is
            // expanded.
            helper.FlatDataSource.DeferredLayoutUpdate = true;
            foreach (string caption in new[] { "Gender", "AgeGroup" })
                foreach (IFilterMember root in helper.GetFilterViewModel(caption).FilterMembers)
                    helper.ExpandHierarchy(root, true);
            helper.FlatDataSource.DeferredLayoutUpdate = false;
        }

        private static decimal[][] Values(FlatDataSource source)
        {
            var cells = source.Result.Cells;
            return Enumerable.Range(0, cells.GetLength(0))
                .Select(row => Enumerable.Range(0, cells.GetLength(1)).Select(column => (decimal)cells[row, column].Value).ToArray())
                .ToArray();
        }

        [Fact]
        public void ExpandingShowsIncomeByGenderAndAgeGroupWithTotalsLast()
        {
            // Before expansion, each axis holds only its total, so the whole result is the Income
            // sum over every item.
            Assert.Equal(new[] { new[] { 874m } }, Values(_source));

            // After expansion, each axis lists its members in sorted order and then the total; the
            // F row shows 0 under age 4 because M items create that column.
            Expand(_helper);

            // Rows F, M, total; columns ages 2, 3, 4, 5, total.
            Assert.Equal(new[]
            {
                new[] { 130m, 207m, 0m, 100m, 437m },
                new[] { 0m, 242m, 100m, 95m, 437m },
                new[] { 130m, 449m, 100m, 195m, 874m },
            }, Values(_source));
            Assert.Equal(8, _helper.Data.Count);
        }

        [Fact]
        public void GenderFilterKeepsOnlyTheChosenGenderAndAllRestoresEveryone()
        {
            Expand(_helper);

            _helper.FilterOption("Gender", "All", false);
            _helper.FilterOption("Gender", "F", true);
            _source.RefreshGrid();

            Assert.Equal(_people.Where(p => p.Gender == "F"), _helper.Data);
            // M drops out of the rows because an axis lists only members that some counted item
            // has, which leaves F and the total.
            Assert.Equal(2, _source.Result.Cells.GetLength(0));

            _helper.FilterOption("Gender", "All", false);
            _helper.FilterOption("Gender", "All", true);
            _source.RefreshGrid();

            Assert.Equal(_people, _helper.Data);
        }

        [Fact]
        public void TypeCodeFilterCanLeaveNobodyAndAnUnknownTagChangesNothing()
        {
            // There is no Expand here: filters decide which items count, not which members are
            // shown.
            _helper.FilterOption("Gender", "All", false);
            _helper.FilterOption("Gender", "F", true);
            _helper.FilterOption("TypeCode", "All", false);
            _helper.FilterOption("TypeCode", "E", true);
            _source.RefreshGrid();
            Assert.Equal(_people.Where(p => p.Gender == "F" && p.TypeCode == "E"), _helper.Data);

            _helper.FilterOption("Gender", "All", false);
            _helper.FilterOption("Gender", "M", true);
            _source.RefreshGrid();
            Assert.Empty(_helper.Data);

            // Region is not a row, column or filter hierarchy of this source, so the empty Data
            // must stay empty.
            _helper.FilterOption("Region", "All", true);
            _source.RefreshGrid();
            Assert.Empty(_helper.Data);
        }

        [Fact]
        public void HierarchyChangedExpandsBothAxesOnce()
        {
            _source.ResultChanged += _helper.HierarchyChanged;

            _source.RefreshGrid();

            // Three rows and five columns show that both roots were opened after the single
            // RefreshGrid, even though the expansion mode is still UseFilterAndDropSettings.
            Assert.Equal(3, _source.Result.Cells.GetLength(0));
            Assert.Equal(5, _source.Result.Cells.GetLength(1));
            Assert.Equal(HierarchyExpansionMode.UseFilterAndDropSettings, _source.HierarchyExpansionMode);

            // Collapsing both roots and refreshing brings back the single total, so
            // HierarchyChanged did not expand them again on that later ResultChanged.
            foreach (string caption in new[] { "Gender", "AgeGroup" })
                _helper.ExpandHierarchy(_helper.GetFilterViewModel(caption).FilterMembers.Single(), false);
            _source.RefreshGrid();

            Assert.Equal(new[] { new[] { 874m } }, Values(_source));
        }

        [Fact]
        public void RefillingTheItemsInPlaceRecomputesWithTheirMembersStillExpanded()
        {
            Expand(_helper);
            Person[] women = _people.Where(p => p.Gender == "F").ToArray();

            // Each Clear and Add raises CollectionChanged, which refreshes the result. Clear
            // empties the root's children, so F returns as a new selected member, while the root
            // keeps its expanded state.
            _people.Clear();
            foreach (Person woman in women)
                _people.Add(woman);

            Assert.Equal(women, _helper.Data);
            IFilterMember root = _helper.GetFilterViewModel("Gender").FilterMembers.Single();
            Assert.Equal(new[] { "F" }, root.FilterMembers.Select(m => m.Caption));
            // No woman has age 4, so that column disappears, and the F row reads ages 2, 3, 5,
            // then the total: 130, 207, 100, 437.
            Assert.Equal(new[] { 130m, 207m, 100m, 437m }, Values(_source)[0]);
        }

        [Fact]
        public void PercentageSourceDividesSummedIncomeByTheLastReferenceIncome()
        {
            // This source has an Income setting on the Person cube, matched by the type's full
            // name, so cell values come from that setting's aggregator instead of the plain sum.
            FlatDataSource pct = Declare();
            var cube = new CubeMetadata { DisplayName = "People", DataTypeFullName = typeof(Person).FullName };
            pct.CubesSettings.Add(cube);
            cube.DimensionSettings.Add(new DimensionMetadata
            {
                SourcePropertyName = "Income",
                DisplayName = "Inc. Pct Total",
                DisplayFormat = "{0:00.##%}",
                DimensionType = DimensionType.Measure,
                Aggregator = new PctTotalAggregator(pct, "ReferenceIncome")
            });
            pct.ItemsSource = _people;
            Expand(new XAMPivotFilterHelper<Person> { FlatDataSource = pct });

            // Row M, column age 3: incomes 112 and 130 over 5000.
            Assert.Equal(0.0484m, pct.Result.Cells[1, 1].Value);
            // The percent format multiplies by 100 and pads to two integer digits, so 0.0484
            // becomes 04.84%.
            Assert.Equal("04.84%", pct.Result.Cells[1, 1].FormattedValue);
            // Row F, column age 4: nobody.
            Assert.Equal(0m, pct.Result.Cells[0, 2].Value);
        }
    }
}
