using System;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Infragistics.Controls.Grids;
using Infragistics.Olap;
using Infragistics.Olap.Data;
using Infragistics.Olap.FlatData;
using System.Threading;

namespace PivotGridTest
{
    /// <summary>
    /// Interaction logic for FlatDataExample.xaml
    /// </summary>
    public partial class FlatDataExample : Window, INotifyPropertyChanged
    {
        private ManualResetEvent _mre;
      
        // People collection which will be bound to the underlying FlatDataSource element
        private ObservableCollection<Person> _people = null;
        public ObservableCollection<Person> People
        {
            get { return _people; }
            set
            {
                if (_people != value)
                {
                    _people = value;
                    RaisePropertyChanged("People");
                }
            }
        }
        private string _SelectedGender = null;

        public string SelectedGender
        {
            get { return _SelectedGender; }
            set { 
                // The equality check stops redundant PropertyChanged events from reaching the
                // two-way combo bindings.
                if (_SelectedGender != value)
                {
                    _SelectedGender = value; RaisePropertyChanged("SelectedGender"); 
                    }
            }
        }

        private string _SelectedTypeCode;
        public string  SelectedTypeCode
        {
            get { return _SelectedTypeCode; }
            set { if (_SelectedTypeCode != value){_SelectedTypeCode = value; RaisePropertyChanged("SelectedTypeCode"); }}
        }

        // Let us tweak which measure/method we want to use for the pivot grid. Control with bool...
        //
        private bool UsePctTotalMeasure = false;

        protected XAMPivotFilterHelper<Person> FilterHelper = null;

        public FlatDataExample()
            : base()
        {
            InitializeComponent();

            // We need to utilize binding so we can detect if new Person objects are added to the collection...
            //
            this.DataContext = this;
            FilterHelper = new XAMPivotFilterHelper<Person>();

            // Initialize People so maybe we can find it in resources once window is loaded...
            //
            People = new ObservableCollection<Person>();
            this.Loaded += FlatDataExample_Loaded;
        }

        #region Methods

        #region Initialization_Methods

        private void FlatDataExample_Loaded(object sender, RoutedEventArgs e)
        {
            // Unhooked on first run so the sample data and combo lists are built once per window.
            this.Loaded -= FlatDataExample_Loaded;

            // Only used to refresh the grid if one of the combo boxes has changed... :)
            //
            SelectedTypeCode = "All";
            // Both filters start at "All" before the combo lists exist, so the two-way
            // SelectedItem bindings match the first list entry once ItemsSource is set.
            SelectedGender = "All";
            // A new collection instance is assigned here, after PeopleGrid_Loaded may already have
            // handed the earlier empty collection to the data source's ItemsSource. The People
            // setter only raises PropertyChanged; it does not update ItemsSource.
            People = new ObservableCollection<Person>(Data.GetPeople());

            // Distinct genders sorted, with "All" put first. For people with genders "M", "F", "M"
            // the list is "All", "F", "M".
            var genders = People.GroupBy(x => x.Gender).Select(x => x.Key).OrderBy(x => x).ToList();
            genders.Insert(0, "All");
            GenderCombo.ItemsSource = genders;

            // Same pattern for type codes. A real type code equal to "All" would show twice and
            // clash with the sentinel.
            var typeCodes = People.GroupBy(x => x.TypeCode).Select(x => x.Key).OrderBy(x => x).ToList();
            typeCodes.Insert(0, "All");
            TypeCodeCombo.ItemsSource = typeCodes;
        }

        private void PeopleGrid_Loaded(object sender, RoutedEventArgs e)
        {
            PeopleGrid.Loaded -= PeopleGrid_Loaded;

            // We need to find our FlatDataSource in our window resources, and build a hierarchy (metadata) object...
            //
            PeopleGrid.DataSource = this.FindResource("PersonFlatDataSource") as IOlapViewModel;
            // Replaces the helper made in the constructor so it points at the grid's actual
            // FlatDataSource. Every later filter and expand call goes through this instance.
            FilterHelper = new XAMPivotFilterHelper<Person>() { FlatDataSource = PeopleGrid.DataSource as FlatDataSource };
            FilterHelper.FlatDataSource.ItemsSource = People;

            // Attach the pivot grid to our filter helper. This will fire whenever a refresh is completed (flat data source is done updating)
            // this will only fire when data items are populated. Instead use this as a mechanism to determine when we should call ExpandDimensions()
            //
            PeopleGrid.DataSource.ResultChanged += FilterHelper.OnResultChanged;
            ExpandDimensions();

            // Do not show drag
            //
            PeopleGrid.MeasuresDropControl.Visibility = System.Windows.Visibility.Collapsed;
            PeopleGrid.ColumnsDropControl.Visibility = System.Windows.Visibility.Collapsed;
            PeopleGrid.FiltersDropControl.Visibility = System.Windows.Visibility.Collapsed;
            PeopleGrid.RowsDropControl.Visibility = System.Windows.Visibility.Collapsed;
        }

        #endregion
        #region Event_Methods

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            ExpandDimensions();
            PeopleGrid.DataSource.RefreshGrid();
        }

        private void ToggleMeasureButton_Click(object sender, RoutedEventArgs e)
        {
            UsePctTotalMeasure = !UsePctTotalMeasure;
            (sender as System.Windows.Controls.Button).Content = "Toggle Measure" + (UsePctTotalMeasure ? " (Currently: Percentages)" : " (Currently: Income)");

            PeopleGrid.DataSource.ResultChanged -= FilterHelper.OnResultChanged;
            // Each switch into percentage mode calls BuildPctDataSource again, which replaces the
            // CubeMetadata of the shared resource.
            if (UsePctTotalMeasure)
                BuildPctDataSource();
            else
                PeopleGrid.DataSource = this.FindResource("PersonFlatDataSource") as IOlapViewModel;

            // The filters, the expansion and the result handler follow the source that is shown.
            FilterHelper.FlatDataSource = PeopleGrid.DataSource as FlatDataSource;
            PeopleGrid.DataSource.ResultChanged += FilterHelper.OnResultChanged;
            ExpandDimensions();
            // The combo boxes' choices apply to the source that is shown.
            GenderCombo_SelectionChanged(GenderCombo, null);
            TypeCodeCombo_SelectionChanged(TypeCodeCombo, null);
        }

        private void BuildPctDataSource()
        {
            var pctDataSource = this.FindResource("PersonFlatDataSourcePct") as FlatDataSource;

            // This doesn't really matter, I was playing with some stuff.... :)
            //
            pctDataSource.DimensionsGenerationMode = DimensionsGenerationMode.Property;

            pctDataSource.CubesSettings.Clear();
            var pctCube = new CubeMetadata();
            pctCube.DisplayName = "People";
            pctCube.DataTypeFullName = typeof(Person).FullName;
            pctDataSource.CubesSettings.Add(pctCube);

            var incPctDimension = new DimensionMetadata()
            {
                SourcePropertyName = "Income",
                DisplayName = "Inc. Pct Total",
                DisplayFormat = "{0:00.##%}",
                DimensionType = Infragistics.Olap.FlatData.DimensionType.Measure,
                Aggregator = new PctTotalAggregator(pctDataSource, "ReferenceIncome")// Previously defined custom IAggregator for Percentages...
            };

            pctCube.DimensionSettings.Add(incPctDimension);
            pctDataSource.ItemsSource = People;

            PeopleGrid.DataSource = pctDataSource;
        }

        private void ExpandDimensions()
        {
            // Reset to unsignalled on every expand. Nothing in this file sets or waits on it; the
            // LoadFilterMembersCompleted handlers release the helper's event, which
            // ExpandHierarchy waits on.
            _mre = new ManualResetEvent(false);
            // Layout updates are held back while many members expand, then released once at the
            // end.
            PeopleGrid.DataSource.DeferredLayoutUpdate = true;
            var genderFilter = FilterHelper.GetFilterViewModel("Gender");
            // Detached first, so repeated refreshes and toggles keep one handler on the view model.
            genderFilter.LoadFilterMembersCompleted -= FilterHelper.OnLoadFilterMembersCompleted;
            genderFilter.LoadFilterMembersCompleted += FilterHelper.OnLoadFilterMembersCompleted;
            // Only members that are already loaded get expanded. Members loaded later are not
            // expanded by this loop.
            foreach (IFilterMember genderMember in genderFilter.FilterMembers)
            {
                FilterHelper.ExpandHierarchy(genderMember, true);
            }
            var ageGroupFilter = FilterHelper.GetFilterViewModel("AgeGroup");
            ageGroupFilter.LoadFilterMembersCompleted -= FilterHelper.OnLoadFilterMembersCompleted;
            ageGroupFilter.LoadFilterMembersCompleted += FilterHelper.OnLoadFilterMembersCompleted;
            foreach (IFilterMember ageGroupMember in ageGroupFilter.FilterMembers)
            {
                FilterHelper.ExpandHierarchy(ageGroupMember, true);
            }
            PeopleGrid.DataSource.DeferredLayoutUpdate = false;
        }


        private void PeopleGrid_LayoutLoaded(object sender, EventArgs e)
        {
        }

        private void GenderCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Null is skipped because the binding can push null while ItemsSource is being
            // replaced, and so is every selection made before the grid has its data source.
            if (SelectedGender != null && PeopleGrid.DataSource != null)
            {
                // Clears the "All" member first, then selects only the chosen value. When
                // SelectedGender is "All" the second call switches "All" back on.
                FilterHelper.FilterOption("Gender", "All", false);
                FilterHelper.FilterOption("Gender", SelectedGender, true);
                PeopleGrid.DataSource.RefreshGrid();
            }
        }

        private void TypeCodeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (SelectedTypeCode != null && PeopleGrid.DataSource != null)
            {
                // Same clear-then-select order as the gender filter, applied to the TypeCode
                // hierarchy.
                FilterHelper.FilterOption("TypeCode", "All", false);
                FilterHelper.FilterOption("TypeCode", SelectedTypeCode, true);
                PeopleGrid.DataSource.RefreshGrid();
            }
        }

        #endregion
        #region Implement_INotifyPropertyChange

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
        #endregion
    }
}
