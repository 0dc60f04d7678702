/*
 * Shows a summary text in SummaryBox and reports the user's choice through CloseReason: Previous
 * gives NO, Generate gives OK, and Cancel or any other close gives Cancel. The window is its own
 * DataContext, so WindowTitle can be changed after construction and notifies on change. A null
 * summary is shown as an empty box.
 */
using System.ComponentModel;
using System.Windows;

namespace Power_Quality_Analyser.Views
{
    public partial class ConfirmationWindow : Window, INotifyPropertyChanged
    {
        private string _windowTitle = "确认";

        public string WindowTitle
        {
            get => _windowTitle;
            set
            {
                // Notifies only on a real change of the title.
                if (_windowTitle != value)
                {
                    _windowTitle = value;
                    OnPropertyChanged(nameof(WindowTitle));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public DialogCloseReason CloseReason { get; private set; }

        public ConfirmationWindow(Window owner, string summaryText)
        {
            InitializeComponent();
            Owner = owner;
            // 将 DataContext 设置为当前窗口，以便能访问 WindowTitle 属性
            DataContext = this;

            // 设置要显示在 TextBox 中的确认摘要文本
            SummaryBox.Text = summaryText ?? string.Empty;
        }

        private void BtnPrevious_Click(object sender, RoutedEventArgs e)
        {
            CloseReason = DialogCloseReason.NO;
            Close();
        }

        /// <summary>
        /// The window itself generates nothing; it only records OK for whoever reads CloseReason
        /// after it closes.
        /// </summary>
        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            CloseReason = DialogCloseReason.OK;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseReason = DialogCloseReason.Cancel;
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing from the title bar counts as Cancel, so callers never see None.
            if (CloseReason == DialogCloseReason.None)
            {
                CloseReason = DialogCloseReason.Cancel;
            }
        }
    }
}
