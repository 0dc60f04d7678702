/*
 * Drives a single trend-record screen. It takes the selected record and its series from the parent
 * trend view model, exposes the parameter names and two harmonic-number groups for binding, and
 * wires five commands. The commands either navigate (to a record view built around this instance,
 * or back) or hand the data to an output path: a local .pqaf save, a CSV export whose rows are
 * built here, or a report export. Series values are read from recodeData as phase-major blocks of
 * AllDots samples per name. Cleanup drops the held references, so no command may run after it.
 */
using Power_Quality_Analyser.Views;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// Implements ICleanable through Cleanup, which releases everything the constructor copied from
    /// the parent view model.
    /// </summary>
    public class TrendTypeViewModel : ViewModelBase, ICleanable
    {
        public TrendViewModel TrendVM { get; set; }
        /// <summary>
        /// Set by ButtonClick just before a TrendRecordView is constructed with this instance; null
        /// when the command parameter is not a string.
        /// </summary>
        public string currentParam { get; set; }
        public string[] ParamsList { get; set; }
        public Visibility Visibility0 { get; set; }
        public Visibility Visibility1 { get; set; }
        public string Xiebo0Name { get; set; }
        public string Xiebo1Name { get; set; }
        /// <summary>
        /// Stays null when Xiebo0 has a GroupNum of zero, because the constructor only fills it for
        /// a non-zero group.
        /// </summary>
        public int[] Xiebo0Item { get; set; }
        /// <summary>
        /// Stays null when Xiebo1 has a GroupNum of zero, for the same reason as Xiebo0Item.
        /// </summary>
        public int[] Xiebo1Item { get; set; }
        /// <summary>
        /// Per-phase display precision for power values, computed once from the record's current
        /// and voltage precisions; getTrendCellValue indexes it with l_p 0 to 2, and the ∑ column
        /// bypasses it.
        /// </summary>
        private byte[] pow_precision;
        public ICommand NavBackCommand { get; }
        public ICommand ButtonClickCommand { get; }

        public ICommand SaveDataCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public ICommand ExportReportCommand { get; }
        public TrendTypeViewModel(TrendViewModel VM)
        {
            TrendVM = VM;
            // A snapshot array of the record's parameter names; later changes to the record's list
            // are not reflected here.
            ParamsList = TrendVM.currentRecord.ParamList.ToArray();
            Xiebo0Name = TrendVM.currentRecord.Xiebo0.Name;
            Xiebo1Name = TrendVM.currentRecord.Xiebo1.Name;
            // A GroupNum of zero collapses that harmonic group in the view and leaves its item
            // array null.
            if (TrendVM.currentRecord.Xiebo0.GroupNum != 0) {
                Visibility0 = Visibility.Visible;
                Xiebo0Item = TrendVM.Xiebo0Num.ToArray();
            }
            else
            {
                Visibility0 = Visibility.Collapsed;
            }
            if (TrendVM.currentRecord.Xiebo1.GroupNum != 0)
            {
                Visibility1 = Visibility.Visible;
                Xiebo1Item = TrendVM.Xiebo1Num.ToArray();
            }
            else
            {
                Visibility1 = Visibility.Collapsed;
            }
            // Must run before any export, since getTrendCellValue reads pow_precision for every
            // non-∑ power cell.
            pow_precision = PrecisionCalculator.CalRecPowerDisPrecision(TrendVM.currentRecord.a_precision, TrendVM.currentRecord.v_precision);
            NavBackCommand = new RelayCommand(NavBack);
            ButtonClickCommand = new RelayCommand(ButtonClick);
            SaveDataCommand = new RelayCommand(SaveData);
            ExportExcelCommand = new RelayCommand(ExportExcel);
            ExportReportCommand = new RelayCommand(ExportReport);
        }

        private void SaveData()
        {
            LoadData loadData = new LoadData
            {
                type = "trend",
                recodeData = TrendVM.recodeData,
                param0 = TrendVM.Xiebo0Num,
                param1 = TrendVM.Xiebo1Num,
                currentRecord = TrendVM.currentRecord,
                LineColors = TrendVM.mainViewModel.LineColors,
                byteData = TrendVM.mainViewModel.setByte
            };
            // Builds a name from the two-digit record number plus one, the record file name, an
            // underscore, then StartTime with '/', ':' and whitespace stripped, followed by "00".
            // For example, No 0, FileName "REC" and StartTime "yy/MM/dd HH:mm" give "01REC_" +
            // yyMMddHHmm + "00".
            string fileName = (TrendVM.currentRecord.No+1).ToString("00")+ TrendVM.currentRecord.FileName + "_"+ Regex.Replace(TrendVM.currentRecord.StartTime, @"[/:\s]", "")+"00";
            DataService.SaveDataToLocalPqaf(loadData, "trend", fileName+".pqaf", true);
        }

        private void ButtonClick(object parameter)
        {
            // Using "as" means a non-string parameter produces null rather than an exception.
            currentParam = parameter as string;
            TreeItem treeItem = new TreeItem
            {
                Name = "",
                Visible = Visibility.Collapsed,
                Content = new Views.TrendRecordView(this)
            };
            // The item is pushed to navigation before it becomes the selected item; its empty name
            // and collapsed visibility keep it out of sight as a tree entry.
            TrendVM.mainViewModel.navigationViewModel.NavigateTo(treeItem);
            TrendVM.mainViewModel.SelectedItem = treeItem;

        }

        private void NavBack()
        {
            TrendVM.mainViewModel.navigationViewModel.NavigateBack();
        }

        /// <summary>
        /// Underlying values run from 0 to 3 in declaration order, and the export compares LineType
        /// with "&lt;=". A lower value therefore means more phase columns, so reordering these
        /// members changes the CSV layout.
        /// </summary>
        enum NormalLineType
        {
            三相5线,
            三相4线,
            三相3线,
            单相
        }
        private void ExportExcel()
        {
            // Default export name is "trend" followed by the current local time as
            // yyyyMMdd_HHmmss.
            string defaultFileName = $"trend{DateTime.Now:yyyyMMdd_HHmmss}";
            ExcelExportService export = new ExcelExportService();


            LoadingDialog loadingDialog = null;
            // Progress<T> reports carry a message and a show flag. A false flag closes any open
            // dialog. The first true flag creates the dialog, and later reports only change its
            // text.
            IProgress<(string message, bool Show)> progress = new Progress<(string message, bool Show)>((data) =>
            {
                if (!data.Show)
                {
                    loadingDialog?.Close();
                    return;
                }
                if (loadingDialog == null)
                {
                    loadingDialog = new LoadingDialog("正在保存请不要关闭", -1, data.message);
                    // ShowDialog is modal, so this callback does not return until the dialog
                    // closes; a false result cancels the export through the service.
                    if (!(bool)loadingDialog.ShowDialog())
                    {
                        export.CancelExport();
                        return;
                    }
                }
                else
                {
                    loadingDialog.changeText(data.message, -1);
                }
                return;
            });
            // ProcessAction is passed to the service as the worksheet processor, together with the
            // progress sink that drives the loading dialog.
            export.ExportDataTableToCSV(new WorksheetCSVProcessor(ProcessAction), "trend", defaultFileName, progress);

            // Writes the whole CSV: a device-settings block, a record-info block, two aligned
            // header rows, then one row per sample. Each column added by the header loops must
            // have a matching cell in the data loops, in the same order, or later columns shift.
            void ProcessAction(StreamWriter writer, CancellationToken token, IProgress<(string message, bool Show)> progressEx)
            {
                //摘要信息块
                writer.WriteLine("仪器当前设置信息,,");
                // Each date and time field is padded to at least two digits from the instrument
                // settings held in PrecisionCalculator.macset_para.
                string dateTime = string.Format("{0:00}/{1:00}/{2:00} {3:00}:{4:00}:{5:00}",
                    PrecisionCalculator.macset_para.year, PrecisionCalculator.macset_para.month, PrecisionCalculator.macset_para.date,
                    PrecisionCalculator.macset_para.hour, PrecisionCalculator.macset_para.min, PrecisionCalculator.macset_para.sec);
                writer.WriteLine("记录时间," + dateTime + ",");
                // Only a calmeth of exactly 1 selects the first label; every other value selects
                // the second.
                writer.WriteLine("无功值计算," + (PrecisionCalculator.macset_para.calmeth == 1 ? "带谐波校准" : "不带谐波校准") + ",");
                string connectionType = GetConnectionType(PrecisionCalculator.macset_para.elecon);
                writer.WriteLine("电气连接方式," + connectionType + ",");
                writer.WriteLine();
                // Write metadata
                writer.WriteLine("趋势图记录信息,,");
                writer.WriteLine("文件名," + TrendVM.currentRecord.FileName + ",");
                writer.WriteLine("开始时间," + TrendVM.currentRecord.StartTime + ":00,");
                writer.WriteLine("停止时间," + TrendVM.currentRecord.EndTime + ":00,");
                // Below 60 the value prints in seconds; otherwise integer division gives whole
                // minutes, so 90 prints "1min" and 150 prints "2min".
                string duration = TrendVM.currentRecord.Duration < 60 ? $"{TrendVM.currentRecord.Duration}s" : $"{TrendVM.currentRecord.Duration / 60}min";
                writer.WriteLine("采样周期," + duration + ",");

                // Write headers
                string paramsInfo = string.Join(",", TrendVM.currentRecord.ParamList);
                writer.WriteLine("监测参数," + paramsInfo + ",");
                // Each harmonic number is padded to two digits after the group name, so the name
                // "Ah" with number 3 gives "Ah03".
                string xiebo0Info = string.Join(",", TrendVM.Xiebo0Num.Select(n => $"{Xiebo0Name}{n:00}"));
                writer.WriteLine("谐波0参数," + xiebo0Info + ",");
                string xiebo1Info = string.Join(",", TrendVM.Xiebo1Num.Select(n => $"{Xiebo1Name}{n:00}"));
                writer.WriteLine("谐波1参数," + xiebo1Info + ",");
                string lineType = GetConnectionType(TrendVM.currentRecord.LineType);
                writer.WriteLine("记录接线方式," + lineType + ",");
                writer.WriteLine();
                writer.WriteLine("趋势图当前参数的曲线数据,,");
                // Both header rows start with two cells that line up with the timestamp and the
                // blank cell at the start of each data row.
                List<string> paramHeaders = new List<string>();
                paramHeaders.AddRange(new string[] { "", "" });
                List<string> paramPhase = new List<string>();
                paramPhase.AddRange(new string[] { "时间", "" });

                for (int i = 0; i < TrendVM.currentRecord.ParamList.Count; i++)
                {

                    // A paramsName value of 3 or more gives the parameter one column per phase. A
                    // lower value gives a single value column followed by a blank.
                    var trendParam = TrendVM.currentRecord.ParamList[i];
                    // 对每个参数重复相位标签和对齐空列
                    if (Utils.paramsName[trendParam] >= 3)
                    {
                        paramHeaders.Add(trendParam);
                        paramPhase.Add("L1");
                        // L1 is always present; L2 is added when LineType is 0 to 2, and L3 only
                        // when LineType is 0 or 1. For example, LineType 2 yields L1 and L2, and
                        // LineType 3 yields L1 alone.
                        if (TrendVM.currentRecord.LineType <= (byte)NormalLineType.三相3线)
                        {
                            paramPhase.Add("L2");
                            paramHeaders.Add("");
                        }
                        if (TrendVM.currentRecord.LineType <= (byte)NormalLineType.三相4线)
                        {
                            paramPhase.Add("L3");
                            paramHeaders.Add("");
                        }
                        // W, VAR and VA with a paramsName of 4 get a ∑ column when LineType is 0
                        // to 2. Other names with a paramsName of 4 get N only when LineType is 0,
                        // because at LineType 0 the ∑ branch wins for the three power names.
                        if (new[] { "W", "VAR", "VA" }.Contains(trendParam) && TrendVM.currentRecord.LineType <= (byte)NormalLineType.三相3线 && Utils.paramsName[trendParam] == 4)
                        {
                            // 添加三相的∑相位标签和对齐空列
                            paramPhase.Add("∑");
                            paramHeaders.Add("");
                        }
                        else if (TrendVM.currentRecord.LineType == (byte)NormalLineType.三相5线 && Utils.paramsName[trendParam] == 4)
                        {
                            // 添加三相5线的N相位标签和对齐空列
                            paramPhase.Add("N");
                            paramHeaders.Add("");
                        }
                        // A blank column closes each parameter group; the data loop adds a
                        // matching empty cell.
                        paramPhase.Add("");
                        paramHeaders.Add("");
                    }
                    else
                    {

                        // The parameter name sits over its single value column, with a blank
                        // separator after it.
                        paramHeaders.Add(trendParam);
                        paramHeaders.Add("");
                        paramPhase.Add("");
                        paramPhase.Add("");
                    }
                }
                // Harmonic headers follow the same phase rules as the parameters but never get ∑
                // or N.
                for (int i = 0; i < TrendVM.Xiebo0Num.Count; i++)
                {
                    string header = $"{Xiebo0Name}{TrendVM.Xiebo0Num[i]:00}";
                    paramHeaders.Add(header);
                    paramPhase.Add("L1");
                    // For the "Ah" group, every harmonic number except 1 gets an extra unlabeled
                    // column after each phase, holding the derived value computed in the data
                    // loop.
                    if (Xiebo0Name == "Ah" && TrendVM.Xiebo0Num[i] != 1)
                    {
                        paramPhase.Add("");
                        paramHeaders.Add("");
                    }
                    if (TrendVM.currentRecord.LineType <= (byte)NormalLineType.三相3线)
                    {
                        paramPhase.Add("L2");
                        paramHeaders.Add("");
                        if (Xiebo0Name == "Ah" && TrendVM.Xiebo0Num[i] != 1)
                        {
                            paramPhase.Add("");
                            paramHeaders.Add("");
                        }
                    }
                    if (TrendVM.currentRecord.LineType <= (byte)NormalLineType.三相4线)
                    {
                        paramPhase.Add("L3");
                        paramHeaders.Add("");
                        if (Xiebo0Name == "Ah" && TrendVM.Xiebo0Num[i] != 1)
                        {
                            paramPhase.Add("");
                            paramHeaders.Add("");
                        }
                    }
                    paramHeaders.Add("");
                    paramPhase.Add("");
                }
                for (int i = 0; i < TrendVM.Xiebo1Num.Count; i++)
                {
                    string header = $"{Xiebo1Name}{TrendVM.Xiebo1Num[i]:00}";
                    paramHeaders.Add(header);
                    paramPhase.Add("L1");
                    if (Xiebo1Name == "Ah" && TrendVM.Xiebo1Num[i] != 1)
                    {
                        paramPhase.Add("");
                        paramHeaders.Add("");
                    }

                    if (TrendVM.currentRecord.LineType <= (byte)NormalLineType.三相3线)
                    {
                        paramPhase.Add("L2");
                        paramHeaders.Add("");
                        if (Xiebo1Name == "Ah" && TrendVM.Xiebo1Num[i] != 1)
                        {
                            paramPhase.Add("");
                            paramHeaders.Add("");
                        }
                    }
                    if (TrendVM.currentRecord.LineType <= (byte)NormalLineType.三相4线)
                    {
                        paramPhase.Add("L3");
                        paramHeaders.Add("");
                        if (Xiebo1Name == "Ah" && TrendVM.Xiebo1Num[i] != 1)
                        {
                            paramPhase.Add("");
                            paramHeaders.Add("");
                        }
                    }
                    paramPhase.Add("");
                    paramHeaders.Add("");
                }
                writer.WriteLine(string.Join(",", paramHeaders));
                writer.WriteLine(string.Join(",", paramPhase));

                // StartTime carries no seconds, so ":00" is appended before parsing with the
                // invariant culture. A string that is not in yy/MM/dd HH:mm form makes ParseExact
                // throw.
                DateTime startTime = DateTime.ParseExact(TrendVM.currentRecord.StartTime + ":00", "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                var beginTime = DateTime.Now;
                // One CSV row per sample index, from 0 to AllDots minus 1.
                for (int i = 0; i < TrendVM.currentRecord.AllDots; i++)
                {
                    // Checked once per row, so a cancel from the dialog stops the export at the
                    // next row boundary.
                    token.ThrowIfCancellationRequested();
                    // Reports at most about every 100 ms. The value 19 + i is the file line of row
                    // i, because 18 lines (summary block, blanks and both header rows) come before
                    // the first data row.
                    if ((DateTime.Now - beginTime).TotalMilliseconds >= 100)
                    {
                        progressEx?.Report(($"正在处理第{19 + i}行", true));
                        beginTime = DateTime.Now;
                    }
                    List<string> line = new List<string>();
                    // Each sample time is the start plus Duration times i seconds; with Duration
                    // 60, row 3 is 180 seconds after the start. The value is quoted so the space
                    // stays inside one field.
                    line.Add($"\"{startTime.AddSeconds(TrendVM.currentRecord.Duration * i).ToString("yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture)}\"");
                    line.Add("");
                    // 数据行处理
                    for (int j = 0; j < TrendVM.currentRecord.ParamList.Count; j++)
                    {
                        string typeName = TrendVM.currentRecord.ParamList[j];

                        // Names missing from para_type_list fall back to type 2 for formatting.
                        byte param_type = PrecisionCalculator.para_type_list.Keys.Contains(typeName) ? PrecisionCalculator.para_type_list[typeName] : (byte)2;

                        // This branch must follow the same phase and ∑/N rules as the header loop
                        // above.
                        if (Utils.paramsName[typeName] >= 3)
                        {
                            line.Add(getTrendCellValue(param_type, "L1", 0, typeName, i));
                            if (TrendVM.currentRecord.LineType <= (byte)NormalLineType.三相3线)
                            {
                                line.Add(getTrendCellValue(param_type, "L2", 1, typeName, i));
                            }
                            if (TrendVM.currentRecord.LineType <= (byte)NormalLineType.三相4线)
                            {
                                line.Add(getTrendCellValue(param_type, "L3", 2, typeName, i));
                            }
                            if (new[] { "W", "VAR", "VA" }.Contains(typeName) && TrendVM.currentRecord.LineType <= (byte)NormalLineType.三相3线 && Utils.paramsName[typeName] == 4)
                            {
                                // 添加三相的∑列数值
                                line.Add(getTrendCellValue(param_type, "∑", 3, typeName, i));
                            }
                            else if (TrendVM.currentRecord.LineType == (byte)NormalLineType.三相5线 && Utils.paramsName[typeName] == 4)
                            {
                                // 添加三相5线的N列数值
                                line.Add(getTrendCellValue(param_type, "N", 3, typeName, i));
                            }
                            line.Add("");

                        }
                        else
                        {
                            line.Add(getTrendCellValue(param_type, "L1", 0, typeName, i));
                            line.Add("");
                        }

                    }

                    for (int j = 0; j < TrendVM.Xiebo0Num.Count; j++)
                    {
                        // The lookup key is rebuilt the same way as the header, so "Ah" and 5 read
                        // series "Ah05".
                        string typeName = Xiebo0Name + TrendVM.Xiebo0Num[j].ToString("00");
                        byte param_type = PrecisionCalculator.para_type_list.Keys.Contains(typeName) ? PrecisionCalculator.para_type_list[typeName] :  (byte)2;
                        line.Add(getTrendCellValue(param_type, "L1", 0, typeName, i));
                        if (Xiebo0Name == "Ah" && TrendVM.Xiebo0Num[j] != 1)
                        {
                            // Treats the harmonic value as a percentage of the matching "01"
                            // series at the same index. For example, 4 times 50 divided by 100
                            // gives 2, which is then formatted as a current with the record's
                            // current precision.
                            float harmonicAmps = TrendVM.recodeData[typeName][i] * TrendVM.recodeData[Xiebo0Name + "01"][i] / 100;
                            line.Add(PrecisionCalculator.CurrentDataToStr(0, harmonicAmps, 1, 1, TrendVM.currentRecord.a_precision));
                        }
                        if (TrendVM.currentRecord.LineType <= (byte)NormalLineType.三相3线)
                        {
                            line.Add(getTrendCellValue(param_type, "L2", 1, typeName, i));
                            if (Xiebo0Name == "Ah" && TrendVM.Xiebo0Num[j] != 1)
                            {
                                // Phase L2 values sit in the second block of each series, so the
                                // index is offset by AllDots; L3 below uses twice AllDots.
                                float harmonicAmps = TrendVM.recodeData[typeName][TrendVM.currentRecord.AllDots+i] * TrendVM.recodeData[Xiebo0Name + "01"][TrendVM.currentRecord.AllDots + i] / 100;
                                line.Add(PrecisionCalculator.CurrentDataToStr(1, harmonicAmps, 1, 1, TrendVM.currentRecord.a_precision));
                            }
                        }
                        if (TrendVM.currentRecord.LineType <= (byte)NormalLineType.三相4线)
                        {
                            line.Add(getTrendCellValue(param_type, "L3", 2, typeName, i));
                            if (Xiebo0Name == "Ah" && TrendVM.Xiebo0Num[j] != 1)
                            {
                                float harmonicAmps = TrendVM.recodeData[typeName][TrendVM.currentRecord.AllDots *2+ i] * TrendVM.recodeData[Xiebo0Name + "01"][TrendVM.currentRecord.AllDots * 2 + i] / 100;
                                line.Add(PrecisionCalculator.CurrentDataToStr(2, harmonicAmps, 1, 1, TrendVM.currentRecord.a_precision));
                            }
                        }
                        // Blank cell matching the group separator written in the header loop.
                        line.Add("");
                    }
                    for (int j = 0; j < TrendVM.Xiebo1Num.Count; j++)//谐波参数二
                    {
                        string typeName = Xiebo1Name + TrendVM.Xiebo1Num[j].ToString("00");
                        byte param_type = PrecisionCalculator.para_type_list.Keys.Contains(typeName) ? PrecisionCalculator.para_type_list[typeName] : (byte)2;
                        line.Add(getTrendCellValue(param_type, "L1", 0, typeName, i));
                        if (Xiebo1Name == "Ah" && TrendVM.Xiebo1Num[j] != 1)
                        {
                            float harmonicAmps = TrendVM.recodeData[typeName][i] * TrendVM.recodeData[Xiebo1Name + "01"][i] / 100;
                            line.Add(PrecisionCalculator.CurrentDataToStr(0, harmonicAmps, 1, 1, TrendVM.currentRecord.a_precision));
                        }
                        if (TrendVM.currentRecord.LineType <= (byte)NormalLineType.三相3线)
                        {
                            line.Add(getTrendCellValue(param_type, "L2", 1, typeName, i));
                            if (Xiebo1Name == "Ah" && TrendVM.Xiebo1Num[j] != 1)
                            {
                                float harmonicAmps = TrendVM.recodeData[typeName][TrendVM.currentRecord.AllDots + i] * TrendVM.recodeData[Xiebo1Name + "01"][TrendVM.currentRecord.AllDots + i] / 100;
                                line.Add(PrecisionCalculator.CurrentDataToStr(1, harmonicAmps, 1, 1, TrendVM.currentRecord.a_precision));
                            }
                        }
                        if (TrendVM.currentRecord.LineType <= (byte)NormalLineType.三相4线)
                        {
                            line.Add(getTrendCellValue(param_type, "L3", 2, typeName, i));
                            if (Xiebo1Name == "Ah" && TrendVM.Xiebo1Num[j] != 1)
                            {
                                float harmonicAmps = TrendVM.recodeData[typeName][TrendVM.currentRecord.AllDots * 2 + i] * TrendVM.recodeData[Xiebo1Name + "01"][TrendVM.currentRecord.AllDots * 2 + i] / 100;
                                line.Add(PrecisionCalculator.CurrentDataToStr(2, harmonicAmps, 1, 1, TrendVM.currentRecord.a_precision));
                            }
                        }
                        line.Add("");
                    }

                    // Cells are joined with commas; only the timestamp is quoted.
                    writer.WriteLine(string.Join(",", line));
                }

            }
        }
        /// <summary>
        /// Maps a numeric wiring code to its label. Any value outside 0 to 3 falls back to the same
        /// label as value 0. It is used for both the instrument setting and the record's LineType.
        /// </summary>
        private string GetConnectionType(int type)
        {
            switch (type)
            {
                case (int)NormalLineType.三相5线:
                    return "3相5线";
                case (int)NormalLineType.三相4线:
                    return "3相4线";
                case (int)NormalLineType.三相3线:
                    return "3相3线";
                case (int)NormalLineType.单相:
                    return "单相";
                default:
                    return "3相5线";
            }
        }
        private void ExportReport()
        {
            // Report output is delegated entirely to ReportExportService, using the same record
            // and series as the CSV export.
            ReportExportService.SingleExport(TrendVM.currentRecord, TrendVM.recodeData);
        }
        /// <summary>
        /// Formats one cell by parameter type. Voltage and current use the record's voltage or
        /// current precision, the power types from W to VA use pow_precision, and every other type
        /// uses TestDataToString plus a "%" or "Hz" suffix for percent and frequency types. The
        /// value comes from block l_p of the named series.
        /// </summary>
        private string getTrendCellValue(byte param_type, string col_name, byte l_p, string type_name, int i)
        {
            string str = "";
            long dots = TrendVM.currentRecord.AllDots;
            // With AllDots 100, l_p 2 and i 5, the value is read at index 205 of the series.
            if (param_type == PrecisionCalculator.PARA_TYPE_VOLTAGE) str = PrecisionCalculator.VoltageDataToStr(l_p, TrendVM.recodeData[type_name][l_p * dots + i], 1, 1, TrendVM.currentRecord.v_precision);
            else if (param_type >= PrecisionCalculator.PARA_TYPE_W && param_type <= PrecisionCalculator.PARA_TYPE_VA)
            {
                // The ∑ column, read from block 3, is formatted with precision 0 instead of a
                // per-phase entry of pow_precision.
                if (col_name == "∑")
                {
                    str = PrecisionCalculator.PowerDataToStr(param_type, (byte)0, TrendVM.recodeData[type_name][(l_p) * dots + i], 1);
                }
                else
                {
                    str = PrecisionCalculator.PowerDataToStr(param_type, pow_precision[l_p], TrendVM.recodeData[type_name][l_p * dots + i], 1);
                }

            }
            else if (param_type == PrecisionCalculator.PARA_TYPE_CURRENT) str = PrecisionCalculator.CurrentDataToStr(l_p, TrendVM.recodeData[type_name][(l_p) * dots + i], 1, 1, TrendVM.currentRecord.a_precision);
            else
            {
                // Only percent and frequency types get a unit suffix here; other types keep the
                // plain formatted value.
                str = PrecisionCalculator.TestDataToString(param_type, TrendVM.recodeData[type_name][l_p * dots + i]);
                if (param_type == PrecisionCalculator.PARA_TYPE_PERCENT)
                    str += "%";
                else if (param_type == PrecisionCalculator.PARA_TYPE_FREQ)
                     str += "Hz";
            }
            return str;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Nulls the parent reference and the cached arrays. After this, any command or export that
        /// reads TrendVM throws NullReferenceException.
        /// </summary>
        public void Cleanup()
        {
            TrendVM = null;
            ParamsList = null;
            Xiebo0Item = null;
            Xiebo1Item = null;
            pow_precision = null;
        }



    }

}
