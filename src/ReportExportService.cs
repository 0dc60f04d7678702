/*
 * Gathers power-quality trend data from one or more recordings, checks each indicator against
 * limits set in a wizard, and writes an Excel report. MultiExport and SingleExport both claim a
 * static busy flag and queue CreateReport on the UI dispatcher; CreateReport opens the wizard and
 * does all the work in its WizardCompleted handler. That handler streams every selected file
 * through UpdateMetric, which folds each block of samples into max/min setters and a
 * MetricCalculationBuffer (sum, count, histogram). It then derives averages, percentiles and
 * pass/fail text from those buffers and hands the filled items to PowerQualityReportGenerator. The
 * flag is cleared on cancel or after the report attempt.
 */
using Power_Quality_Analyser.Model;
using Power_Quality_Analyser.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using MessageBox = System.Windows.MessageBox;


namespace Power_Quality_Analyser
{
    /// <summary>
    /// 报告导出服务类
    /// 负责生成电能质量分析报告，包括多文件导出和单文件导出功能
    /// </summary>
    public class ReportExportService
    {
        // 向导运行标志，防止重复打开多个向导窗口
        private static bool _isWizardRunning = false;

        /// <summary>
        /// 多文件导出功能
        /// 根据选中的多个文件生成综合电能质量分析报告
        /// </summary>
        /// <param name="SelectedFiles">选中的文件字典，键为显示名称，值为文件路径</param>
        public static void MultiExport(Dictionary<string, string> SelectedFiles)
        {
            // A call made while a wizard is already open leaves through the guard below and
            // returns without showing any message.
            try
            {
                // 检查向导是否已经在运行，防止重复执行
                if (_isWizardRunning == true)
                {
                    return;
                }
                
                // The flag is set before the work is queued, so a call that arrives before the
                // dispatched CreateReport runs is also turned away; only the wizard's cancel and
                // completion handlers clear it.
                _isWizardRunning = true;
                
                // 使用dispatcher异步处理，避免阻塞UI线程
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        // 调用核心报告生成逻辑
                        CreateReport(SelectedFiles);
                    }));
            }
            catch (Exception ex)
            {
                // Only exceptions raised while checking the flag or queueing reach this handler;
                // CreateReport runs later on the dispatcher, outside this try block.
                MessageBox.Show("生成报告异常", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// 单文件导出功能
        /// 根据当前选中的文件记录生成单个文件的电能质量分析报告
        /// </summary>
        /// <param name="currentRecord">当前趋势记录对象</param>
        public static void SingleExport(TrendRecord currentRecord, Dictionary<string, float[]> recodeData)
        {
            // Same single-wizard guard as MultiExport. Because currentRecord is passed on,
            // CreateReport never loads a file for this export: it loads only when both the record
            // and the data are null.
            try
            {
                // 检查向导是否已经在运行，防止重复执行
                if (_isWizardRunning == true)
                {
                    return;
                }
                
                _isWizardRunning = true;

                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        // Builds the one-entry file list that the wizard shows for this record.
                        var SelectedFiles = new Dictionary<string, string>();
                        // The key is the 1-based record number padded to two digits, then the file
                        // name, then the start and end times, each with ":00" added; for No = 4
                        // the key starts with "05". The value repeats the time span, joined by " -
                        // " instead of " > ".
                        SelectedFiles.Add(
                            (currentRecord.No+1).ToString("00") + currentRecord.FileName + "_"
                            + currentRecord.StartTime + ":00 > " + currentRecord.EndTime + ":00",
                            currentRecord.StartTime + ":00 - " + currentRecord.EndTime + ":00"
                        );
                        
                        // Passing the record and data makes the completion handler reuse them for
                        // every key instead of reading from disk.
                        CreateReport(SelectedFiles, currentRecord, recodeData);
                    }));
            }
            catch (Exception ex)
            {
                MessageBox.Show("生成报告异常", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                
            }
        }

        /// <summary>
        /// 创建电能质量分析报告的核心方法
        /// 处理向导配置、数据统计、报告生成等完整流程
        /// </summary>
        /// <param name="SelectedFiles">选中的文件列表</param>
        private static void CreateReport(Dictionary<string, string> SelectedFiles,
            TrendRecord? currentRecord = null, Dictionary<string, float[]>? recodeData = null)
        {
            // 启动向导界面，获取用户配置
            var wizard = new WizardControllerWithBack(Application.Current.MainWindow, "");
            // 向导初始化，传入选中的文件信息
            wizard.SetFiles(SelectedFiles);

            // 状态跟踪变量，用于判断各项指标是否超出阈值
            var voltageDeviationDataItem = new VoltageDeviationDataItem();
            // These items are created outside the completion handler, which captures them. They
            // get their max/min during the file loop and their averages, percentiles and
            // conclusions after it, and are then passed to the report generator.
            var frequencyDeviationDataItem = new FrequencyDeviationDataItem();
            // Three unbalance items: index 0 holds the per-sample unbalance statistics, index 1
            // the exceedance minutes per half hour, and index 2 the exceedance minutes per day.
            var voltageUnbalanceDataItems = Enumerable.Range(0, 3).Select(_ => new VoltageUnbalanceDataItem()).ToList();
            // Each harmonic list has 51 entries: index n − 1 holds harmonic order n for n = 1..50,
            // and index 50 holds the total distortion value (Uthd for voltage, Athd for current).
            var harmonicVoltageDataItems = Enumerable.Range(0, 51).Select(_ => new HarmonicVoltageDataItem()).ToList();
            var harmonicCurrentDataItems = Enumerable.Range(0, 51).Select(_ => new HarmonicCurrentDataItem()).ToList();
            // One flicker item for each of the phases A, B and C.
            var flickerDataItems = Enumerable.Range(0, 3).Select(_ => new FlickerDataItem()).ToList();

            // 注册向导完成事件的回调方法
            wizard.WizardCancelled += () =>
            {
                // Clearing the flag on cancel lets the next export open a new wizard.
                _isWizardRunning = false;
                Console.WriteLine("向导被取消，返回主界面...");
            };

            // All collection and evaluation runs here, after the user finishes the wizard. The
            // file and sheet lists are read back from the wizard, so they may differ from what
            // SetFiles received.
            wizard.WizardCompleted += () =>
            {
                Console.WriteLine("向导完成，开始生成报告...");
                // 获取向导中用户选择的文件列表
                Dictionary<string, string> SelectedFiles = wizard.SelectedFiles;
                // 获取向导中用户选择的工作表（指标项）
                List<string> SelectedSheets = wizard.SelectedSheets;

                // 获取向导中设置的各种标准参数（标准限值配置）
                var standardValues = wizard.StandardValues; // 包含电压偏差、频率偏差等标准配置
                // BasicInfo is not read here; it goes unchanged to the report generator.
                var reportBasicInfo = wizard.BasicInfo; // 包含报告基本信息

                // 比对模式: 0=绝对判定, 1=95%判定
                bool useCompareMode = standardValues.CompareMode == 1;

                // 初始化各项指标的直方图缓冲区
                var votageDeviationBufferA = new MetricCalculationBuffer(0.1);
                var votageDeviationBufferB = new MetricCalculationBuffer(0.1);
                var votageDeviationBufferC = new MetricCalculationBuffer(0.1);

                // Frequency samples enter this buffer already reduced by the nominal frequency, so
                // its sum and histogram describe deviations rather than absolute frequency.
                var frequenceBuffer = new MetricCalculationBuffer(0.1);
                // Only unbalance item 0 draws on this buffer; items 1 and 2 come from the two
                // dictionaries below.
                var voltageUnbalanceBuffer = new MetricCalculationBuffer(0.1);

                // Keyed by the start of each 30-minute window and by calendar day. Each value is
                // the number of minutes in which unbalance exceeded VoltageUnbalanceStandard1,
                // summed over all files, so matching windows from different files merge.
                var halfHourExcessMinutes = new Dictionary<DateTime, double>();
                var dailyExcessMinutes = new Dictionary<DateTime, double>();

                // Holds the sample interval, in seconds, of the last file processed with the
                // unbalance sheet selected.
                int duration = 0;

                // 谐波电压缓冲区 (A, B, C 相，51组)
                var harmonicVoltageBuffersA = Enumerable.Range(0, 51).Select(_ => new MetricCalculationBuffer(0.1)).ToArray();
                var harmonicVoltageBuffersB = Enumerable.Range(0, 51).Select(_ => new MetricCalculationBuffer(0.1)).ToArray();
                var harmonicVoltageBuffersC = Enumerable.Range(0, 51).Select(_ => new MetricCalculationBuffer(0.1)).ToArray();

                // 谐波电流缓冲区 (A, B, C 相，51组)
                var harmonicCurrentBuffersA = Enumerable.Range(0, 51).Select(_ => new MetricCalculationBuffer(0.1)).ToArray();
                var harmonicCurrentBuffersB = Enumerable.Range(0, 51).Select(_ => new MetricCalculationBuffer(0.1)).ToArray();
                var harmonicCurrentBuffersC = Enumerable.Range(0, 51).Select(_ => new MetricCalculationBuffer(0.1)).ToArray();

                // 闪变缓冲区 (A, B, C 相)
                var flickerBuffers = Enumerable.Range(0, 3).Select(_ => new MetricCalculationBuffer(0.1)).ToArray();

                // Each key serves as the file path when data must be loaded; in the single-record
                // path the key is not used and the passed-in record is reused.
                foreach (var fileName in SelectedFiles.Keys)
                {
                    {
                        var filePath = fileName;
                        
                        // Per-iteration copies, so that loading one file never overwrites the
                        // captured parameters that decide whether the next file must be loaded.
                        var recodeDataLocal = recodeData;
                        var currentRecordLocal = currentRecord;

                        // 加载数据文件
                        if (currentRecord == null && recodeData == null)
                        {
                            // Runs only when neither a record nor data was supplied, which is the
                            // MultiExport path; the loaded object supplies both the data
                            // dictionary and its trend record.
                            var data = DataService.LoadDataFromLocalPqaf<LoadData>(filePath);
                            
                            recodeDataLocal = data.recodeData;
                            currentRecordLocal = data.GetCurrentRecord<TrendRecord>();
                        }
                        
                        // 检查是否选择了"供电电压偏差"指标
                        if (SelectedSheets.Contains("供电电压偏差"))
                        {
                            // 根据 Urms 特征字段查找三相电压
                            var voltageA = FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, "Urms", 0);
                            var voltageB = FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, "Urms", 1);
                            var voltageC = FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, "Urms", 2);

                            // Samples are compared with the wizard's nominal value multiplied by
                            // 1000. Deviation percent = (v − nominal) / nominal × 100; for
                            // example, a wizard value of 10 gives 10000, and a sample of 10200
                            // gives 2 %.
                            double voltageNominal = standardValues.DevNominalVoltage * 1000;

                            // 使用委托更新最大、最小到对象属性
                            UpdateMetric(voltageA.Select(v => (float)(((v - voltageNominal) / voltageNominal) * 100)).ToList(), votageDeviationBufferA,
                                voltageDeviationDataItem.MaxA, val => voltageDeviationDataItem.MaxA = val,
                                voltageDeviationDataItem.MinA, val => voltageDeviationDataItem.MinA = val);
                                
                            // Each phase feeds its own buffer but shares one item through
                            // phase-specific Max/Min setters. Max/Min are read at call time, so
                            // extremes carry over from file to file. With LineType 3 or higher,
                            // phases B and C get empty segments and receive no samples.
                            UpdateMetric(voltageB.Select(v => (float)(((v - voltageNominal) / voltageNominal) * 100)).ToList(), votageDeviationBufferB,
                                voltageDeviationDataItem.MaxB, val => voltageDeviationDataItem.MaxB = val,
                                voltageDeviationDataItem.MinB, val => voltageDeviationDataItem.MinB = val);
                                
                            UpdateMetric(voltageC.Select(v => (float)(((v - voltageNominal) / voltageNominal) * 100)).ToList(), votageDeviationBufferC,
                                voltageDeviationDataItem.MaxC, val => voltageDeviationDataItem.MaxC = val,
                                voltageDeviationDataItem.MinC, val => voltageDeviationDataItem.MinC = val);
                        }

                        // 检查是否选择了"频率偏差"指标
                        if (SelectedSheets.Contains("频率偏差"))
                        {
                            // 提取频率数据
                            double standard = standardValues.FrequencyStandard; // 获取标准频率
                            // Standard is set here and again after the loop, with the same wizard
                            // value.
                            frequencyDeviationDataItem.Standard = standard;

                            // 计算频率偏差：实际频率 - 标准频率
                            double nominalFrequency = standardValues.NominalFrequency;

                            // The offset makes UpdateMetric subtract the nominal frequency from
                            // every sample before it reaches max, min, sum and histogram; for
                            // example, 50.03 with a nominal of 50 is stored as about 0.03.
                            UpdateMetric(FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, "Hz", 0),
                                frequenceBuffer,
                                frequencyDeviationDataItem.Max, val => frequencyDeviationDataItem.Max = val,
                                frequencyDeviationDataItem.Min, val => frequencyDeviationDataItem.Min = val,
                                offset: nominalFrequency);
                        }

                        if (SelectedSheets.Contains("电压不平衡度"))
                        {
                            // Unbalance is read from phase 0 only, as a single series per record.
                            var data = FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, "Uunb", 0);

                            UpdateMetric(data,
                                voltageUnbalanceBuffer,
                                voltageUnbalanceDataItems[0].Max, val => voltageUnbalanceDataItems[0].Max = val,
                                voltageUnbalanceDataItems[0].Min, val => voltageUnbalanceDataItems[0].Min = val);

                            // StartTime is expected as a two-digit-year "yy/MM/dd HH:mm" string;
                            // "20" and ":00" are added to match the full pattern, and ParseExact
                            // throws on anything else.
                            var startTime = DateTime.ParseExact("20" + currentRecordLocal.StartTime + ":00", "yyyy/MM/dd HH:mm:ss",
                                 CultureInfo.InvariantCulture);

                            // Duration is used as the number of seconds between consecutive
                            // samples.
                            duration = currentRecordLocal.Duration;

                            // Each exceeding sample adds one interval, in minutes; a duration of
                            // 60 s adds 1.0 and 3 s adds 0.05.
                            var durationMinutes = duration / 60.0;

                            double voltageUnbalanceStandard1 = standardValues.VoltageUnbalanceStandard1;

                            // Each sample's time is computed by counting intervals from the record
                            // start; no timestamps are read from the data.
                            for (int i = 0; i < data.Count; i++)
                            {
                                var dataTime = startTime.AddSeconds(i * duration);

                                // The minute is floored to :00 or :30, so a sample at 10:47 falls
                                // in the 10:30 window and one at 10:12 in the 10:00 window.
                                var halfAnHourKey = new DateTime(
                                    dataTime.Year,
                                    dataTime.Month,
                                    dataTime.Day,
                                    dataTime.Hour,
                                    dataTime.Minute >= 30 ? 30 : 0,
                                    0
                                );

                                var dayKey = dataTime.Date;

                                // Windows and days are created even when nothing exceeds the
                                // limit, so they enter the later max, min, average and percentile
                                // as zero-minute entries.
                                if (!halfHourExcessMinutes.ContainsKey(halfAnHourKey))
                                {
                                    halfHourExcessMinutes[halfAnHourKey] = 0;
                                }

                                if (!dailyExcessMinutes.ContainsKey(dayKey))
                                {
                                    dailyExcessMinutes[dayKey] = 0;
                                }

                                // The value is read at Offset + i because the segment is a slice
                                // of the shared parameter array. Only values strictly above the
                                // limit count; a value equal to VoltageUnbalanceStandard1 adds
                                // nothing.
                                if (data.Array[data.Offset + i] > voltageUnbalanceStandard1)
                                {
                                    halfHourExcessMinutes[halfAnHourKey] += durationMinutes;

                                    dailyExcessMinutes[dayKey] += durationMinutes;
                                }
                            }
                        }

                        if (SelectedSheets.Contains("谐波电压"))
                        {
                            // Orders 1–50 read Vh01..Vh50 and order 51 reads Uthd; the values go
                            // in unchanged, without the scaling applied to currents.
                            for (int i = 1; i <= 51; i++)
                            {
                                var harmonicVoltageName = i == 51 ? "Uthd" : $"Vh{i:00}";

                                // 处理A相数据
                                UpdateMetric(FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, harmonicVoltageName, 0),
                                    harmonicVoltageBuffersA[i - 1],
                                    harmonicVoltageDataItems[i - 1].MaxA,
                                    val => harmonicVoltageDataItems[i - 1].MaxA = val,
                                    harmonicVoltageDataItems[i - 1].MinA,
                                    val => harmonicVoltageDataItems[i - 1].MinA = val);

                                // 处理B相数据
                                UpdateMetric(FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, harmonicVoltageName, 1),
                                    harmonicVoltageBuffersB[i - 1],
                                    harmonicVoltageDataItems[i - 1].MaxB,
                                    val => harmonicVoltageDataItems[i - 1].MaxB = val,
                                    harmonicVoltageDataItems[i - 1].MinB,
                                    val => harmonicVoltageDataItems[i - 1].MinB = val);

                                // 处理C相数据
                                UpdateMetric(FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, harmonicVoltageName, 2),
                                    harmonicVoltageBuffersC[i - 1],
                                    harmonicVoltageDataItems[i - 1].MaxC,
                                    val => harmonicVoltageDataItems[i - 1].MaxC = val,
                                    harmonicVoltageDataItems[i - 1].MinC,
                                    val => harmonicVoltageDataItems[i - 1].MinC = val);

                            }
                        }

                        // 处理谐波电流数据
                        if (SelectedSheets.Contains("谐波电流"))
                        {
                            // 先获取基础数据（Ah01作为计算基准）
                            var ah01A = FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, "Ah01", 0);
                            // The fundamental series of each phase is fetched once and reused for
                            // every higher order.
                            var ah01B = FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, "Ah01", 1);
                            var ah01C = FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, "Ah01", 2);

                            // 处理Ah01~Ah51
                            for (int i = 1; i <= 51; i++)
                            {
                                // Athd for order 51, Ah01..Ah50 otherwise. Orders 2–50 pass
                                // through CurrentMultiplyArray, while order 1 and Athd take the
                                // else branch.
                                var harmonicCurrentName = i >= 51 ? "Athd" : string.Format("Ah{0:00}", i);
                                // 处理Ah02-Ah50
                                if (i>1 && i <51)
                                {
                                    // A相
                                    UpdateMetric(CurrentMultiplyArray(ah01A, FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, harmonicCurrentName, 0)).ToList(),
                                        harmonicCurrentBuffersA[i - 1],
                                        harmonicCurrentDataItems[i - 1].MaxA,
                                        val => harmonicCurrentDataItems[i - 1].MaxA = val,
                                        harmonicCurrentDataItems[i - 1].MinA,
                                        val => harmonicCurrentDataItems[i - 1].MinA = val);
                                    // B相
                                    UpdateMetric(CurrentMultiplyArray(ah01B, FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, harmonicCurrentName, 1)).ToList(),
                                        harmonicCurrentBuffersB[i - 1],
                                        harmonicCurrentDataItems[i - 1].MaxB,
                                        val => harmonicCurrentDataItems[i - 1].MaxB = val,
                                        harmonicCurrentDataItems[i - 1].MinB,
                                        val => harmonicCurrentDataItems[i - 1].MinB = val);

                                    // C相
                                    UpdateMetric(CurrentMultiplyArray(ah01C, FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, harmonicCurrentName, 2)).ToList(),
                                        harmonicCurrentBuffersC[i - 1],
                                        harmonicCurrentDataItems[i - 1].MaxC,
                                        val => harmonicCurrentDataItems[i - 1].MaxC = val,
                                        harmonicCurrentDataItems[i - 1].MinC,
                                        val => harmonicCurrentDataItems[i - 1].MinC = val);

                                }
                                else //处理Ah01和Ah51
                                {
                                    // For order 1 these are the fundamental series already
                                    // fetched; for order 51 they are the Athd series of each
                                    // phase.
                                    var dataA = i == 51 ? FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, harmonicCurrentName, 0) : ah01A;
                                    var dataB = i == 51 ? FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, harmonicCurrentName, 1) : ah01B;
                                    var dataC = i == 51 ? FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, harmonicCurrentName, 2) : ah01C;

                                    if (i == 1)
                                    {
                                        // Dividing by 1000 matches the final /1000 in
                                        // CurrentMultiplyArray, so order 1 and orders 2–50 share
                                        // one scale; Athd gets no scaling.
                                        var ah01AT = dataA.Select(v => v / 1000).ToList(); // 第1次谐波换算(ah01单位A换算成KA)
                                        var ah01BT = dataB.Select(v => v / 1000).ToList(); // 第1次谐波换算(ah01单位A换算成KA)
                                        var ah01CT = dataC.Select(v => v / 1000).ToList(); // 第1次谐波换算(ah01单位A换算成KA)

                                        // A相
                                        UpdateMetric(ah01AT,
                                            harmonicCurrentBuffersA[0],
                                            harmonicCurrentDataItems[0].MaxA,
                                            val => harmonicCurrentDataItems[0].MaxA = val,
                                            harmonicCurrentDataItems[0].MinA,
                                            val => harmonicCurrentDataItems[0].MinA = val);
                                        // B相
                                        UpdateMetric(ah01BT,
                                            harmonicCurrentBuffersB[0],
                                            harmonicCurrentDataItems[0].MaxB,
                                            val => harmonicCurrentDataItems[0].MaxB = val,
                                            harmonicCurrentDataItems[0].MinB,
                                            val => harmonicCurrentDataItems[0].MinB = val);

                                        // C相
                                        UpdateMetric(ah01CT,
                                            harmonicCurrentBuffersC[0],
                                            harmonicCurrentDataItems[0].MaxC,
                                            val => harmonicCurrentDataItems[0].MaxC = val,
                                            harmonicCurrentDataItems[0].MinC,
                                            val => harmonicCurrentDataItems[0].MinC = val);
                                    }
                                    else
                                    {
                                        // A相
                                        UpdateMetric(dataA,
                                            harmonicCurrentBuffersA[i - 1],
                                            harmonicCurrentDataItems[i - 1].MaxA,
                                            val => harmonicCurrentDataItems[i - 1].MaxA = val,
                                            harmonicCurrentDataItems[i - 1].MinA,
                                            val => harmonicCurrentDataItems[i - 1].MinA = val);
                                        // B相
                                        UpdateMetric(dataB,
                                            harmonicCurrentBuffersB[i - 1],
                                            harmonicCurrentDataItems[i - 1].MaxB,
                                            val => harmonicCurrentDataItems[i - 1].MaxB = val,
                                            harmonicCurrentDataItems[i - 1].MinB,
                                            val => harmonicCurrentDataItems[i - 1].MinB = val);

                                        // C相
                                        UpdateMetric(dataC,
                                            harmonicCurrentBuffersC[i - 1],
                                            harmonicCurrentDataItems[i - 1].MaxC,
                                            val => harmonicCurrentDataItems[i - 1].MaxC = val,
                                            harmonicCurrentDataItems[i - 1].MinC,
                                            val => harmonicCurrentDataItems[i - 1].MinC = val);
                                    }

                                }

                            }
                        }

                        // 检查是否选择了"闪变"指标
                        if (SelectedSheets.Contains("闪变"))
                        {
                            // 闪变(PST单位无)原数据无换算      平均值计算,sum/count
                            // 依次计算PST每一周期(时长)的平均值，95%值，最大值，最小值

                            // 处理A、B、C三相PST数据
                            for (int i = 0; i < 3; i++)
                            {
                                // Each phase reads PST at its own phase index. With LineType 3 or
                                // higher only phase A gets data, so B and C end up with an average
                                // and 95 % value of 0.
                                UpdateMetric(FindParameterValuesWithName(currentRecordLocal, recodeDataLocal, "PST", i),
                                    flickerBuffers[i],
                                    flickerDataItems[i].Max,
                                    val => flickerDataItems[i].Max = val,
                                    flickerDataItems[i].Min,
                                    val => flickerDataItems[i].Min = val);
                            }
                        }

                        // 释放当前文件的大内存对象
                        recodeDataLocal = null;
                        // Dropping these references before the next file lets the loaded data be
                        // released; in the single-record path the captured originals stay
                        // referenced anyway.
                        currentRecordLocal = null;
                    }
                }

                // 开始计算电压偏差相关指标（如果向导中选择了"供电电压偏差"指标）
                if (SelectedSheets.Contains("供电电压偏差"))
                {
                    // 获取电压偏差的上下限阈值
                    double upperStandard = standardValues.VoltageDeviationUpperStandard;
                    double lowerStandard = standardValues.VoltageDeviationLowerStandard;

                    // 三相A - 利用对象属性直接存储结果
                    if (Math.Abs(upperStandard) == Math.Abs(lowerStandard))
                    {
                        // Symmetric limits are printed as one ± value; upper 10 and lower −10 give
                        // "+/-10%".
                        voltageDeviationDataItem.StandardDescription = $"+/-{Math.Abs(upperStandard)}%";
                    }
                    else
                    {
                        // Asymmetric limits are printed separately; upper 7 and lower −10 give
                        // "+7%,-10%".
                        voltageDeviationDataItem.StandardDescription = $"+{upperStandard}%,{lowerStandard}%";
                    }

                    // Mean of all percent deviations of phase A over every file, or 0 when no
                    // samples arrived; the 5th percentile is stored as the lower 95 % bound.
                    voltageDeviationDataItem.AvgA = votageDeviationBufferA.Count > 0 ? votageDeviationBufferA.Sum / votageDeviationBufferA.Count : 0;
                    voltageDeviationDataItem.Upper95PercentileA = votageDeviationBufferA.Histogram.GetPercentile(95);
                    voltageDeviationDataItem.Lower95PercentileA = votageDeviationBufferA.Histogram.GetPercentile(5);

                    // 95%模式下取95%/5%分位值，否则取最大最小值
                    double votageDeviationMaxA95 = useCompareMode ?
                        votageDeviationBufferA.Histogram.GetPercentile(95) : voltageDeviationDataItem.MaxA;
                    // In 95 % mode the 95th and 5th percentiles are tested; otherwise the absolute
                    // extremes gathered in the file loop are tested.
                    double votageDeviationMinA95 = useCompareMode ?
                        votageDeviationBufferA.Histogram.GetPercentile(5) : voltageDeviationDataItem.MinA;

                    // 评判逻辑：上侧值 <= 上限 且 下侧值 >= 下限 => 通过
                    bool deviationCheckA = votageDeviationMaxA95 <= upperStandard &&
                                          votageDeviationMinA95 >= lowerStandard;
                    // Both sides must lie inside the band. With limits +7/−10, a maximum of 7.5
                    // fails even if the minimum is −3.
                    voltageDeviationDataItem.ConclusionA = deviationCheckA ? "通过" : "不通过";

                    // B相计算 - 利用对象属性直接存储结果
                    voltageDeviationDataItem.AvgB = votageDeviationBufferB.Count > 0 ? votageDeviationBufferB.Sum / votageDeviationBufferB.Count : 0;
                    voltageDeviationDataItem.Upper95PercentileB = votageDeviationBufferB.Histogram.GetPercentile(95);
                    voltageDeviationDataItem.Lower95PercentileB = votageDeviationBufferB.Histogram.GetPercentile(5);

                    // Phases B and C follow the same rules as phase A, with their own buffers and
                    // extremes.
                    double votageDeviationMaxB95 = useCompareMode ?
                        votageDeviationBufferB.Histogram.GetPercentile(95) : voltageDeviationDataItem.MaxB;
                    double votageDeviationMinB95 = useCompareMode ?
                        votageDeviationBufferB.Histogram.GetPercentile(5) : voltageDeviationDataItem.MinB;

                    bool deviationCheckB = votageDeviationMaxB95 <= upperStandard &&
                                          votageDeviationMinB95 >= lowerStandard;
                    voltageDeviationDataItem.ConclusionB = deviationCheckB ? "通过" : "不通过";

                    // C相计算 - 利用对象属性直接存储结果
                    voltageDeviationDataItem.AvgC = votageDeviationBufferC.Count > 0 ? votageDeviationBufferC.Sum / votageDeviationBufferC.Count : 0;
                    voltageDeviationDataItem.Upper95PercentileC = votageDeviationBufferC.Histogram.GetPercentile(95);
                    voltageDeviationDataItem.Lower95PercentileC = votageDeviationBufferC.Histogram.GetPercentile(5);

                    double votageDeviationMaxC95 = useCompareMode ?
                        votageDeviationBufferC.Histogram.GetPercentile(95) : voltageDeviationDataItem.MaxC;
                    double votageDeviationMinC95 = useCompareMode ?
                        votageDeviationBufferC.Histogram.GetPercentile(5) : voltageDeviationDataItem.MinC;

                    bool deviationCheckC = votageDeviationMaxC95 <= upperStandard &&
                                          votageDeviationMinC95 >= lowerStandard;
                    voltageDeviationDataItem.ConclusionC = deviationCheckC ? "通过" : "不通过";
                }

                // 计算频率偏差相关指标
                if (SelectedSheets.Contains("频率偏差"))
                {
                    var frequencyStandard = standardValues.FrequencyStandard; // 获取标准频率阈值 50+-
                    // This single value is used as a symmetric tolerance around nominal, because
                    // the buffered values are already deviations.
                    frequencyDeviationDataItem.Standard = frequencyStandard;

                    frequencyDeviationDataItem.Avg = frequenceBuffer.Count > 0 ? frequenceBuffer.Sum / frequenceBuffer.Count : 0;
                    frequencyDeviationDataItem.Upper95Percentile = frequenceBuffer.Histogram.GetPercentile(95);
                    frequencyDeviationDataItem.Lower95Percentile = frequenceBuffer.Histogram.GetPercentile(5);

                    double max95 = useCompareMode ?
                        frequenceBuffer.Histogram.GetPercentile(95) : frequencyDeviationDataItem.Max;
                    double min95 = useCompareMode ?
                        frequenceBuffer.Histogram.GetPercentile(5) : frequencyDeviationDataItem.Min;

                    // Both extremes are tested by magnitude against one tolerance. With 0.2, a
                    // maximum of 0.15 and a minimum of −0.25 fail on the minimum.
                    bool frequencyCheck = Math.Abs(max95) <= frequencyStandard && Math.Abs(min95) <= frequencyStandard;
                    frequencyDeviationDataItem.Conclusion = frequencyCheck ? "通过" : "不通过";
                }

                // 计算电压不平衡度相关指标
                if (SelectedSheets.Contains("电压不平衡度"))
                {
                    // 设置电压不平衡度标准值
                    voltageUnbalanceDataItems[0].Standard = standardValues.VoltageUnbalanceStandard1;
                    // Items 1 and 2 take their own limits, which apply to exceedance minutes per
                    // half hour and per day.
                    voltageUnbalanceDataItems[1].Standard = standardValues.VoltageUnbalanceStandard2;
                    voltageUnbalanceDataItems[2].Standard = standardValues.VoltageUnbalanceStandard3;

                    // Only item 0 gets an average and percentile of raw unbalance values.
                    voltageUnbalanceDataItems[0].Avg = voltageUnbalanceBuffer.Count > 0 ? voltageUnbalanceBuffer.Sum / voltageUnbalanceBuffer.Count : 0;
                    voltageUnbalanceDataItems[0].Percent95 = voltageUnbalanceBuffer.Histogram.GetPercentile(95);
                    // Only the upper side is tested: the 95th percentile in 95 % mode, otherwise
                    // the overall maximum.
                    bool passStandard = (useCompareMode ? voltageUnbalanceDataItems[0].Percent95 : voltageUnbalanceDataItems[0].Max) <= standardValues.VoltageUnbalanceStandard1;
                    voltageUnbalanceDataItems[0].Conclusion = passStandard ? "通过" : "不通过";

                    // 计算30分钟超标次数的均值和95%概率大值
                    if (halfHourExcessMinutes.Any())
                    {
                        // Reached only if at least one sample was timed; otherwise item 1 keeps
                        // the values it was created with. Each value is the exceeding minutes of
                        // one 30-minute window.
                        var halfHourData = halfHourExcessMinutes.Values.ToList();

                        voltageUnbalanceDataItems[1].Max = halfHourData.Max();
                        voltageUnbalanceDataItems[1].Min = halfHourData.Min();
                        voltageUnbalanceDataItems[1].Avg = halfHourData.Average();

                        // Sorting after Max, Min and Average leaves them unchanged; it only orders
                        // the values for the percentile pick.
                        halfHourData.Sort();
                        // The rank is truncated: 48 windows give index 45 (45.6 truncated) and 20
                        // give 19.
                        int index = (int)(halfHourData.Count * 0.95);
                        if (index >= halfHourData.Count) index = halfHourData.Count - 1;
                        voltageUnbalanceDataItems[1].Percent95 = halfHourData[index];
                        bool passHalfHour = (useCompareMode ? voltageUnbalanceDataItems[1].Percent95 : voltageUnbalanceDataItems[1].Max) <= standardValues.VoltageUnbalanceStandard2;
                        voltageUnbalanceDataItems[1].Conclusion = passHalfHour ? "通过" : "不通过";
                    }

                    // 计算日累计超标次数的均值和95%概率大值
                    if (dailyExcessMinutes.Any())
                    {
                        // Same procedure as for the half-hour windows, applied to per-day totals
                        // and tested against VoltageUnbalanceStandard3.
                        var dayData = dailyExcessMinutes.Values.ToList();

                        voltageUnbalanceDataItems[2].Max = dayData.Max();
                        voltageUnbalanceDataItems[2].Min = dayData.Min();
                        voltageUnbalanceDataItems[2].Avg = dayData.Average();

                        dayData.Sort();
                        // With 7 days, 6.65 truncates to 6, which picks the largest value.
                        int index = (int)(dayData.Count * 0.95);
                        if (index >= dayData.Count) index = dayData.Count - 1;
                        voltageUnbalanceDataItems[2].Percent95 = dayData[index];
                        bool passDaily = (useCompareMode ? voltageUnbalanceDataItems[2].Percent95 : voltageUnbalanceDataItems[2].Max) <= standardValues.VoltageUnbalanceStandard3;
                        voltageUnbalanceDataItems[2].Conclusion = passDaily ? "通过" : "不通过";
                    }
                }

                if (SelectedSheets.Contains("谐波电压"))
                {
                    // 计算1~50次谐波电压含有率及THD
                    for (int i = 1; i <= 51; i++)
                    {
                        // The average and 95th percentile of each phase come from the buffers
                        // filled in the file loop; an empty buffer yields 0 for both.
                        CalculateAndSetMetrics(harmonicVoltageBuffersA[i - 1],
                            val => harmonicVoltageDataItems[i - 1].AvgA = val,
                            val => harmonicVoltageDataItems[i - 1].Percent95A = val);


                        CalculateAndSetMetrics(harmonicVoltageBuffersB[i - 1],
                            val => harmonicVoltageDataItems[i - 1].AvgB = val,
                            val => harmonicVoltageDataItems[i - 1].Percent95B = val);

                        CalculateAndSetMetrics(harmonicVoltageBuffersC[i - 1],
                            val => harmonicVoltageDataItems[i - 1].AvgC = val,
                            val => harmonicVoltageDataItems[i - 1].Percent95C = val);

                        // 注意分 奇偶次谐波电压限额(含有率)
                        if (i <= 50 && i > 1)
                        {
                            // Odd orders 3, 5, … 49 use the odd limit and even orders 2, 4, … 50
                            // use the even limit; order 1 gets no Standard here.
                            if (i % 2 == 1)
                            {
                                harmonicVoltageDataItems[i - 1].Standard = standardValues.OddHarmonicStandard;
                            }
                            else
                            {
                                harmonicVoltageDataItems[i - 1].Standard = standardValues.EvenHarmonicStandard;
                            }
                        }
                        else if (i == 51)
                        {
                            harmonicVoltageDataItems[i - 1].Standard = standardValues.THDStandard;
                        }

                        // 检查是否任一项超标
                        double harmonicStandard = harmonicVoltageDataItems[i - 1].Standard;
                        // In 95 % mode the percentile is compared; otherwise the maximum from the
                        // file loop is compared.
                        double valA = useCompareMode ? harmonicVoltageDataItems[i - 1].Percent95A : harmonicVoltageDataItems[i - 1].MaxA;
                        double valB = useCompareMode ? harmonicVoltageDataItems[i - 1].Percent95B : harmonicVoltageDataItems[i - 1].MaxB;
                        double valC = useCompareMode ? harmonicVoltageDataItems[i - 1].Percent95C : harmonicVoltageDataItems[i - 1].MaxC;

                        // A value equal to the limit passes.
                        bool passCheckA = valA <= harmonicStandard;
                        bool passCheckB = valB <= harmonicStandard;
                        bool passCheckC = valC <= harmonicStandard;

                        // 判断A、B、C相是否通过标准
                        if (i > 1)
                        {
                            // Order 1 goes through the comparison but never gets a conclusion.
                            harmonicVoltageDataItems[i - 1].ConclusionA = passCheckA ? "通过" : "不通过";
                        }

                        if (i > 1)
                        {
                            harmonicVoltageDataItems[i - 1].ConclusionB = passCheckB ? "通过" : "不通过";
                        }

                        if (i > 1)
                        {
                            harmonicVoltageDataItems[i - 1].ConclusionC = passCheckC ? "通过" : "不通过";
                        }
                    }
                }

                // 计算谐波电流相关指标
                if (SelectedSheets.Contains("谐波电流"))
                {
                    // 处理 Ah01 到 Ah51（索引0到50）
                    // 统计谐波电流值 按 3相 平均值、95%概率大值，记录最大和最小值（不要求记录数据，可计算后直接写入表格）
                    // Avg=sum/count ，95%值==所有数据的95%概率大值
                    for (int i = 0; i < 51; i++)
                    {
                        // Here index i is order i + 1, one lower than the voltage loop's counter.
                        CalculateAndSetMetrics(harmonicCurrentBuffersA[i],
                            val => harmonicCurrentDataItems[i].AvgA = val,
                            val => harmonicCurrentDataItems[i].Percent95A = val);

                        CalculateAndSetMetrics(harmonicCurrentBuffersB[i],
                            val => harmonicCurrentDataItems[i].AvgB = val,
                            val => harmonicCurrentDataItems[i].Percent95B = val);

                        CalculateAndSetMetrics(harmonicCurrentBuffersC[i],
                            val => harmonicCurrentDataItems[i].AvgC = val,
                            val => harmonicCurrentDataItems[i].Percent95C = val);

                        // 2、设置谐波电流标准值（只有Ah02到Ah25有标准值）
                        if (i > 0 && i < 25) // 索引1到24对应Ah02到Ah25
                        {
                            // Only indexes 1–24 (Ah02–Ah25) get a limit, taken from
                            // HarmonicCurrentStandards at i − 1, so that list needs at least 24
                            // entries. Ah01, Ah26–Ah50 and Athd get averages but no conclusion.
                            harmonicCurrentDataItems[i].Standard = standardValues.HarmonicCurrentStandards[i - 1];

                            // 检查是否任一项超标
                            double harmonicStandard = harmonicCurrentDataItems[i].Standard;
                            // The values compared are on the scale produced by
                            // CurrentMultiplyArray, since that is what the buffers and extremes
                            // received.
                            double valA = useCompareMode ? harmonicCurrentDataItems[i].Percent95A : harmonicCurrentDataItems[i].MaxA;
                            double valB = useCompareMode ? harmonicCurrentDataItems[i].Percent95B : harmonicCurrentDataItems[i].MaxB;
                            double valC = useCompareMode ? harmonicCurrentDataItems[i].Percent95C : harmonicCurrentDataItems[i].MaxC;

                            bool passCheckA = valA <= harmonicStandard;
                            bool passCheckB = valB <= harmonicStandard;
                            bool passCheckC = valC <= harmonicStandard;

                            // 判断A、B、C相是否通过标准                            
                            harmonicCurrentDataItems[i].ConclusionA = passCheckA ? "通过" : "不通过";
                            harmonicCurrentDataItems[i].ConclusionB = passCheckB ? "通过" : "不通过";
                            harmonicCurrentDataItems[i].ConclusionC = passCheckC ? "通过" : "不通过";
                        }
                    }
                }

                // 计算闪变相关指标
                if (SelectedSheets.Contains("闪变"))
                {
                    // 统计闪变指标 平均值AVG=Sum/count  第95%数值=PST的95%概率大值
                    // 闪变最大值、最小值==max() min()


                    // 处理A、B、C三相
                    for (int i = 0; i < 3; i++)
                    {
                        // 计算Avg和95%值
                        CalculateAndSetMetrics(flickerBuffers[i],
                            val => flickerDataItems[i].Avg = val,
                            val => flickerDataItems[i].Percent95 = val);

                        // 设置闪变标准值
                        flickerDataItems[i].Standard = standardValues.FlickerStandard;

                        // 检查是否超标（95%模式检查95%值，否则检查Max）
                        bool passStandard = (useCompareMode ? flickerDataItems[i].Percent95 : flickerDataItems[i].Max) <= flickerDataItems[i].Standard;
                        // A value equal to FlickerStandard passes.
                        flickerDataItems[i].Conclusion = passStandard ? "通过" : "不通过";
                    }

                }


                // 调用报告生成器创建完整报告
                PowerQualityReportGenerator report = new PowerQualityReportGenerator(reportBasicInfo,
                    voltageDeviationDataItem, frequencyDeviationDataItem, voltageUnbalanceDataItems,
                   harmonicVoltageDataItems, harmonicCurrentDataItems, flickerDataItems);

                string reportName = "电能质量报告";

                // The timestamp has second resolution, so report names stay distinct unless two
                // reports finish within the same second.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // 生成Excel后缀名称
                string finalFileName = reportName + "_" + timestamp + ".xlsx";

                // 确定报告保存目录，根据当前应用程序的工作目录。
                string reportDirectory = Path.Combine(Directory.GetCurrentDirectory(), "Reports");
                // 如果报告目录不存在，则创建它。
                if (!Directory.Exists(reportDirectory))
                {
                    // Reached only when the folder is missing. The folder is resolved against the
                    // process's current working directory, which need not be the executable's
                    // location.
                    Directory.CreateDirectory(reportDirectory);
                }

                // 组合生成文件路径(无PPT)
                string finalReportFilePath = Path.Combine(reportDirectory, finalFileName);
                // Sheets not selected in the wizard are passed as-is, and their items keep
                // whatever defaults they were created with.
                // The success message follows only a report that was written, and only OK opens
                // the folder.
                if (report.GenerateReport(finalReportFilePath, SelectedSheets, true) &&
                    MessageBox.Show("保存成功,并同时打开文件夹", "提示", MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                {
                    FolderOpener.OpenFolder(reportDirectory);
                }

                // The flag is cleared only after the report attempt and its messages are over.
                _isWizardRunning = false;
            };

            // 启动向导，从第0步开始
            wizard.RunWizard(0);

        }

        /// <summary>
        /// 从数据记录中查找特定参数名称的数据值
        /// </summary>
        /// <param name="currentRecord">当前记录</param>
        /// <param name="recodeData">记录数据</param>
        /// <param name="name">参数名称（如"Urms"、"Hz"等）</param>
        /// <param name="phase">相序索引</param>
        /// <returns>匹配的数据段，如果未找到返回空数据段</returns>
        public static ArraySegment<float> FindParameterValuesWithName(TrendRecord currentRecord, Dictionary<string, float[]> recodeData, string name, int phase)
        {
            // AllDots is the number of samples per phase; it sets both the slice length and the
            // phase stride.
            int length = (int)currentRecord.AllDots;

            // 查找匹配名称的参数
            if (recodeData.ContainsKey(name))
            {

                // A missing name falls through to the empty result below. ArraySegment throws
                // ArgumentException when the stored array is shorter than AllDots × (phase + 1).
                if (currentRecord.LineType < 3 || phase == 0)
                {
                    // All phases of a parameter sit back to back in one array, each AllDots long,
                    // so phase `phase` starts at length × phase. For example, with AllDots = 1440,
                    // phase B (phase 1) covers elements 1440–2879. Phases 1 and 2 are returned only
                    // when LineType is below 3; otherwise only phase 0 is returned.
                    return new ArraySegment<float>(recodeData[name], length * phase, length);
                }

            }

            // 如果没有找到匹配的参数，返回空数组
            return new ArraySegment<float>(Array.Empty<float>());
        }


        /// <summary>
        /// 更新指标并同步计算统计量
        /// </summary>
        /// <param name="data">当前巡检点的有效数据集合</param>
        /// <param name="buffer">统计计算缓冲区</param>
        /// <param name="currentMax">当前最大值参考</param>
        /// <param name="setMax">最大值状态同步委托</param>
        /// <param name="currentMin">当前最小值参考</param>
        /// <param name="setMin">最小值状态同步委托</param>
        /// <param name="offset">偏移基准值（如频率偏差的基准频率）</param>
        private static void UpdateMetric(List<float> data, MetricCalculationBuffer buffer,
            double currentMax, Action<double> setMax,
            double currentMin, Action<double> setMin,
            double offset = 0)
        {
            // List overload, used for derived series such as percent deviations and scaled
            // currents. A null or empty list leaves extremes, buffer and histogram untouched.
            if (data == null || data.Count == 0) return;

            // The offset is subtracted from every statistic, once per sample for the sum; samples
            // 50.1 and 49.9 with offset 50 give max 0.1, min −0.1 and sum 0.
            double blockMax = data.Max() - offset;
            double blockMin = data.Min() - offset;
            double blockSum = data.Sum() - data.Count * offset;

            // 更新极值
            setMax(Math.Max(currentMax, blockMax));
            // currentMax and currentMin were read by the caller before the call, and the setters
            // write the combined result back, so extremes accumulate across files; the result also
            // depends on the item's starting Max/Min.
            setMin(Math.Min(currentMin, blockMin));

            // 更新DAT计算统计量
            buffer.Sum += blockSum;
            // Sum and Count accumulate across calls; CalculateAndSetMetrics later divides them to
            // get the mean.
            buffer.Count += data.Count;
            // Every shifted sample also goes into the histogram, which answers all percentile
            // queries.
            foreach (var val in data) buffer.Histogram.AddValue(val - offset);
        }

        /// <summary>
        /// Segment overload with the same arithmetic, for raw slices returned by
        /// FindParameterValuesWithName.
        /// </summary>
        private static void UpdateMetric(ArraySegment<float> data, MetricCalculationBuffer buffer,
            double currentMax, Action<double> setMax,
            double currentMin, Action<double> setMin,
            double offset = 0)
        {
            // An ArraySegment is a struct, so only emptiness is checked; a missing parameter
            // arrives as an empty segment and is skipped here.
            if (data.Count == 0) return;

            double blockMax = data.Max() - offset;
            double blockMin = data.Min() - offset;
            double blockSum = data.Sum() - data.Count * offset;

            // 更新极值
            setMax(Math.Max(currentMax, blockMax));
            setMin(Math.Min(currentMin, blockMin));

            // 更新DAT计算统计量
            buffer.Sum += blockSum;
            buffer.Count += data.Count;
            foreach (var val in data) buffer.Histogram.AddValue(val - offset);
        }

        /// <summary>
        /// 从直方图中提取统计指标
        /// 包括算术平均值和95%概率大值，用于评估电能数据的长期指标
        /// </summary>
        private static void CalculateAndSetMetrics(MetricCalculationBuffer buffer, Action<double> setAvg, Action<double> setPercent95)
        {
            // A null or empty buffer yields 0 for both the average and the 95th percentile, so a
            // series that received no samples still gets numeric values.
            if (buffer != null && buffer.Count > 0)
            {
                setAvg(buffer.Sum / buffer.Count);
                // The 95th percentile comes from the histogram, not from sorting the raw samples.
                setPercent95(buffer.Histogram.GetPercentile(95));
            }
            else
            {
                setAvg(0);
                setPercent95(0);
            }
        }

        /// <summary>
        /// Multiplies each fundamental sample by the matching harmonic sample, then divides by 100
        /// and by 1000; a fundamental of 200 and a harmonic of 5 give 200 × 5 / 100 / 1000 = 0.01.
        /// Returns an empty array on a length mismatch or empty input, which UpdateMetric then
        /// ignores.
        /// </summary>
        private static float[] CurrentMultiplyArray(ArraySegment<float> a, ArraySegment<float> b)
        {

            // 检查数组长度是否匹配
            if (a.Count != b.Count || a.Count == 0 || b.Count == 0 || a.Array == null || b.Array == null)
            {
                // 如果长度不匹配或数组为空，返回空数组
                return Array.Empty<float>();
            }

            int length = a.Count;
            float[] result = new float[length];

            // 逐个元素相乘
            for (int i = 0; i < length; i++)
            {
                // Both reads go through Array at Offset + i because the segments are slices of
                // larger per-parameter arrays.
                result[i] = (a.Array[a.Offset + i] * b.Array[b.Offset + i] / 100) / 1000;
            }

            return result;

        }
    }
}
