// Stand-in for the commercial control suite that no registry serves: a flat data source that
// groups, filters and aggregates the items it is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Infragistics.Olap.Data;

namespace Infragistics.Olap.FlatData
{
    public enum DimensionType { Measure }

    public enum DimensionsGenerationMode { Property }

    public abstract class Aggregator
    {
        internal abstract object Aggregate(IAggregateable measure, IEnumerable items);
    }

    public abstract class Aggregator<T> : Aggregator
    {
        public abstract IAggregationResult<T, T> Evaluate(IAggregationResult<T, T> oldResult, T value);

        public abstract IAggregationResult<T, T> Evaluate(IAggregationResult<T, T> oldResult, IAggregateable aggregateable, IEnumerable items);

        internal override object Aggregate(IAggregateable measure, IEnumerable items)
        {
            return Evaluate(null, measure, items).Result;
        }
    }

    public class CubeMetadata
    {
        public string DisplayName { get; set; }
        public string DataTypeFullName { get; set; }
        public List<DimensionMetadata> DimensionSettings { get; } = new List<DimensionMetadata>();
    }

    public class DimensionMetadata
    {
        public string SourcePropertyName { get; set; }
        public string DisplayName { get; set; }
        public string DisplayFormat { get; set; }
        public DimensionType DimensionType { get; set; }
        public Aggregator Aggregator { get; set; }
    }

    /// <summary>
    /// Pivots ItemsSource: rows and columns by the first hierarchy of Rows and Columns, each cell
    /// the sum of the Measures property over the counted items under it, or the value of the
    /// newest measure setting's aggregator for it.
    /// </summary>
    public class FlatDataSource : DataSourceBase
    {
        private IEnumerable _itemsSource;
        private List<object> _items = new List<object>();

        public string Measures { get; set; }
        public List<CubeMetadata> CubesSettings { get; } = new List<CubeMetadata>();
        public DimensionsGenerationMode DimensionsGenerationMode { get; set; }
        public Cube Cube { get; private set; }
        public Result Result { get; private set; }

        /// <summary>
        /// Raised when a cube has been built from newly set items, before their first result.
        /// </summary>
        public event EventHandler Initialized;

        public IEnumerable ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                if (_itemsSource is INotifyCollectionChanged oldItems)
                    oldItems.CollectionChanged -= ItemsSource_CollectionChanged;
                _itemsSource = value;
                if (_itemsSource is INotifyCollectionChanged newItems)
                    newItems.CollectionChanged += ItemsSource_CollectionChanged;
                Cube = new Cube(value.GetType().GetInterfaces()
                    .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    .GetGenericArguments()[0]);
                Initialized?.Invoke(this, EventArgs.Empty);
                RefreshGrid();
            }
        }

        public List<int> GetCellItemsIndexes(Cell cell)
        {
            return cell.ItemsIndexes;
        }

        public object GetRecord(int index)
        {
            return _items[index];
        }

        public override void RefreshGrid()
        {
            List<Hierarchy> hierarchies = Rows.Concat(Columns).Concat(Filters).Cast<Hierarchy>().ToList();
            if (_itemsSource != null)
            {
                _items = _itemsSource.Cast<object>().ToList();
                hierarchies.ForEach(hierarchy => hierarchy.Load(_items));
            }
            List<int> counted = Enumerable.Range(0, _items.Count).Where(i => hierarchies.All(h => h.Counts(_items[i]))).ToList();
            List<Func<object, bool>> rows = Axis(Rows, counted);
            List<Func<object, bool>> columns = Axis(Columns, counted);
            var cells = new Cell[rows.Count, columns.Count];
            for (int row = 0; row < rows.Count; row++)
                for (int column = 0; column < columns.Count; column++)
                    cells[row, column] = NewCell(counted.Where(i => rows[row](_items[i]) && columns[column](_items[i])).ToList());
            Result = new Result(cells);
            RaiseResultChanged();
        }

        private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshGrid();
        }

        /// <summary>
        /// The shown members of an axis as item tests: the children that counted items have when
        /// the root is expanded, then the root.
        /// </summary>
        private List<Func<object, bool>> Axis(List<IAreaItemViewModel> area, List<int> counted)
        {
            var members = new List<Func<object, bool>>();
            Hierarchy hierarchy = area.Cast<Hierarchy>().FirstOrDefault();
            if (hierarchy?.Root != null && hierarchy.Root.IsExpanded)
            {
                foreach (HierarchyMember member in hierarchy.Root.Children)
                {
                    if (counted.Any(i => hierarchy.CaptionOf(_items[i]) == member.Caption))
                        members.Add(item => hierarchy.CaptionOf(item) == member.Caption);
                }
            }
            members.Add(item => true);
            return members;
        }

        private Cell NewCell(List<int> indexes)
        {
            if (Cube == null || Measures == null)
                return new Cell(indexes, null, null);
            IAggregateable measure = Cube.Measures[Measures];
            List<object> records = indexes.Select(i => _items[i]).ToList();
            DimensionMetadata setting = CubesSettings.Where(cube => cube.DataTypeFullName == Cube.ItemType.FullName)
                .SelectMany(cube => cube.DimensionSettings)
                .LastOrDefault(d => d.SourcePropertyName == Measures);
            object value = setting == null
                ? records.Sum(record => Convert.ToDecimal(measure.GetValue(record)))
                : setting.Aggregator.Aggregate(measure, records);
            return new Cell(indexes, value, string.Format(setting?.DisplayFormat ?? "{0}", value));
        }
    }
}
