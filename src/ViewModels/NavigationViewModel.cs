/*
 * Builds a fixed three-group navigation tree whose leaf entries hold page views created with the
 * shared serial port service and main view model. It also keeps a short history list of visited
 * entries that drives back navigation. NavigateTo and NavigateWithParameter push onto that list,
 * and the list is capped at three, so a fourth push evicts the oldest entry and runs Cleanup on
 * its view model when that view model is ICleanable. NavigateBack pops and cleans the top entry
 * and reselects the one below it. Picking an entry from the first two groups trims the history
 * down to its top entry through the SelectedItem setter. Cleanup releases every view model in the
 * history and leaves both collections null.
 */
using Power_Quality_Analyser.Views;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// 导航视图模型，为ICleanable接口的实现类
    /// </summary>
    public class NavigationViewModel : ViewModelBase, ICleanable
    {
        /// <summary>
        /// Backing field for SelectedItem; every navigation path ends by assigning SelectedItem, so
        /// this always holds the page shown.
        /// </summary>
        private TreeItem _selectedItem;
        /// <summary>
        /// Group order matters: the SelectedItem setter treats children of index 0 and index 1 as
        /// menu pages, and the third group's entries have no Content.
        /// </summary>
        public ObservableCollection<TreeItem> NavigationItems { get; set; }
        public ICommand NavigateCommand { get; set; } //注：未使用
        public ICommand NavigateBackCommand { get; set; }//注：未使用
        public ICommand NavigateToSpecialPageCommand { get; set; } //注：未使用

        //注：用于跳转至特殊页面，包括趋势图设置页，趋势图界面
        // 添加一个用于存储导航历史的堆栈
        private List<TreeItem> _navigationStack = new List<TreeItem>();

        /// <summary>
        /// Every page view is built eagerly here, one instance per entry, so navigating to an entry
        /// again reuses the same Content object and its view model.
        /// </summary>
        public NavigationViewModel(ISerialPortService serialPortService,MainViewModel viewModel)
        {
            // 初始化导航项
            NavigationItems = new ObservableCollection<TreeItem>
            {
                new TreeItem { Name = "实时数据",Children = new ObservableCollection<TreeItem>{
                    new TreeItem{Name = "",Visible = Visibility.Collapsed,Content = new HomeView (serialPortService,viewModel)}, //首页视图
                    new TreeItem{Name = "波形",Visible = Visibility.Visible,Content =new WaveformView(serialPortService,viewModel)}, //波形视图
                    new TreeItem{Name = "谐波",Visible = Visibility.Visible,Content =new HarmonicView(serialPortService,viewModel)}, //谐波视图
                    new TreeItem{Name = "功率电能",Visible = Visibility.Visible,Content =new WTableView(serialPortService,viewModel)}} //表格视图
                },
                new TreeItem{Name = "历史监测记录",Children = new ObservableCollection<TreeItem>{
                    new TreeItem{Name = "趋势图记录",Visible = Visibility.Visible,Content =new TrendView(serialPortService,viewModel)},
                    new TreeItem{Name = "告警记录",Visible = Visibility.Visible,Content =new AlarmView(serialPortService,viewModel)},
                    new TreeItem{Name = "暂态记录",Visible = Visibility.Visible,Content =new TransientView(serialPortService,viewModel)},
                    new TreeItem{Name = "启动电流",Visible = Visibility.Visible,Content =new InrushView(serialPortService,viewModel)},
                    new TreeItem{Name = "截图",Visible = Visibility.Visible,Content =new PhotosView(serialPortService,viewModel)},

                }},
                new TreeItem{Name = "仪器状态信息",Children = new ObservableCollection<TreeItem>{
                    new TreeItem{Name = "未连接仪器",Visible = Visibility.Collapsed,Content =null},//（数据取BaseSetting界面 ViewModel 中的属性NumString）
                    new TreeItem{Name = "USB 921600bps",Visible = Visibility.Collapsed,Content =null}, //注：功能未实现
                    new TreeItem{Name = "----",Visible = Visibility.Collapsed,Content =null},
                    new TreeItem{Name = "仪器时间",Visible = Visibility.Collapsed,Content =null}, //注：功能未实现
                    new TreeItem{Name = "----",Visible = Visibility.Collapsed,Content =null},
                    new TreeItem{Name = "电池电量 -- %",Visible = Visibility.Collapsed,Content =null}, //注：功能未实现
                }}
            };

            // 将选中项初始化为第一个项（首页视图）
            SelectedItem = NavigationItems[0].Children[0];


            // 初始化返回命令
            NavigateBackCommand = new RelayCommand(
                NavigateBack,
                () => CanNavigateBack());

        }

        /// <summary>
        /// 被选中的TreeItem项 
        /// </summary>
        public TreeItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                // Assigning the current item again does nothing, so it raises no notification and
                // does not trim the history.
                if (_selectedItem != value)
                {
                    // IsSelected follows every change, so the tree highlights the page shown even
                    // when it was opened from the menu or by code, and a click on another entry
                    // always raises SelectedItemChanged.
                    if (_selectedItem != null && value != null)
                    {
                        _selectedItem.IsSelected = false;
                    }

                    _selectedItem = value;

                    if (_selectedItem != null && value != null)
                    {
                        _selectedItem.IsSelected = true;
                    }

                    OnPropertyChanged(nameof(SelectedItem));
                    // A page reached through NavigateWithParameter that is outside both groups
                    // does not trigger trimming. Example: with history [A, S], NavigateTo(B)
                    // pushes B first, then this check trims the history to [B], cleaning A and S.
                    if(NavigationItems[0].Children.Contains(value) || NavigationItems[1].Children.Contains(value))  //当点击界面和监测记录界面时，清除临时导航栈
                    {
                        NavToMenuClear();
                    }                   
                }
            }
        }

        // 封装等效于导航页面的方法
        /// <summary>
        /// 将TreeItem项等效为导航页面，并添加至导航堆栈
        /// </summary>
        /// <param name="view"></param>
        public void NavigateTo(TreeItem view) 
        {
            // The page already shown is not pushed again, so repeated picks cannot fill the stack.
            if (view == SelectedItem) { return; }
            // 将视图添加到导航历史堆栈，用于导航返回
            _navigationStack.Add(view); 

            // 设置要导航到的视图
            SelectedItem = view;

            // This limit is only reached when the new page is not a menu page, because selecting a
            // menu page has already trimmed the history to one entry.
            if (_navigationStack.Count > 3)                                  //只允许3个元素，即3个页面
            {
                // 调用第一个 UserControl 的 DataContext 中的 Cleanup 方法
                if (_navigationStack[0].Content is FrameworkElement frameworkElement &&
                    frameworkElement.DataContext is ICleanable cleanableViewModel)
                {
                    // The evicted page's view model is cleaned before its entry is removed, while
                    // it can still be reached through the list.
                    cleanableViewModel.Cleanup();
                }
                _navigationStack.RemoveAt(0);                                 //元素数量为4时，移除第一个元素（最老的元素）
            }

            // Makes WPF query CanExecute again so that NavigateBackCommand's enabled state follows
            // the new history count.
            CommandManager.InvalidateRequerySuggested();
        }

        // 封装等效于返回导航页面的方法
        /// <summary>
        /// 返回界面或特殊界面的原导航界面
        /// </summary>
        public void NavigateBack()
        {
            // The top entry is the page shown, so at least one more entry is needed as a target;
            // otherwise the call does nothing.
            if (_navigationStack.Count > 1)                             // 确保堆栈中至少存在两个视图
            {
                // 其实就是先移除当前视图，然后设置上一个视图为导航目标
                // 调用最后一个 UserControl 的 DataContext 中的 Cleanup 方法
                if (_navigationStack[_navigationStack.Count - 1].Content is FrameworkElement frameworkElement &&
                    frameworkElement.DataContext is ICleanable cleanableViewModel)
                {
                    // Only the page being left is cleaned; the target page keeps its state.
                    cleanableViewModel.Cleanup();
                }
                _navigationStack.RemoveAt(_navigationStack.Count - 1);

                // If the target is a menu page, the setter runs NavToMenuClear. Example: [A, S]
                // becomes [A] and A is selected; the clearing loop starts at index -1 and removes
                // nothing.
                SelectedItem = _navigationStack[_navigationStack.Count - 1];

            }

        }

        /// <summary>
        /// 界面跳转至特殊界面
        /// </summary>
        /// <param name="view"></param>
        /// <param name="parameter"></param>
        public void NavigateWithParameter(TreeItem view, object parameter)
        {
            // A null view is ignored: nothing is pushed and the selection is unchanged.
            if (view != null)
            {
                if (view.Content is IParameterReceiver parameterReceiver)
                {
                    // The parameter goes to the Content itself, not its DataContext, and it is
                    // delivered before selection so the page has its data when it is shown.
                    parameterReceiver.ReceiveParameter(parameter);                                          
                }

                // Unlike NavigateTo, there is no check against the page already shown, so the same
                // entry can be pushed twice.
                _navigationStack.Add(view);

                SelectedItem = view;

                if (_navigationStack.Count > 3)                                  //只允许3个元素，即3个页面
                {
                    // 调用第一个 UserControl 的 DataContext 中的 Cleanup 方法
                    if (_navigationStack[0].Content is FrameworkElement frameworkElement &&
                        frameworkElement.DataContext is ICleanable cleanableViewModel)
                    {
                        cleanableViewModel.Cleanup();
                    }
                    _navigationStack.RemoveAt(0);                                 //元素数量为4时，移除第一个元素（最老的元素）
                }
                // Same re-query as in NavigateTo.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        // 添加一个方法来决定是否可以返回上一页
        /// <summary>
        /// 返回界面有效性
        /// </summary>
        /// <returns></returns>
        private bool CanNavigateBack()
        {
            // 只有在堆栈中有历史记录时才允许返回
            return _navigationStack.Count > 1;
        }

        /// <summary>
        /// 将大部分导航堆栈及相应界面清楚掉
        /// </summary>
        private void NavToMenuClear()                                           //目前用在特殊界面向导航界面跳转时，当当前页为功能与状态界面时
        {
            // The loop walks backwards so that RemoveAt never shifts an index it has not visited
            // yet, and it starts below the top entry so the top entry stays. Example: [A, S, B]
            // removes S, then A, leaving [B].
            for ( int i = _navigationStack.Count - 2; i >= 0; i--)              //从倒数第二个开始
            {
                TreeItem treeItem = _navigationStack[i];
                _navigationStack.RemoveAt(i);  //页面从栈里减去

                // An earlier entry of the page now shown (menu page M, special page S, then M
                // again) is only dropped: its view model is still in use.
                if (treeItem != _selectedItem && treeItem.Content is FrameworkElement frameworkElement &&
                       frameworkElement.DataContext is ICleanable cleanableViewModel)
                {
                    cleanableViewModel.Cleanup();
                }
            }
        }

        /// <summary>
        /// 将历史监测记录下的所有界面相关数据清理掉。
        /// </summary>
        public void ClearHistoryPage()  //交给导航页面视图的cleanup方法调用
        {
            // Cleans each history entry whose view model is ICleanable.
            foreach (var treeItem in _navigationStack)
            {
                // 调用每个 UserControl 的 DataContext 中的 Cleanup 方法
                if (treeItem.Content is FrameworkElement frameworkElement &&
                        frameworkElement.DataContext is ICleanable cleanableViewModel)
                {
                    cleanableViewModel.Cleanup();                          //ICleanable接口的实现类，即趋势图记录、告警记录、截图界面的viewmodel类
                    // Extra view models held by these two views are cleaned only when the view's
                    // DataContext is also ICleanable, because the check sits inside the outer
                    // condition.
                    if (treeItem.Content is TrendTypeView trendTypeView)
                    {
                        trendTypeView.TrendVM?.Cleanup();
                    }
                    if (treeItem.Content is TranRecordView tranRecordView)
                    {
                        tranRecordView.transientViewModel?.Cleanup();
                    }
                }
            }
            // Emptying the history makes CanNavigateBack false.
            _navigationStack.Clear();

        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public void Cleanup()
        {
            // 清理资源
            SelectedItem = null;

            // SelectedItem is set to null first, and no group holds a null child, so that
            // assignment does not run NavToMenuClear; the history is cleaned here instead.
            ClearHistoryPage();

            NavigationItems?.Clear();
            NavigationItems = null;

            _navigationStack?.Clear();
            _navigationStack = null;
        }

    }
}
