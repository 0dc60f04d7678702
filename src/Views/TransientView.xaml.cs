/*
 * Transient event list screen: a TransientViewModel is built on Loaded from the serial port
 * service and main view model and disposed on Unloaded, and a cell click in the grid asks it to
 * load one record for analysis.
 */
using System.Windows;
using System.Windows.Controls;
using Power_Quality_Analyser.ViewModels;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// TransientView.xaml 的交互逻辑
    /// </summary>
    public partial class TransientView : UserControl
    {
        public TransientViewModel ViewModel { get; set; }
        ISerialPortService _serialPortService;
        public MainViewModel mainViewModel;
        public TransientView(ISerialPortService serialPortService, MainViewModel mainVM)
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
                ViewModel = new TransientViewModel(_serialPortService!, mainViewModel);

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
            // Clearing the selection at the end raises this event again with no cells; returning
            // here ends that call.
            if (dataGrid.SelectedCells.Count == 0)
            {
                return;
            }

            var cellInfo = dataGrid.SelectedCells[0];
            int columnIndex = dataGrid.Columns.IndexOf(cellInfo.Column);
            int RowIndex = dataGrid.Items.IndexOf(cellInfo.Item);
            // The grid pairs two records per row: column 1 is record RowIndex and column 3 is
            // RowIndex+75, so row 4 column 3 loads record 79. Clicks on other columns or on an
            // empty description load nothing.
            if (columnIndex == 1 && !string.IsNullOrEmpty(ViewModel.TranData[RowIndex].Description))
            {
                ViewModel.getRecordData(RowIndex);
            }
            else if (columnIndex == 3 && !string.IsNullOrEmpty(ViewModel.TranData[RowIndex].Description2))
            {
                ViewModel.getRecordData(RowIndex + 75);
            }
            // Without this, clicking the same cell again would raise no event.
            dataGrid.SelectedCells.Clear();
        }
    }
}
