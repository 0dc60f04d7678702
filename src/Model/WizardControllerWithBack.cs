/*
 * Drives a modal, multi-step report wizard: file selection, report-content selection, standard
 * values, basic information and a confirmation summary. Each step opens a dialog, and the dialog's
 * CloseReason decides the move: OK stores the result and opens the next step, NO stores it and
 * goes back one step, and Cancel raises WizardCancelled. Steps call ShowStep recursively, so the
 * bool? from RunWizard is whatever the last dialog in the chain produced, and it is true only when
 * the summary is confirmed. SelectedSheets, StandardValues and BasicInfo are fed back into their
 * dialogs when a step is revisited, so edits survive moving back and forth.
 */
using Power_Quality_Analyser.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Power_Quality_Analyser.Model
{
    public class WizardControllerWithBack
    {
        /// <summary>
        /// Member order matters: ShowStep stores the cast value in currentStep, and FormatFormTitle
        /// derives the displayed step number from it.
        /// </summary>
        private enum WizardStep
        {
            FileSelection,
            ReportSelection,
            StandardValues,
            BasicInfo,
            Summary
        }
        private Window owner;
        private string folderPath;
        /// <summary>
        /// Maps each file name to its start–end time text, filled by GetFileRecords when the wizard
        /// starts with a type other than 0.
        /// </summary>
        private Dictionary<string, string> fileRecords;

        /// <summary>
        /// No step assigns this; it is supplied through SetFiles, and both the basic-info dialog
        /// and GetSummary read it.
        /// </summary>
        public Dictionary<string, string> SelectedFiles { get; private set; }
        public List<string> SelectedSheets { get; private set; }
        public StandardValues StandardValues { get; private set; }
        public ReportBasicInfo BasicInfo { get; private set; }
        private int currentStep = 0;

        /// <summary>
        /// Arguments are the step's enum value, its title and a direction flag.
        /// </summary>
        public event Action<int, string, bool> StepChanged; // 步骤变化事件
        public event Action WizardCompleted; // 完成回调
        public event Action WizardCancelled; // 取消回调
        
        /// <summary>
        /// 0 starts at report selection and skips the file step; any other value starts with the
        /// folder scan.
        /// </summary>
        private int reportType = 1; // 报告类型标志

        public WizardControllerWithBack(Window owner, string folderPath = "")
        {
            this.owner = owner;
            this.folderPath = folderPath;
        }

        /// <summary>
        /// Type 0 goes straight to report selection without scanning the folder. Otherwise the
        /// folder is scanned first, and an empty result ends the wizard with an error message and
        /// WizardCancelled. Exceptions thrown anywhere along the recursive step chain surface in
        /// the catch below, which also raises cancellation.
        /// </summary>
        public bool? RunWizard(int type=1)
        {
            try
            {
                reportType = type;
                if(reportType == 0)
                {
                    return ShowStep(WizardStep.ReportSelection);
                }
                // 获取文件列表
                fileRecords = GetFileRecords();
                if (fileRecords.Count == 0)
                {
                    MessageBox.Show("指定文件夹中未找到文件。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    WizardCancelled?.Invoke();
                    return false;
                }
                
                return ShowStep(WizardStep.FileSelection);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"错误: {ex.Message}", "向导错误", MessageBoxButton.OK, MessageBoxImage.Error);
                WizardCancelled?.Invoke();
                return false;
            }
        }

        private bool? ShowStep(WizardStep step)
        {
            // 更新当前步骤
            currentStep = (int)step;
            string stepName = GetStepTitle(step);
            // currentStep is overwritten on every transition, including backward ones, and
            // subscribers are notified before the step's dialog opens. The direction flag passed
            // here is true for every transition.
            OnStepChanged((int)step, stepName, true);

            switch (step)
            {
                case WizardStep.FileSelection:
                    return ShowFileSelectionStep();

                case WizardStep.ReportSelection:
                    return ShowReportSelectionStep();

                case WizardStep.StandardValues:
                    return ShowStandardValuesStep();

                case WizardStep.BasicInfo:
                    return ShowBasicInfoStep();

                case WizardStep.Summary:
                    return ShowSummaryStep();

                default:
                    WizardCancelled?.Invoke();
                    return false;
            }
        }

        private bool? ShowFileSelectionStep()
        {
            return false;
        }

        /// <summary>
        /// Stores the caller's dictionary itself, not a copy, so later changes to it are seen by
        /// the basic-info step and the summary.
        /// </summary>
        public void SetFiles(Dictionary<string, string> selectedFiles)
        {
            this.SelectedFiles = selectedFiles;
        }

        /// <summary>
        /// Restores the previously chosen sheets, if any, before showing the dialog, so a revisit
        /// shows the earlier choice.
        /// </summary>
        private bool? ShowReportSelectionStep()
        {
            var reportWindow = new ReportSelectionWindow(Application.Current.MainWindow);
            reportWindow.WindowTitle = FormatFormTitle(WizardStep.ReportSelection);
            
            // With type 0 this is the first step, so the Previous button is hidden.
            if (reportType == 0)
            {
                reportWindow.HavePrevious = Visibility.Collapsed;
            }

            if (SelectedSheets != null)
            {
                reportWindow.SetSelectedSheets(SelectedSheets);
            }

            reportWindow.ShowDialog();
            if(reportWindow.CloseReason == DialogCloseReason.Cancel)
            {
                WizardCancelled?.Invoke();
                return false;
            }
            else if(reportWindow.CloseReason == DialogCloseReason.OK)
            {
                SelectedSheets = reportWindow.SelectedSheets;
                return ShowStep(WizardStep.StandardValues);
            }
            else if(reportWindow.CloseReason == DialogCloseReason.NO)
            {
                // For type 0 there is no earlier step, so NO is treated as a cancellation.
                if (reportType == 0)
                {
                    WizardCancelled?.Invoke();
                    return false;
                }
                else
                {
                    // 后退到文件选择步骤
                    SelectedSheets = reportWindow.SelectedSheets;
                    return ShowStep(WizardStep.FileSelection);
                }
            }

            // A close reason other than Cancel, OK or NO ends the wizard with false and raises
            // neither completion nor cancellation; the other steps handle it the same way.
            return false;
        }

        private bool? ShowStandardValuesStep()
        {
            // The standards dialog is built from SelectedSheets, so an empty selection warns the
            // user and sends them back to report selection.
            if (SelectedSheets == null || SelectedSheets.Count == 0)
            {
                MessageBox.Show("请先选择报告类型。", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                return ShowStep(WizardStep.ReportSelection);
            }

            var standardsWindow = new StandardValuesWindow(SelectedSheets, Application.Current.MainWindow);
            standardsWindow.WindowTitle = FormatFormTitle(WizardStep.StandardValues);

            if (StandardValues != null)
            {
                standardsWindow.SetValues(StandardValues);
            }

            standardsWindow.ShowDialog();
            if (standardsWindow.CloseReason == DialogCloseReason.Cancel)
            {
                WizardCancelled?.Invoke();
                return false;
            }
            else if (standardsWindow.CloseReason == DialogCloseReason.OK)
            {
                StandardValues = standardsWindow.Result;
                return ShowStep(WizardStep.BasicInfo);
            }
            else if (standardsWindow.CloseReason == DialogCloseReason.NO)
            {
                // On NO the edited values are kept as well, so returning to this step later shows
                // them again.
                StandardValues = standardsWindow.Result;
                // 后退到报告选择步骤
                return ShowStep(WizardStep.ReportSelection);
            }

            return false;
        }

        private bool? ShowBasicInfoStep()
        {
            // The dialog receives SelectedFiles, which stays null unless SetFiles was called.
            var basicInfoWindow = new BasicInfoWindow(Application.Current.MainWindow, SelectedFiles);
            basicInfoWindow.WindowTitle = FormatFormTitle(WizardStep.BasicInfo);

            if (BasicInfo != null)
            {
                basicInfoWindow.SetValues(BasicInfo);
            }

            basicInfoWindow.ShowDialog();
            if (basicInfoWindow.CloseReason == DialogCloseReason.Cancel)
            {
                WizardCancelled?.Invoke();
                return false;
            }
            else if (basicInfoWindow.CloseReason == DialogCloseReason.OK)
            {
                BasicInfo = basicInfoWindow.Result;
                return ShowStep(WizardStep.Summary);
            }
            else if (basicInfoWindow.CloseReason == DialogCloseReason.NO)
            {
                BasicInfo = basicInfoWindow.Result;
                // 后退到标准值设置步骤
                return ShowStep(WizardStep.StandardValues);
            }

            return false;
        }

        private bool? ShowSummaryStep()
        {
            // The summary text is built at this point from the values collected in the earlier
            // steps.
            var summaryWindow = new ConfirmationWindow(Application.Current.MainWindow, GetSummary());
            summaryWindow.WindowTitle = FormatFormTitle(WizardStep.Summary);
            summaryWindow.ShowDialog();
            if(summaryWindow.CloseReason == DialogCloseReason.Cancel)
            {
                WizardCancelled?.Invoke();
                return false;
            }
            else if (summaryWindow.CloseReason == DialogCloseReason.OK)
            {
                // This is the only path that raises WizardCompleted and returns true.
                WizardCompleted?.Invoke();
                return true;
            }
            else if(summaryWindow.CloseReason == DialogCloseReason.NO)
            {
                // 后退到基本信息步骤
                return ShowStep(WizardStep.BasicInfo);
            }

            return false;
        }

        /// <summary>
        /// Numbers the title from the enum position, out of 5. For type 0 the file step is never
        /// shown, so both numbers drop by one: StandardValues (index 2) reads (3/5) normally and
        /// (2/4) for type 0.
        /// </summary>
        private string FormatFormTitle(WizardStep step)
        {
            int stepNumber = (int)step + 1;
            // 在后退时保持相同的步骤号计算方式
            int stepCount = 5;
            string stepTitle = GetStepTitle(step);
            
            if (reportType == 0)
            {
                return $"{stepTitle} ({stepNumber-1}/{stepCount-1})";
            }
            else
            {
                return $"{stepTitle} ({stepNumber}/{stepCount})";
            }
        }

        private string GetStepTitle(WizardStep step)
        {
            switch (step)
            {
                case WizardStep.FileSelection:
                    return "选择文件";

                case WizardStep.ReportSelection:
                    return "选择报告内容";

                case WizardStep.StandardValues:
                    return "设置标准值";

                case WizardStep.BasicInfo:
                    return "基本信息";

                case WizardStep.Summary:
                    return "确认";
                default:
                    return "未知步骤";
            }
        }

        /// <summary>
        /// Builds a name-to-time-range map for every file in folderPath from its first 20 bytes.
        /// Files shorter than 20 bytes, or whose first byte is outside 32–34, are left out. A file
        /// that cannot be opened, or whose header gives an invalid date, is listed with an error
        /// text instead. A missing folder shows a message and returns an empty map, which RunWizard
        /// then treats as no files found.
        /// </summary>
        private Dictionary<string, string> GetFileRecords()
        {
            var records = new Dictionary<string, string>();
            if (!Directory.Exists(folderPath))
            {
                MessageBox.Show("文件夹不存在：" + folderPath, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return records;
            }

            foreach (string file in Directory.GetFiles(folderPath))
            {
                try
                {
                    using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                    {
                        byte[] buff = new byte[20];
                        if (fs.Read(buff, 0, 20) < 20) continue;

                        byte typeId = buff[0];
                        if (typeId < 32 || typeId > 34) continue;

                        // BitConverter reads these two-byte fields in the machine's byte order.
                        ushort minsInterval = BitConverter.ToUInt16(buff, 2);
                        ushort valInterval = BitConverter.ToUInt16(buff, 4);

                        byte month = buff[7];
                        byte day = buff[8];
                        ushort year = (ushort)(2000 + buff[9]);
                        byte hour = buff[16];
                        byte min = buff[17];
                        byte sec = buff[18];

                        DateTime startTime = new DateTime(year, month, day, hour, min, sec);
                        // The span is the product of the two fields minus one second: with 60 and
                        // 24 it is 1439 s, so a start of 08:00:00 ends at 08:23:59.
                        TimeSpan totalDuration = TimeSpan.FromSeconds(minsInterval * valInterval - 1);
                        DateTime endTime = startTime.Add(totalDuration);

                        string record = $"{startTime:yyyy-MM-dd HH:mm:ss} - {endTime:yyyy-MM-dd HH:mm:ss}";
                        records[Path.GetFileName(file)] = record;
                    }
                }
                catch
                {
                    // Covers both open failures and out-of-range header dates, which make the
                    // DateTime constructor throw.
                    records[Path.GetFileName(file)] = "错误：格式无效";
                }
            }

            return records;
        }

        /// <summary>
        /// Returns a placeholder when files, sheets or basic info are missing; with type 0 and no
        /// SetFiles call this always happens. Otherwise it lists each file numbered with its value,
        /// then each sheet, then the basic-info fields one per line.
        /// </summary>
        private string GetSummary()
        {
            string newLine = Environment.NewLine;

            if (SelectedFiles == null || SelectedSheets == null || BasicInfo == null)
                return "向导未完成。";

            string text = "=== 报告生成汇总 ===";
            text += newLine;
            text += $"已选文件 ({SelectedFiles.Count} 个):";
            text += newLine;

            int i = 1;
            foreach (var file in SelectedFiles)
            {
                text += $"{i}. {file.Key}   {file.Value}";
                text += newLine;
                i++;
            }
            text += newLine;
            text += $"报告类型 ({SelectedSheets.Count} 种):";
            text += newLine;
            foreach (var sheet in SelectedSheets)
            {
                text += $"• {sheet}";
                text += newLine;
            }
            text += newLine;
            text += "基本信息:";
            text += newLine;

            text += "• 检测单位: " + BasicInfo.TestingUnit;
            text += newLine;
            text += "• 监测地点: " + BasicInfo.MonitoringLocation;
            text += newLine;
            text += "• 监测时间: " + BasicInfo.MonitoringTime;
            text += newLine;
            text += "• 监测线路: " + BasicInfo.MonitoringLine;
            text += newLine;
            text += "• 电压等级 (V): " + BasicInfo.VoltageLevel;
            text += newLine;
            text += "• PT 变比: " + BasicInfo.PTValue;
            text += newLine;
            text += "• CT 变比: " + BasicInfo.CTValue;
            text += newLine;
            text += "• 基准短路容量 (MVA): " + BasicInfo.BaseShortCircuitCapacity;
            text += newLine;
            text += "• 最小短路容量 (MVA): " + BasicInfo.MinShortCircuitCapacity;
            text += newLine;
            text += "• 用户协议容量 (MVA): " + BasicInfo.UserAgreementCapacity;
            text += newLine;
            text += "• 供电容量 (MVA): " + BasicInfo.PowerSupplyCapacity;
            text += newLine;
            text += "• 标称电压 (V): " + BasicInfo.NominalVoltage;
            text += newLine;
            text += "• 工况: " + BasicInfo.WorkingCondition;
            text += newLine;

            return text;
        }

        // 触发步骤变化事件的辅助方法
        private void OnStepChanged(int step, string stepName, bool isForward)
        {
            StepChanged?.Invoke(step, stepName, isForward);
        }
    }
}
