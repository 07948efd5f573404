// Stand-in for the commercial control suite that no registry serves: the hierarchies, members,
// cube and result that a flat data source computes from its items.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Infragistics.Olap.Data
{
    /// <summary>
    /// Turns a hierarchy's unique name, such as "[Gender].[Gender]", into a hierarchy over the item
    /// property of that name.
    /// </summary>
    public class HierarchiesConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return new List<IAreaItemViewModel> { new Hierarchy(((string)value).Split('[', ']')[1]) };
        }
    }

    /// <summary>
    /// A hierarchy over one item property: a root member "All" over one member a distinct value.
    /// </summary>
    internal class Hierarchy : IFilterViewModel, IAreaItemViewModel
    {
        public Hierarchy(string caption)
        {
            Caption = caption;
        }

        public string Caption { get; }

        /// <summary>
        /// Null until the data source has items.
        /// </summary>
        public HierarchyMember Root { get; private set; }

        public IEnumerable<IFilterMember> FilterMembers
        {
            get { return Root == null ? null : new[] { Root }; }
        }

        public event EventHandler LoadFilterMembersCompleted;

        public void RaiseLoadFilterMembersCompleted()
        {
            LoadFilterMembersCompleted?.Invoke(this, EventArgs.Empty);
        }

        public void CommitChanges()
        {
            Root?.Commit();
        }

        public string CaptionOf(object item)
        {
            return Convert.ToString(ValueOf(item), CultureInfo.CurrentCulture);
        }

        private object ValueOf(object item)
        {
            return item.GetType().GetProperty(Caption).GetValue(item);
        }

        /// <summary>
        /// Brings the members up to date with the items; a member whose value stays keeps its state.
        /// </summary>
        public void Load(List<object> items)
        {
            if (Root == null)
                Root = new HierarchyMember(this, "All");
            Root.Children = items.Select(ValueOf).Distinct().OrderBy(value => value)
                .Select(value => Convert.ToString(value, CultureInfo.CurrentCulture))
                .Select(caption => Root.Children.FirstOrDefault(m => m.Caption == caption) ?? new HierarchyMember(this, caption))
                .ToList();
        }

        /// <summary>
        /// True when the item's member was selected at the last commit.
        /// </summary>
        public bool Counts(object item)
        {
            return Root == null || Root.Children.Any(m => m.Caption == CaptionOf(item) && m.Committed);
        }
    }

    internal class HierarchyMember : IFilterMember
    {
        private readonly Hierarchy _hierarchy;
        private bool _isSelected = true;
        private bool _isExpanded;

        public HierarchyMember(Hierarchy hierarchy, string caption)
        {
            _hierarchy = hierarchy;
            Caption = caption;
        }

        public string Caption { get; }
        public bool Committed { get; private set; } = true;
        public List<HierarchyMember> Children { get; set; } = new List<HierarchyMember>();

        public IEnumerable<IFilterMember> FilterMembers
        {
            get { return Children; }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                Children.ForEach(child => child.IsSelected = value);
            }
        }

        /// <summary>
        /// Members are always loaded, so expanding reports the load as complete at once.
        /// </summary>
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
                if (value)
                    _hierarchy.RaiseLoadFilterMembersCompleted();
            }
        }

        public void Commit()
        {
            Committed = _isSelected;
            Children.ForEach(child => child.Commit());
        }

        public void ExpandAll()
        {
            IsExpanded = true;
            Children.ForEach(child => child.ExpandAll());
        }
    }

    /// <summary>
    /// The measures of an item type: one for each numeric property.
    /// </summary>
    public class Cube
    {
        internal Cube(Type itemType)
        {
            ItemType = itemType;
            Measures = itemType.GetProperties()
                .Where(p => Type.GetTypeCode(p.PropertyType) >= TypeCode.SByte && Type.GetTypeCode(p.PropertyType) <= TypeCode.Decimal)
                .ToDictionary(p => p.Name, p => (IAggregateable)new PropertyMeasure(p));
        }

        internal Type ItemType { get; }
        public Dictionary<string, IAggregateable> Measures { get; }

        private class PropertyMeasure : IAggregateable
        {
            private readonly PropertyInfo _property;

            public PropertyMeasure(PropertyInfo property)
            {
                _property = property;
            }

            public object GetValue(object record)
            {
                return _property.GetValue(record);
            }
        }
    }

    public class Result
    {
        internal Result(Cell[,] cells)
        {
            Cells = cells;
        }

        /// <summary>
        /// [row, column]; the last row and the last column are the totals.
        /// </summary>
        public Cell[,] Cells { get; }
    }

    public class Cell
    {
        internal Cell(List<int> itemsIndexes, object value, string formattedValue)
        {
            ItemsIndexes = itemsIndexes;
            Value = value;
            FormattedValue = formattedValue;
        }

        internal List<int> ItemsIndexes { get; }
        public object Value { get; }
        public string FormattedValue { get; }
    }
}
