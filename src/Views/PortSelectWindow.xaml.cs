/*
 * A dialog that is its own binding source: every property setter goes through Set, which stores
 * the value and raises PropertyChanged, and the constructor points DataContext at the window.
 * Confirming works only when the buffer-size input reads as an integer, so a caller that gets a
 * true result can parse MaxInput with int.Parse. Cancelling returns false.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// 串口配置窗口：两个下拉框（串口、波特率）和接收缓存大小（KB）。
    /// 属性在构造之后由对象初始化器设置，经绑定送到控件，确定后再从控件读回。
    /// </summary>
    public partial class PortSelectWindow : Window, INotifyPropertyChanged
    {
        private string _titleTop;
        private string _firstLabel;
        private string _secondLabel;
        private List<SelectItem> _firstItems;
        private List<SelectItem> _secondItems;
        private object _firstSelectedValue;
        private object _secondSelectedValue;
        private SelectItem _firstSelectedItem;
        private SelectItem _secondSelectedItem;
        /// <summary>
        /// Held as object, not int, so whatever the bound input holds is kept as it is and checked
        /// in Ok_Click.
        /// </summary>
        private object _maxInput;

        public string TitleTop { get => _titleTop; set => Set(ref _titleTop, value); }
        public string FirstLabel { get => _firstLabel; set => Set(ref _firstLabel, value); }
        public string SecondLabel { get => _secondLabel; set => Set(ref _secondLabel, value); }
        public List<SelectItem> FirstItems { get => _firstItems; set => Set(ref _firstItems, value); }
        public List<SelectItem> SecondItems { get => _secondItems; set => Set(ref _secondItems, value); }
        public object FirstSelectedValue { get => _firstSelectedValue; set => Set(ref _firstSelectedValue, value); }
        public object SecondSelectedValue { get => _secondSelectedValue; set => Set(ref _secondSelectedValue, value); }
        public SelectItem FirstSelectedItem { get => _firstSelectedItem; set => Set(ref _firstSelectedItem, value); }
        public SelectItem SecondSelectedItem { get => _secondSelectedItem; set => Set(ref _secondSelectedItem, value); }
        public object MaxInput { get => _maxInput; set => Set(ref _maxInput, value); }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the property name, so setting MaxInput raises PropertyChanged
        /// for "MaxInput". There is no equality check, so every assignment notifies, even one that
        /// repeats the same value.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public PortSelectWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            DataContext = this;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // 缓存大小须为整数，调用者用 int.Parse 读回
            if (!int.TryParse(MaxInput?.ToString(), out _))
            {
                // For example "64" passes, while "64.5", an empty box or a null MaxInput fails,
                // and the window stays open with no result set.
                MessageBox.Show("缓存大小必须是整数！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Setting DialogResult closes a dialog shown with ShowDialog, which then returns true.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;
    }
}
