// Stand-in for the commercial control suite that no registry serves: the pivot grid is a renderer,
// so this control only holds its data source and its four drop controls, and draws nothing.
using System;
using System.Windows.Controls;
using System.Windows.Markup;
using Infragistics.Olap;

[assembly: XmlnsDefinition("http://schemas.infragistics.com/xaml", "Infragistics.Controls.Grids")]

namespace Infragistics.Controls.Grids
{
    public class XamPivotGrid : Control
    {
        private IOlapViewModel _dataSource;

        public IOlapViewModel DataSource
        {
            get { return _dataSource; }
            set
            {
                _dataSource = value;
                LayoutLoaded?.Invoke(this, EventArgs.Empty);
            }
        }

        public Control MeasuresDropControl { get; } = new Control();
        public Control ColumnsDropControl { get; } = new Control();
        public Control FiltersDropControl { get; } = new Control();
        public Control RowsDropControl { get; } = new Control();

        public event EventHandler LayoutLoaded;
    }
}
