/*
 * Modal picker owned by the main window: it lists the given items with the first preselected. OK
 * hands back the highlighted item through SelectedItem, while Cancel leaves it null.
 */
using System.Collections.Generic;
using System.Windows;

namespace Power_Quality_Analyser.Views
{
    public partial class SelectionWindow : Window
    {
        public object? SelectedItem { get; private set; }

        public SelectionWindow(IEnumerable<object> items, string title)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            ItemsListBox.ItemsSource = items;
            ItemsListBox.SelectedIndex = 0;
            Title = title;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // With an empty list, SelectedItem can come back null even after OK.
            SelectedItem = ItemsListBox.SelectedItem;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // 只有在用户没有通过按钮关闭窗口时才触发
            if (DialogResult == null)
            {
                // Ends the whole application with exit code 0 instead of returning a choice.
                Application.Current.Shutdown(0);
            }
        }
    }
}
