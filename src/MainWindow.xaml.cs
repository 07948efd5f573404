/*
 * Runs a WPF window whose pivot grid reads an ObservableCollection of Person through a flat data
 * source. FilterData refills that collection from the sample data using the two selected values.
 * When the grid reports a new result, the refill is sent back to the UI thread while the result
 * handler is detached. The helper class walks hierarchy members to select or expand them by
 * caption, blocking on an event until each member list has loaded. A toggle switches the grid
 * between two data sources from XAML; one of them gets a percentage measure built in code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Infragistics.Controls.Grids;
using Infragistics.Olap;
using Infragistics.Olap.Data;
using System.Collections.ObjectModel;
using System.Threading;
using Infragistics.Olap.FlatData;
using ExecutionContext = Infragistics.Olap.ExecutionContext;

namespace PivotGridTest
{
    /// <summary>
    /// Selects or expands hierarchy members by caption in FlatDataSource, pausing until their
    /// children load. T is the type that OnResultChanged casts each source record to.
    /// </summary>
    public class XAMPivotFilterHelper<T>
    {
        /// <summary>
        /// Signalled by OnLoadFilterMembersCompleted, which FilterOption and the windows'
        /// ExpandDimensions attach to the hierarchies' LoadFilterMembersCompleted; each
        /// SetFilter and ExpandHierarchy call replaces it, so only the newest instance can be
        /// released.
        /// </summary>
        ManualResetEvent _mre;
        /// <summary>
        /// Read by GetFilterViewModel and OnResultChanged, so it must be set before either one
        /// runs. The window points it at whichever source the grid currently shows.
        /// </summary>
        public FlatDataSource FlatDataSource { get; set; }
        /// <summary>
        /// Replaced as a whole by OnResultChanged, never appended to.
        /// </summary>
        public List<T> Data { get; set; }

        /// <summary>
        /// Works depth first through one member and all its descendants, setting IsSelected on each
        /// member whose caption equals value. Members whose caption differs are left unchanged. For
        /// example, value "M" selects the M node and then visits its children, which match only if
        /// they are also captioned "M".
        /// </summary>
        public void SetFilter(IFilterMember filter, string value, bool set)
        {
            // Each call, recursive ones included, makes a fresh unsignalled event, so a signal
            // from an earlier load cannot let this call's wait pass.
            _mre = new ManualResetEvent(false);
            // An exact, case-sensitive string comparison.
            if (filter.Caption == value)
            {
                filter.IsSelected = set;
            }
            // Already expanded members skip the wait and go straight to their existing children.
            if (!filter.IsExpanded)
            {
                filter.IsExpanded = true;
                // Blocks until OnLoadFilterMembersCompleted sets _mre, so the hierarchy must have
                // it attached.
                _mre.WaitOne();
            }
            foreach (IFilterMember item in filter.FilterMembers)
            {
                SetFilter(item, value, set);
            }
        }
        /// <summary>
        /// Looks up a hierarchy by caption in Filters, then Rows, then Columns, returning the first
        /// match and null when none matches. The match is cast, so it must be an
        /// IFilterViewModel.
        /// </summary>
        public IFilterViewModel GetFilterViewModel(string caption)
        {
        
            foreach (IAreaItemViewModel item in FlatDataSource.Filters)
            {
                if (item.Caption == caption)
                {
                    return (IFilterViewModel)item;
                }
            }
            foreach (IAreaItemViewModel item in FlatDataSource.Rows)
            {
                if (item.Caption == caption)
                {
                    return (IFilterViewModel)item;
                }
            }
            foreach (IAreaItemViewModel item in FlatDataSource.Columns)
            {
                if (item.Caption == caption)
                {
                    return (IFilterViewModel)item;
                }
            }
            return null;
        }
        /// <summary>
        /// Sets IsExpanded to value on a member and on every descendant. Unlike SetFilter, it
        /// decides whether to wait by checking if FilterMembers is still null, not by the earlier
        /// expansion state.
        /// </summary>
        public void ExpandHierarchy(IFilterMember filter, bool value)
        {
            _mre = new ManualResetEvent(false);
            // Writes the flag only when it differs, so an already matching member does not get
            // another change.
            if (filter.IsExpanded != value)
            {
                filter.IsExpanded = value;
            }
            // A null member list means the children have not loaded yet. Expanding starts the
            // load, and OnLoadFilterMembersCompleted ends this wait.
            if (filter.FilterMembers == null)
            {
                _mre.WaitOne();
            }
            foreach (IFilterMember item in filter.FilterMembers)
            {
                ExpandHierarchy(item, value);
            }
        }

        /// <summary>
        /// Finds the hierarchy by caption and applies SetFilter to each of its top-level members.
        /// If the caption matches nothing, it does nothing at all, not even CommitChanges.
        /// </summary>
        public void FilterOption(string tag, string value, bool set = true)
        {
            IFilterViewModel fvm = this.GetFilterViewModel(tag);
            if (fvm == null)
                return;
            // Detached first, so repeated calls keep one handler on the view model.
            fvm.LoadFilterMembersCompleted -= OnLoadFilterMembersCompleted;
            fvm.LoadFilterMembersCompleted += OnLoadFilterMembersCompleted;
            if (fvm.FilterMembers != null)
            {
                foreach (IFilterMember item in fvm.FilterMembers)
                {
                    this.SetFilter(item, value, set);
                }
            }
            // Commits only after the whole tree has been walked, so all selection changes go to
            // the view model in one step.
            fvm.CommitChanges();

        }
        /// <summary>
        /// Same steps as the caption overload, but for a view model the caller already holds. There
        /// is no null check here, so fvm must not be null.
        /// </summary>
        public void FilterOption(IFilterViewModel fvm, string value, bool set = true)
        {

            fvm.LoadFilterMembersCompleted -= OnLoadFilterMembersCompleted;
            fvm.LoadFilterMembersCompleted += OnLoadFilterMembersCompleted;
            if (fvm.FilterMembers != null)
            {
                foreach (IFilterMember item in fvm.FilterMembers)
                {
                    this.SetFilter(item, value, set);
                }
            }
            fvm.CommitChanges();

        }

        /// <summary>
        /// Releases the wait in SetFilter and ExpandHierarchy once a hierarchy's members are loaded.
        /// </summary>
        public void OnLoadFilterMembersCompleted(object sender, EventArgs e)
        {
            _mre.Set();
        }

        /// <summary>
        /// Rebuilds Data from the records behind the result cell at the last row and last column.
        /// GetUpperBound(0) and GetUpperBound(1) give those two indexes. Each record index returned
        /// by GetCellItemsIndexes goes through GetRecord and is cast to T, so T must match the
        /// source's record type.
        /// </summary>
        public void OnResultChanged(object sender, AsyncCompletedEventArgs e)
        {
            this.Data = new List<T>();
            List<int> pivotIndexes = this.FlatDataSource.GetCellItemsIndexes(this.FlatDataSource.Result.Cells[this.FlatDataSource.Result.Cells.GetUpperBound(0), this.FlatDataSource.Result.Cells.GetUpperBound(1)]);
            foreach (int i in pivotIndexes)
                this.Data.Add((T)this.FlatDataSource.GetRecord(i));
        }
        /// <summary>
        /// Sets the expansion mode to SetLevelsInHierarchy, updates the visual members of rows and
        /// then columns, and restores UseFilterAndDropSettings before RefreshGrid. This way the
        /// refresh runs under the restored mode.
        /// </summary>
        public void HierarchyChanged(object sender, AsyncCompletedEventArgs e)
        {
            DataSourceBase ds = (DataSourceBase)sender;
            // Detached first so the handler acts on one result change per attachment.
            ds.ResultChanged -= new EventHandler<AsyncCompletedEventArgs>(HierarchyChanged);
            ds.HierarchyExpansionMode = HierarchyExpansionMode.SetLevelsInHierarchy;
            ds.UpdateVisualMembers(ExecutionContext.Rows);
            ds.UpdateVisualMembers(ExecutionContext.Columns);
            ds.HierarchyExpansionMode =  HierarchyExpansionMode.UseFilterAndDropSettings;
            ds.RefreshGrid();
        }
    }
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// FilterData clears and refills this collection in place, so the data source that uses it
        /// as ItemsSource keeps the same instance.
        /// </summary>
        private ObservableCollection<Person> _people;
        public ObservableCollection<Person> People
        {
            get { return _people; }
            set
            {
                // Raises PropertyChanged only when a different instance is assigned, not when the
                // contents change.
                if (_people != value)
                {
                    _people = value;
                    this.RaisePropertyChanged("People");
                }
            }
        }
               
        private string _SelectedGender;
        /// <summary>
        /// Holds "All" or a gender code. FilterData's query reads it when the query is enumerated,
        /// not when the query is built.
        /// </summary>
        public string SelectedGender
        {
            get
            {
                return _SelectedGender;
            }
            set
            {
                if (_SelectedGender != value)
                {
                    _SelectedGender = value;
                    this.RaisePropertyChanged("SelectedGender");
                }
            }
        }
        private string _SelectedTypeCode;
        /// <summary>
        /// Holds "All" or a type code, used by FilterData in the same way as SelectedGender.
        /// </summary>
        public string SelectedTypeCode
        {
            get
            {
                return _SelectedTypeCode;
            }
            set
            {
                if (_SelectedTypeCode != value)
                {
                    _SelectedTypeCode = value;
                    this.RaisePropertyChanged("SelectedTypeCode");
                }
            }
        }

        /// <summary>
        /// When false, the grid shows the income source from XAML. When true, it shows the
        /// percentage source that BuildPctDataSource rebuilds.
        /// </summary>
        bool UsePctTotalMeasure = false;

        #region Private Properties
        /// <summary>
        /// Created in MainWindow_Loaded. On every toggle it is moved to the grid's current source.
        /// </summary>
        protected XAMPivotFilterHelper<Person> FilterHelper;      
        ManualResetEvent _mre;
        #endregion

        #region Constructor

        public MainWindow() : base()
        {
            InitializeComponent();
            // Lets XAML bindings resolve against this window's own properties.
            this.DataContext = this;

            this.People = new ObservableCollection<Person>();
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
        }
        #endregion
        #region Events

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Detached so this setup runs only once.
            this.Loaded -= MainWindow_Loaded;

            // set the PivotGrid's datasource to the flat datasource instance defined in xaml
            this.PeopleGrid.DataSource = (IOlapViewModel)this.FindResource("PersonFlatDataSource");

            // hook up an event for when the PivotGrid is finished updating it's view
            this.PeopleGrid.DataSource.ResultChanged +=
                new System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(this.DataSource_ResultChanged);
            
            // Created after the grid's DataSource is assigned, because the helper casts that
            // source to FlatDataSource.
            FilterHelper = new XAMPivotFilterHelper<Person>
            {
                FlatDataSource = ((FlatDataSource)this.PeopleGrid.DataSource)
            };

            // Set some reasonable combo box defaults.
            SelectedTypeCode = "All";
            // With both set to "All", the first FilterData keeps all eight people, so the combo
            // lists below see every value.
            SelectedGender = "All";
            // Pre-cache the filter data so that the combo boxes bind to something fast.
            FilterData();

            // You could just bind the combo boxes directly to the ObservableCollection, but the collection gets populated and updated by the FilterData() above, so this is fast
            List<string> genders = this.People.GroupBy(x => x.Gender).Select(x => x.Key).OrderBy(x => x).ToList();
            // Example: genders become "All", "F", "M". Type codes become "All", "A", "B", "C",
            // "D", "E".
            genders.Insert(0, "All");
            this.GenderCombo.ItemsSource = genders;

            List<string> typecodes = this.People.GroupBy(x => x.TypeCode).Select(x => x.Key).OrderBy(x => x).ToList();
            typecodes.Insert(0, "All");
            this.TypeCodeCombo.ItemsSource = typecodes;
        }

        /// <summary>
        /// Connects the collection to the grid's source, hides the four drop areas and expands the
        /// row and column members. It relies on MainWindow_Loaded having already created
        /// FilterHelper.
        /// </summary>
        private void PeopleGrid_Loaded(object sender, RoutedEventArgs e)
        {
            this.PeopleGrid.Loaded -= PeopleGrid_Loaded;

            this.FilterHelper.FlatDataSource.ItemsSource = People;

            this.PeopleGrid.MeasuresDropControl.Visibility = System.Windows.Visibility.Collapsed;

            this.PeopleGrid.ColumnsDropControl.Visibility = System.Windows.Visibility.Collapsed;
            this.PeopleGrid.FiltersDropControl.Visibility = System.Windows.Visibility.Collapsed;
            this.PeopleGrid.RowsDropControl.Visibility = System.Windows.Visibility.Collapsed;

            ExpandDimensions();
        }

        /// <summary>
        /// Runs on each new grid result and refills People from the current selections. It stays
        /// detached until the worker completes, so a result change that happens during the refill
        /// does not start a second worker.
        /// </summary>
        void DataSource_ResultChanged(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            this.PeopleGrid.DataSource.ResultChanged -= this.DataSource_ResultChanged;

            // Perform the reverse filtering using a BackgroundWorker, or else the PivotGrid control will die
            BackgroundWorker worker = new BackgroundWorker();
            // Dispatcher.Invoke blocks the worker until FilterData has finished on the UI thread,
            // so RunWorkerCompleted attaches the handler again only after the refill.
            worker.DoWork += (a, b) => this.Dispatcher.Invoke(new Action(() => FilterData()), null);
            worker.RunWorkerCompleted += (c, d) => { this.PeopleGrid.DataSource.ResultChanged += this.DataSource_ResultChanged; };
            worker.RunWorkerAsync();
        }
        #endregion
        #region Handlers

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            this.PeopleGrid.DataSource.RefreshGrid();
        }

        /// <summary>
        /// Flips the measure flag and updates the button text, then switches sources in a set
        /// order. The result handler is taken off the old source, the new source is set up, and the
        /// handler goes on the new one.
        /// </summary>
        private void ToggleMeasureButton_Click(object sender, RoutedEventArgs e)
        {
            UsePctTotalMeasure = !UsePctTotalMeasure;
            ((System.Windows.Controls.Button)sender).Content = "Toggle Measure" + (UsePctTotalMeasure ? " (Currently: Percentages)" : " (Currently: Income)");
            // Swaps between the two XAML sources; the result handler and FilterHelper move to the
            // source that is shown.
            this.PeopleGrid.DataSource.ResultChanged -= this.DataSource_ResultChanged;
            if (UsePctTotalMeasure)
                BuildPctDataSource();
            else
                this.PeopleGrid.DataSource = (IOlapViewModel)this.FindResource("PersonFlatDataSource");
            this.PeopleGrid.DataSource.ResultChanged += this.DataSource_ResultChanged;
            // After this line, GetFilterViewModel in ExpandDimensions searches the areas of the
            // newly shown source.
            FilterHelper.FlatDataSource = (FlatDataSource)this.PeopleGrid.DataSource;
            ExpandDimensions();
        }

        /// <summary>
        /// Rebuilds the XAML percentage source each time it is called. It gets one cube over Person
        /// with one measure on Income, using PctTotalAggregator against ReferenceIncome.
        /// ItemsSource is set before the source is given to the grid.
        /// </summary>
        private void BuildPctDataSource()
        {
            FlatDataSource ds = (FlatDataSource)this.FindResource("PersonFlatDataSourcePct");
            // Replaces the cube of an earlier toggle rather than adding another.
            ds.CubesSettings.Clear();
            var cubeMetadata = new CubeMetadata
            {
                DisplayName = "People",
                DataTypeFullName = typeof(Person).FullName,
            };
            ds.CubesSettings.Add(cubeMetadata);

            var incomeMetadata = new DimensionMetadata
            {
                SourcePropertyName = "Income",
                DisplayName = "Inc. Pct Total",
                DisplayFormat = "{0:00.##%}",
                DimensionType = DimensionType.Measure,
                Aggregator = new PctTotalAggregator(ds, "ReferenceIncome")
            };
            cubeMetadata.DimensionSettings.Add(incomeMetadata);
            ds.ItemsSource = People;
            this.PeopleGrid.DataSource = ds;
        }

        // Just expands the Row and Column heirarchy descendants
        private void ExpandDimensions()
        {
            // The window's own event; the load-completed handlers below release the helper's,
            // which ExpandHierarchy waits on.
            _mre = new ManualResetEvent(false);

            // Paired with the reset at the end of this method, so the grid holds layout updates
            // until every member has been expanded.
            this.PeopleGrid.DataSource.DeferredLayoutUpdate = true;
            IFilterViewModel fvm = FilterHelper.GetFilterViewModel("Gender");
            fvm.LoadFilterMembersCompleted -= FilterHelper.OnLoadFilterMembersCompleted;
            fvm.LoadFilterMembersCompleted += FilterHelper.OnLoadFilterMembersCompleted;
            foreach (IFilterMember item in fvm.FilterMembers)
            {
                FilterHelper.ExpandHierarchy(item, true);
            }

            fvm = FilterHelper.GetFilterViewModel("AgeGroup");
            fvm.LoadFilterMembersCompleted -= FilterHelper.OnLoadFilterMembersCompleted;
            fvm.LoadFilterMembersCompleted += FilterHelper.OnLoadFilterMembersCompleted;
            foreach (IFilterMember item in fvm.FilterMembers)
            {
                FilterHelper.ExpandHierarchy(item, true);
            }

            this.PeopleGrid.DataSource.DeferredLayoutUpdate = false;
        }
        #endregion
        #region Methods

        /// <summary>
        /// "All" turns off the matching clause. For example, Gender "F" with type "All" keeps four
        /// people, and Gender "F" with type "C" keeps none, which leaves People empty.
        /// </summary>
        protected void FilterData()
        {
            IQueryable<Person> people = Data.GetPeople()
               .Where(x => SelectedGender == "All" || x.Gender == SelectedGender)
               .Where(x => SelectedTypeCode == "All" || x.TypeCode == SelectedTypeCode);
            // Cleared and refilled item by item, so bound views get one change notification per
            // removal and per addition.
            this.People.Clear();
            foreach (Person p in people)
                this.People.Add(p);
        }
        private void GenderCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Only refreshes the grid. The ResultChanged handler then calls FilterData, which
            // reads the selected values.
            this.PeopleGrid.DataSource.RefreshGrid();
        }

        private void TypeCodeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            this.PeopleGrid.DataSource.RefreshGrid();
        }
        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event only when a handler is attached, using the sender and property name
        /// given.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        private void PeopleGrid_LayoutLoaded(object sender, EventArgs e)
        {
        }
    }

    public class App : Application
    {
        public App()
            : base()
        {
            Startup += new System.Windows.StartupEventHandler(this.App_Startup);
        }
        /// <summary>
        /// Opens MainWindow only if one of the command-line arguments is exactly "MainWindow";
        /// otherwise it opens FlatDataExample. Any exception from building or showing the window is
        /// shown in a message box.
        /// </summary>
        private void App_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            try
            {
                Window window = e.Args.Contains("MainWindow") ? (Window)new MainWindow() : new FlatDataExample();
                window.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// WPF needs the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            App app = new App();
            app.Run();
        }
    }
}
