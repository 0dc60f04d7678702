/*
 * Lets a report wizard step back, forward or stop: each button stores a reason in CloseReason and
 * closes the window, and the Closing handler turns a close with no reason into Cancel, so the
 * caller reads CloseReason after the window shuts. The sheet list is the CheckBox children of
 * SheetPanel, each named by its string Content. SetSelectedSheets writes the ticks and
 * SelectedSheets reads them back.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// 报告向导第一步：选择要生成的报告工作表。
    /// </summary>
    public partial class ReportSelectionWindow : Window, INotifyPropertyChanged
    {
        private string _windowTitle = "选择报告内容";
        private Visibility _havePrevious = Visibility.Visible;

        public string WindowTitle
        {
            get => _windowTitle;
            // Raising the change lets bindings pick up a title that is set after construction.
            set { _windowTitle = value; OnPropertyChanged(nameof(WindowTitle)); }
        }

        public Visibility HavePrevious
        {
            get => _havePrevious;
            set { _havePrevious = value; OnPropertyChanged(nameof(HavePrevious)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// NO means the previous step, OK the next step, and Cancel means stop.
        /// </summary>
        public DialogCloseReason CloseReason { get; private set; }

        /// <summary>
        /// The checked sheets, in the order of the window.
        /// </summary>
        public List<string> SelectedSheets =>
            SheetPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Content).ToList();

        public ReportSelectionWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            DataContext = this;
        }

        /// <summary>
        /// Each box is ticked when its Content exactly matches an entry and unticked otherwise, so
        /// boxes missing from the list are cleared. The sheets list must not be null.
        /// </summary>
        public void SetSelectedSheets(List<string> sheets)
        {
            foreach (var box in SheetPanel.Children.OfType<CheckBox>())
            {
                box.IsChecked = sheets.Contains((string)box.Content);
            }
        }

        private void BtnPrevious_Click(object sender, RoutedEventArgs e)
        {
            CloseReason = DialogCloseReason.NO;
            // Close raises Closing, which keeps this reason because it is no longer None.
            Close();
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            CloseReason = DialogCloseReason.OK;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseReason = DialogCloseReason.Cancel;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing with the title bar button counts as Cancel.
            if (CloseReason == DialogCloseReason.None)
            {
                CloseReason = DialogCloseReason.Cancel;
            }
        }
    }
}
