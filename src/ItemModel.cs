/*
 * Bindable item with circle text, main text and a brush. Only MainText notifies bindings when it
 * changes, so CircleText and Color should be set before a binding reads them, because later
 * assignments to them raise no PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Power_Quality_Analyser
{
    /// <summary>
    /// ItemModel类，用于表示具有通知功能的项目数据模型
    /// 实现了INotifyPropertyChanged接口以支持数据绑定
    /// </summary>
    public class ItemModel : INotifyPropertyChanged
    {
        private string _mainText;

        /// <summary>
        /// 获取或设置 CircleText属性
        /// </summary>
        public string CircleText { get; set; }

        /// <summary>
        /// 获取或设置MainText属性，当值改变时触发属性更改通知
        /// </summary>
        public string MainText
        {
            get => _mainText;
            set
            {
                // Strings compare by value, so assigning text equal to the current text raises no
                // notification.
                if (_mainText != value)
                {
                    _mainText = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// 获取或设置Color属性
        /// </summary>
        public Brush Color { get; set; }

        /// <summary>
        /// 实现INotifyPropertyChanged接口的事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 触发属性更改通知的方法
        /// </summary>
        /// <param name="propertyName">发生更改的属性名称</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName supplies "MainText" when this is called from that setter, and the
            // null-conditional call skips raising when nothing is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
    }
}
