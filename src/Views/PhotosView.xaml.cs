/*
 * Photo record list screen: a PhotosViewModel is built on Loaded from the serial port service and
 * main view model and disposed on Unloaded, and a cell click in the grid asks it to load one
 * record.
 */
using System.Windows;
using System.Windows.Controls;
using Power_Quality_Analyser.ViewModels;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// PhotosView.xaml 的交互逻辑
    /// </summary>
    public partial class PhotosView : UserControl
    {
        public PhotosViewModel ViewModel { get; set; }
        ISerialPortService _serialPortService;
        public MainViewModel mainViewModel;
        public PhotosView(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            InitializeComponent();
            _serialPortService = serialPortService;
            mainViewModel = mainVM;
            ViewModel = null;
            this.DataContext = ViewModel;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                // 创建ViewModel
                ViewModel = new PhotosViewModel(_serialPortService!, mainViewModel);

                this.DataContext = ViewModel;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ViewModel?.Dispose();
            ViewModel = null;
            this.DataContext = null;
        }

        //单元格动作切换页面加载记录分析
        private void dataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Clearing the selection at the end raises this event again with no cells; this return
            // ends that second call.
            if (dataGrid.SelectedCells.Count == 0)
            {
                return;
            }

            var cellInfo = dataGrid.SelectedCells[0];
            int columnIndex = dataGrid.Columns.IndexOf(cellInfo.Column);
            int RowIndex = dataGrid.Items.IndexOf(cellInfo.Item);
            // Each grid row shows two records: column 1 is record RowIndex and column 3 is record
            // RowIndex+30, so row 2 column 3 loads record 32. A cell with an empty description
            // loads nothing.
            if (columnIndex == 1 && !string.IsNullOrEmpty(ViewModel.PhotoData[RowIndex].Description))
            {
                ViewModel.getRecordData(RowIndex);
            }
            else if (columnIndex == 3 && !string.IsNullOrEmpty(ViewModel.PhotoData[RowIndex].Description2))
            {
                ViewModel.getRecordData(RowIndex+30);
            }
            // Clearing lets a click on the same cell raise the event again.
            dataGrid.SelectedCells.Clear();
        }
    }
}
