/*
 * Trend record list screen: a TrendViewModel is built on Loaded from the serial port service and
 * main view model and disposed on Unloaded, and clicking a filled description cell in the grid
 * loads that record through getRecordData.
 */
using System.Windows;
using System.Windows.Controls;
using Power_Quality_Analyser.ViewModels;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// TrendView.xaml 的交互逻辑
    /// </summary>
    public partial class TrendView : UserControl
    {
        public TrendViewModel ViewModel { get; set; }
        ISerialPortService _serialPortService;
        public MainViewModel mainViewModel;
        public TrendView(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            InitializeComponent();
            _serialPortService = serialPortService;
            mainViewModel = mainVM;
            ViewModel = null;
            this.DataContext = ViewModel;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Built lazily here and disposed in Unloaded, so each load of the control gets a fresh
            // view model.
            if (ViewModel == null)
            {
                // 创建ViewModel
                ViewModel = new TrendViewModel(_serialPortService!, mainViewModel);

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
            // Clearing the selection below raises this event again with no cells; this return
            // stops that call.
            if (dataGrid.SelectedCells.Count == 0)
            {
                return;
            }

            var cellInfo = dataGrid.SelectedCells[0];
            int columnIndex = dataGrid.Columns.IndexOf(cellInfo.Column);
            int rowIndex = dataGrid.Items.IndexOf(cellInfo.Item);
            // Column 1 loads record rowIndex and column 3 loads record rowIndex+50; a cell with an
            // empty description does nothing.
            if (columnIndex == 1 && !string.IsNullOrEmpty(ViewModel.TrendData[rowIndex].Description))
            { 
                // Row 3 column 1 loads record 3; the same row's column 3 branch would load 53.
                ViewModel.getRecordData(rowIndex);
            }
            else if (columnIndex == 3 && !string.IsNullOrEmpty(ViewModel.TrendData[rowIndex].Description2))
            {  
                ViewModel.getRecordData(rowIndex + 50);
            }
            // Clearing lets a repeat click on the same cell select it and reload; clicks on other
            // columns just lose the highlight.
            dataGrid.SelectedCells.Clear();
        }
    }
}
