// Stand-in for the commercial control suite that no registry serves: the view-model contracts and
// the data source base that the pivot grid and its callers use.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Markup;
using Infragistics.Olap.Data;

[assembly: XmlnsDefinition("http://schemas.infragistics.com/olap", "Infragistics.Olap.FlatData")]

namespace Infragistics.Olap
{
    public enum ExecutionContext { Rows, Columns }

    public enum HierarchyExpansionMode { UseFilterAndDropSettings, SetLevelsInHierarchy }

    public interface IOlapViewModel
    {
        event EventHandler<AsyncCompletedEventArgs> ResultChanged;
        bool DeferredLayoutUpdate { get; set; }
        void RefreshGrid();
    }

    public interface IAreaItemViewModel
    {
        string Caption { get; }
    }

    public interface IFilterViewModel
    {
        event EventHandler LoadFilterMembersCompleted;
        IEnumerable<IFilterMember> FilterMembers { get; }
        void CommitChanges();
    }

    public interface IFilterMember
    {
        string Caption { get; }
        bool IsSelected { get; set; }
        bool IsExpanded { get; set; }
        IEnumerable<IFilterMember> FilterMembers { get; }
    }

    public interface IAggregateable
    {
        object GetValue(object record);
    }

    public interface IAggregationResult<TResult, TIntermediate>
    {
        TResult Result { get; }
    }

    public class SingleResult<T> : IAggregationResult<T, T>
    {
        public SingleResult(T result)
        {
            Result = result;
        }

        public T Result { get; }
    }

    /// <summary>
    /// Holds the hierarchies on rows, columns and filters, and raises ResultChanged each time the
    /// result is computed.
    /// </summary>
    public abstract class DataSourceBase : IOlapViewModel
    {
        private bool _deferredLayoutUpdate;

        [TypeConverter(typeof(HierarchiesConverter))]
        public List<IAreaItemViewModel> Rows { get; set; } = new List<IAreaItemViewModel>();
        [TypeConverter(typeof(HierarchiesConverter))]
        public List<IAreaItemViewModel> Columns { get; set; } = new List<IAreaItemViewModel>();
        [TypeConverter(typeof(HierarchiesConverter))]
        public List<IAreaItemViewModel> Filters { get; set; } = new List<IAreaItemViewModel>();

        public HierarchyExpansionMode HierarchyExpansionMode { get; set; }

        public event EventHandler<AsyncCompletedEventArgs> ResultChanged;

        /// <summary>
        /// While true, member changes pile up; going back to false computes the result once.
        /// </summary>
        public bool DeferredLayoutUpdate
        {
            get { return _deferredLayoutUpdate; }
            set
            {
                bool released = _deferredLayoutUpdate && !value;
                _deferredLayoutUpdate = value;
                if (released)
                    RefreshGrid();
            }
        }

        public abstract void RefreshGrid();

        /// <summary>
        /// In SetLevelsInHierarchy mode expands every member of the axis' hierarchies; otherwise
        /// the members stay as the filters left them.
        /// </summary>
        public void UpdateVisualMembers(ExecutionContext context)
        {
            if (HierarchyExpansionMode != HierarchyExpansionMode.SetLevelsInHierarchy)
                return;
            foreach (Hierarchy hierarchy in context == ExecutionContext.Rows ? Rows : Columns)
                hierarchy.Root?.ExpandAll();
        }

        protected void RaiseResultChanged()
        {
            ResultChanged?.Invoke(this, new AsyncCompletedEventArgs(null, false, null));
        }
    }
}
