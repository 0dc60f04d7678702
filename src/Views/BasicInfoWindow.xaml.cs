/*
 * Collects the descriptive fields of a report and hands them back through Result and CloseReason.
 * The constructor stores the selected files, whose values are time-range strings, and
 * InitializeData clears every field and fills the monitoring time from those ranges; SetValues can
 * then refill the other fields from an earlier Result. Previous and Next both copy the text boxes
 * into Result through SaveResult and close with NO or OK, while Cancel, or a close with no reason
 * set, reports Cancel without touching Result.
 */
using Power_Quality_Analyser;
using Power_Quality_Analyser.Model;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Power_Quality_Analyser.Views
{
    public partial class BasicInfoWindow : Window, INotifyPropertyChanged
    {
        private string _windowTitle = "报告基本信息";

        public string WindowTitle
        {
            get => _windowTitle;
            set
            {
                // Raises PropertyChanged only when the title actually differs, so assigning the
                // same text again sends no notification.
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

        /// <summary>
        /// Maps each selected file to its time-range text in the form "start - end"; only the
        /// values are read, and only by InitializeData.
        /// </summary>
        public Dictionary<string, string> _selectedFiles = new Dictionary<string, string>();
        /// <summary>
        /// Stays null until SaveResult runs; Cancel never assigns it, so after a cancel it still
        /// holds whatever an earlier Previous or Next saved, if anything.
        /// </summary>
        public ReportBasicInfo Result { get; private set; }
        public DialogCloseReason CloseReason { get; private set; }

        // 构造函数用于初始化独立窗口
        public BasicInfoWindow(Window owner, Dictionary<string, string> selectedFiles)
        {
            // The files must be stored before InitializeData reads them, and InitializeData must
            // follow InitializeComponent because it writes to the named text boxes.
            Owner = owner;
            _selectedFiles = selectedFiles;
            InitializeComponent();
            this.DataContext = this; 
            InitializeData();
        }


        /// <summary>
        /// 恢复已保存的数据（当导航回此窗口时）
        /// </summary>
        public void SetValues(ReportBasicInfo previousValues)
        {
            // A null argument leaves the freshly initialised form as it is; MonitoringTime is not
            // restored, so the range computed from the current file selection is kept.
            if (previousValues == null) return;

            try
            {
                // 恢复各字段数据
                MonitoringLocationTextBox.Text = previousValues.MonitoringLocation ?? "";
                // 监测时间区间是自动设置的，不需要恢复
                MonitoringLineTextBox.Text = previousValues.MonitoringLine ?? "";
                VoltageLevelTextBox.Text = previousValues.VoltageLevel ?? "";
                PTValueTextBox.Text = previousValues.PTValue ?? "";
                CTValueTextBox.Text = previousValues.CTValue ?? "";
                BaseShortCircuitTextBox.Text = previousValues.BaseShortCircuitCapacity ?? "";
                MinShortCircuitTextBox.Text = previousValues.MinShortCircuitCapacity ?? "";
                UserAgreementTextBox.Text = previousValues.UserAgreementCapacity ?? "";
                PowerSupplyTextBox.Text = previousValues.PowerSupplyCapacity ?? "";
                TestingUnitTextBox.Text = previousValues.TestingUnit ?? "";
                NominalVoltageTextBox.Text = previousValues.NominalVoltage ?? "";
                WorkingConditionTextBox.Text = previousValues.WorkingCondition ?? "";
            }
            catch (Exception ex)
            {
                // On any failure every field is cleared again and the time range recomputed, so no
                // half-restored form is left behind.
                System.Console.WriteLine("恢复数据时出错: " + ex.Message);
                // 恢复失败时初始化默认值
                InitializeData();
            }
        }

        private void BtnPrevious_Click(object sender, RoutedEventArgs e)
        {
            // 保存当前窗口数据，然后返回上一个窗口
            SaveResult();
            // NO tells the caller to step back rather than finish, with the entered values already
            // kept in Result.
            CloseReason = DialogCloseReason.NO;
            Close();
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 保存数据
                SaveResult();
                CloseReason = DialogCloseReason.OK;
                Close();
            }
            catch (FormatException)
            {
                MessageBox.Show("数值格式错误，请输入有效的数字！", "输入错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"错误: {ex.Message}", "输入错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies each text box verbatim, including the computed monitoring time, with no trimming
        /// or parsing; every call replaces Result with a new object.
        /// </summary>
        private void SaveResult()
        {
            Result = new ReportBasicInfo
            {
                MonitoringLocation = MonitoringLocationTextBox.Text,
                MonitoringTime = MonitoringTimeTextBox.Text,
                MonitoringLine = MonitoringLineTextBox.Text,
                VoltageLevel = VoltageLevelTextBox.Text,
                PTValue = PTValueTextBox.Text,
                CTValue = CTValueTextBox.Text,
                BaseShortCircuitCapacity = BaseShortCircuitTextBox.Text,
                MinShortCircuitCapacity = MinShortCircuitTextBox.Text,
                UserAgreementCapacity = UserAgreementTextBox.Text,
                PowerSupplyCapacity =PowerSupplyTextBox.Text,
                TestingUnit = TestingUnitTextBox.Text,
                NominalVoltage = NominalVoltageTextBox.Text,
                WorkingCondition = WorkingConditionTextBox.Text
            };

        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseReason = DialogCloseReason.Cancel;
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only a close that no button has labelled becomes Cancel, so callers read OK, NO or
            // Cancel but never None.
            if (CloseReason == DialogCloseReason.None)
            {
                CloseReason = DialogCloseReason.Cancel;
            }
        }

        private void InitializeData()
        {
            // 计算时间区间字符串
            MonitoringLocationTextBox.Text = "";

            string timeRange = "";
            // With one file its range text is used exactly as stored, without parsing or
            // reformatting; with no files the range stays empty.
            if (_selectedFiles.Count == 1)
            {
                // 单选文件：直接使用该文件的时间区间
                timeRange = _selectedFiles.Values.First();
            }
            if (_selectedFiles.Count > 1)
            {
                // The sentinels start at opposite extremes so that the first range that parses
                // sets both of them.
                DateTime earliestTime = DateTime.MaxValue;
                DateTime latestTime = DateTime.MinValue;

                // 批量选择：计算最早开始和最晚结束时间
                foreach (var timeRangeStr in _selectedFiles.Values)
                {
                    if (string.IsNullOrEmpty(timeRangeStr)) continue;

                    // 时间区间格式：开始时间 - 结束时间（如 "2024-04-01 00:00:00 - 2024-04-01 23:59:59"）
                    var parts = timeRangeStr.Split(new[] { " - " }, StringSplitOptions.RemoveEmptyEntries);
                    // Entries that do not split into exactly two parts around " - ", or whose
                    // halves DateTime.TryParse rejects under the current culture, are skipped
                    // without notice.
                    if (parts.Length != 2) continue;

                    string startPart = parts[0].Trim();
                    string endPart = parts[1].Trim();

                    // 解析开始和结束时间
                    if (DateTime.TryParse(startPart, out DateTime startTime) &&
                        DateTime.TryParse(endPart, out DateTime endTime))
                    {
                        // 更新最早开始时间
                        if (startTime < earliestTime)
                            earliestTime = startTime;

                        // 更新最晚结束时间
                        if (endTime > latestTime)
                            latestTime = endTime;
                    }
                }

                // 合成最早开始到最晚结束的时间区间
                if (earliestTime == DateTime.MaxValue || latestTime == DateTime.MinValue)
                {
                    // Reached when no entry parsed, so several files whose ranges are all
                    // unreadable give an empty field.
                    timeRange = "";
                }
                else
                {
                    // For ranges A - B and C - D where A is the earlier start and D the later end,
                    // the result is A - D, reformatted as yyyy-MM-dd HH:mm:ss whatever format the
                    // inputs used; any gap between the files is covered by the combined span.
                    timeRange = $"{earliestTime:yyyy-MM-dd HH:mm:ss} - {latestTime:yyyy-MM-dd HH:mm:ss}";
                }
            }

            // 设置监测时间文本框的值
            MonitoringTimeTextBox.Text = timeRange;
            // The remaining fields start blank; SetValues may fill them afterwards.
            MonitoringLineTextBox.Text = "";
            VoltageLevelTextBox.Text = "";
            PTValueTextBox.Text = "";
            CTValueTextBox.Text = "";
            BaseShortCircuitTextBox.Text = "";
            MinShortCircuitTextBox.Text = "";
            UserAgreementTextBox.Text = "";
            PowerSupplyTextBox.Text = "";
            TestingUnitTextBox.Text = "";
            NominalVoltageTextBox.Text = "";
            WorkingConditionTextBox.Text = "";
        }
    }
}
