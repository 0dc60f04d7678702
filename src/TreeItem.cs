/*
 * Holds one node of a bindable navigation tree: a display name, a visibility, child nodes, a
 * content object of any kind and a selection flag. Name and Visible raise PropertyChanged on every
 * assignment, even when the value is unchanged. IsSelected raises it only when the value actually
 * changes. MainWindow navigates to a node only when its Content is not null.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.CompilerServices;
using System.Windows;


namespace Power_Quality_Analyser
{
    /// <summary>
    /// TreeItem类，用于表示树形结构数据项
    /// 实现了INotifyPropertyChanged接口，支持属性变更通知
    /// </summary>
    public class TreeItem : INotifyPropertyChanged
    {
        /// <summary>
        /// 名称属性，获取树节点名称
        /// </summary>
        private string _name;
        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Starts as Visibility.Visible, the enum's zero value, until it is set.
        /// </summary>
        private Visibility _visible;

        public Visibility Visible
        {
            get => _visible;
            set { _visible = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// 子项集合，表示当前节点的所有子节点
        /// </summary>
        public ObservableCollection<TreeItem> Children { get; set; }

        /// <summary>
        /// 内容对象，存储节点对应的数据
        /// </summary>
        public object Content { get; set; }

        /// <summary>
        /// 选中状态属性，表示节点是否被选中
        /// 当值发生变化时会触发PropertyChanged事件
        /// </summary>
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 构造函数，初始化子项集合
        /// </summary>
        public TreeItem()
        {
            // Created here so a new node can take children at once; the setter can still replace
            // the collection, and replacing it raises no notification.
            Children = new ObservableCollection<TreeItem>();
        }

        /// <summary>
        /// 属性变更事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 触发属性变更事件的方法
        /// </summary>
        /// <param name="propertyName">发生变更的属性名称</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
