/*
 * Builds a power-quality Excel workbook with ClosedXML from measurement objects given to the
 * constructor, with one worksheet per requested report section. GenerateReport walks the caller's
 * sheet names in the order given. For each name it looks up a generator in the name-to-method
 * table built in the constructor, adds and styles a worksheet, and lets that generator fill it;
 * names with no entry are skipped. Every sheet generator follows the same order: a merged title in
 * rows 1–3, a six-row basic-info block in rows 4–9, a data table whose header starts at row 11,
 * then a footer placed two rows below the last used row. All generators read the same shared
 * fields, and the table methods index the lists directly, so each list must already hold the rows
 * its table expects. Any exception is caught in GenerateReport, shown in an error message box and
 * reported as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ClosedXML.Excel;

namespace Power_Quality_Analyser.Model
{
    /// <summary>
    /// 电能质量报告生成器
    /// </summary>
    public class PowerQualityReportGenerator
    {
        /// <summary>
        /// Source of the basic-info block and the footer; every sheet reads this same instance, so
        /// all sheets show identical location, ratios and testing unit.
        /// </summary>
        private ReportBasicInfo _basicInfo;
        private VoltageDeviationDataItem _voltageDeviationDataItem;
        private FrequencyDeviationDataItem _frequencyDeviationDataItem;
        /// <summary>
        /// Row lists with fixed expected sizes: the unbalance and flicker tables read indexes 0–2,
        /// and the harmonic tables read indexes 0–50, with no count check before indexing.
        /// </summary>
        private List<VoltageUnbalanceDataItem> _voltageUnbalanceDataItems;
        private List<HarmonicVoltageDataItem> _harmonicVoltageDataItems;
        private List<HarmonicCurrentDataItem> _harmonicCurrentDataItems;
        private List<FlickerDataItem> _flickerDataItems;

        /// <summary>
        /// Maps a worksheet name to the method that fills it; GenerateReport matches
        /// caller-supplied names against Item1 with exact, case-sensitive string equality.
        /// </summary>
        private readonly Tuple<string, Action<IXLWorksheet>>[] _sheetConfigs;

        /// <summary>
        /// 构造函数 - 复用所有数据模型
        /// </summary>
        public PowerQualityReportGenerator(
            ReportBasicInfo basicInfo,
            VoltageDeviationDataItem voltageDeviationDataItem,
            FrequencyDeviationDataItem frequencyDeviationDataItem,
            List<VoltageUnbalanceDataItem> voltageUnbalanceDataItems,
            List<HarmonicVoltageDataItem> harmonicVoltageDataItems,
            List<HarmonicCurrentDataItem> harmonicCurrentDataItems,
            List<FlickerDataItem> flickerDataItems)
        {
            // 直接赋值指针/引用
            _basicInfo = basicInfo ?? new ReportBasicInfo();
            // A null argument becomes a fresh object with that type's defaults, so the table
            // methods can read these fields without null checks.
            _voltageDeviationDataItem = voltageDeviationDataItem ?? new VoltageDeviationDataItem();
            _frequencyDeviationDataItem = frequencyDeviationDataItem ?? new FrequencyDeviationDataItem();
            // Null lists become empty lists, which avoids null dereferences but not indexing: a
            // table that reads index 0 of an empty list throws ArgumentOutOfRangeException, which
            // GenerateReport catches and reports as a failed report.
            _voltageUnbalanceDataItems = voltageUnbalanceDataItems ?? new List<VoltageUnbalanceDataItem>();
            _harmonicVoltageDataItems = harmonicVoltageDataItems ?? new List<HarmonicVoltageDataItem>();
            _harmonicCurrentDataItems = harmonicCurrentDataItems ?? new List<HarmonicCurrentDataItem>();
            _flickerDataItems = flickerDataItems ?? new List<FlickerDataItem>();

            // The order of this array does not decide the order of sheets in the workbook; sheets
            // appear in the order of the names passed to GenerateReport. Each method group is
            // bound to this instance, so the generators read the fields set above.
            _sheetConfigs = new[]
            {
            Tuple.Create<string, Action<IXLWorksheet>>("供电电压偏差", GenerateVoltageDeviationSheet),
            Tuple.Create<string, Action<IXLWorksheet>>("频率偏差", GenerateFrequencyDeviationSheet),
            Tuple.Create<string, Action<IXLWorksheet>>("电压不平衡度", GenerateVoltageUnbalanceSheet),
            Tuple.Create<string, Action<IXLWorksheet>>("谐波电压", GenerateHarmonicVoltageSheet),
            Tuple.Create<string, Action<IXLWorksheet>>("谐波电流", GenerateHarmonicCurrentSheet),
            Tuple.Create<string, Action<IXLWorksheet>>("闪变", GenerateFlickerSheet)
        };
        }

        /// <summary>
        /// 生成Excel报告
        /// </summary>
        public bool GenerateReport(string filePath, IEnumerable<string> selectedSheetNames, bool showMessage = true)
        {
            // The try covers workbook creation, every sheet generator and the save. An exception
            // from any of them ends in the error box and a false result, and the file is not
            // written if the failure comes before SaveAs.
            try
            {
                // The using block disposes the workbook on both the normal return and the
                // exception path.
                using (var workbook = new XLWorkbook())
                {
                    // A null selectedSheetNames throws here and lands in the catch; an empty
                    // sequence reaches SaveAs with no sheets added.
                    foreach (var sheetName in selectedSheetNames)
                    {
                        // FirstOrDefault yields null for a name that has no entry in
                        // _sheetConfigs.
                        var config = _sheetConfigs.FirstOrDefault(c => c.Item1 == sheetName);
                        // Unknown names are skipped silently instead of failing the whole report.
                        if (config != null)
                        {
                            // The caller's string becomes the tab name; because it matched Item1,
                            // it is always one of the six configured names.
                            var worksheet = workbook.Worksheets.Add(sheetName);
                            // Sheet-wide font, size and zoom are set before the generator writes
                            // any cell.
                            SetBasicStyles(worksheet);
                            // Invokes the bound generator, which writes the title, basic info,
                            // data table and footer into this sheet.
                            config.Item2(worksheet);
                        }
                    }

                    // The file is written only after all selected sheets are filled; an exception
                    // during saving is also caught below.
                    workbook.SaveAs(filePath);

                    // showMessage only suppresses the success box; the failure box in the catch
                    // appears regardless of it.
                    if (showMessage)
                    {
                        MessageBox.Show($"报告已生成至：\n{filePath}",
                            "完成", MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    // True means every matched sheet was generated and the file was saved without
                    // an exception.
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Only the exception's Message text is shown; the caller receives nothing but the
                // false return.
                MessageBox.Show($"生成报告失败：{ex.Message}",
                    "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        #region 公共样式方法

        /// <summary>生成主标题</summary>
        private void GenerateMainTitle(IXLWorksheet worksheet, string title, int totalColumns)
        {
            // Rows 1–3 across all columns of the sheet become one merged cell, which is why the
            // basic-info block starts at row 4.
            var titleRange = worksheet.Range(1, 1, 3, totalColumns);
            titleRange.Merge();
            titleRange.Value = title;
            titleRange.Style.Font.Bold = true;
            titleRange.Style.Font.FontSize = 14;
            titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            titleRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }

        /// <summary>基本信息表格</summary>
        private void GenerateBasicInfoTable(IXLWorksheet worksheet, int totalColumns)
        {
            // The six info rows take rows 4–9 directly under the three-row title; the data tables
            // begin at row 11, leaving row 10 empty.
            int startRow = 4;
            // Integer division splits the width into two halves. Example with 15 columns:
            // firstPartEndCol = 7, so the left value spans columns 3–7, the right label 8–9 and
            // the right value 10–15. With 21 columns the same parts are 3–10, 11–12 and 13–21.
            int firstPartEndCol = totalColumns / 2;
            int secondPartStartCol = firstPartEndCol + 1;

            // 行1：监测地点 + 监测时间
            SetBasicInfoRow(worksheet, startRow, "监测地点", _basicInfo.MonitoringLocation,
                "监测时间", _basicInfo.MonitoringTime, firstPartEndCol, secondPartStartCol,
                totalColumns);

            // 行2：监测线路 + 电压等级
            SetBasicInfoRow(worksheet, startRow + 1, "监测线路", _basicInfo.MonitoringLine,
                "电压等级 (V)", _basicInfo.VoltageLevel, firstPartEndCol, secondPartStartCol,
                totalColumns);

            // 行3：PT变比 + CT变比
            SetBasicInfoRow(worksheet, startRow + 2, "PT 变比", _basicInfo.PTValue,
                "CT 变比", _basicInfo.CTValue, firstPartEndCol, secondPartStartCol,
                totalColumns);

            // 行4：基准短路容量 + 最小短路容量
            SetBasicInfoRow(worksheet, startRow + 3, "基准短路容量 (MVA)", _basicInfo.BaseShortCircuitCapacity,
                "最小短路容量 (MVA)", _basicInfo.MinShortCircuitCapacity, firstPartEndCol, secondPartStartCol,
                totalColumns);

            // 行5：用户协议容量 + 供电容量
            SetBasicInfoRow(worksheet, startRow + 4, "用户协议容量 (MVA)", _basicInfo.UserAgreementCapacity,
                "供电容量 (MVA)", _basicInfo.PowerSupplyCapacity, firstPartEndCol, secondPartStartCol,
                totalColumns);

            // 行6：标称电压 + 工况
            SetBasicInfoRow(worksheet, startRow + 5, "标称电压 (V)", _basicInfo.NominalVoltage,
                "工况", _basicInfo.WorkingCondition, firstPartEndCol, secondPartStartCol,
                totalColumns);
        }

        /// <summary>设置基本信息行</summary>
        private void SetBasicInfoRow(IXLWorksheet worksheet, int row, string leftLabel, object leftValue,
            string rightLabel, object rightValue, int firstPartEndCol, int secondPartStartCol,
            int totalColumns)
        {
            // 左侧标签（1-2列）
            var leftLabelRange = worksheet.Range(row, 1, row, 2);
            // The left label always occupies columns 1–2, whatever the sheet width.
            leftLabelRange.Merge();
            leftLabelRange.Value = leftLabel;
            leftLabelRange.Style.Font.Bold = true;

            // 左侧值（3到firstPartEndCol）
            var leftValueRange = worksheet.Range(row, 3, row, firstPartEndCol);
            leftValueRange.Merge();
            // Values are written as strings from ToString, so numeric fields such as voltage level
            // or capacities are stored as text cells; a null value becomes an empty cell.
            leftValueRange.Value = leftValue?.ToString() ?? "";

            // 右侧标签（secondPartStartCol到secondPartStartCol+1）
            var rightLabelRange = worksheet.Range(row, secondPartStartCol, row, secondPartStartCol + 1);
            // The right label starts one column after firstPartEndCol, so the left value block
            // ends directly before it.
            rightLabelRange.Merge();
            rightLabelRange.Value = rightLabel;
            rightLabelRange.Style.Font.Bold = true;

            // 右侧值（secondPartStartCol+2到最后一列）
            var rightValueRange = worksheet.Range(row, secondPartStartCol + 2, row, totalColumns);
            rightValueRange.Merge();
            rightValueRange.Value = rightValue?.ToString() ?? "";

            // The border covers the whole row from column 1 to the last column, outlining all four
            // merged parts.
            SetCellBorder(worksheet, row, 1, totalColumns);
        }

        #endregion

        #region 数据表格生成

        /// <summary>
        /// Fills the voltage-deviation table: a two-row header at rows 11–12 and one data row at
        /// row 13, with six values per phase plus one standard column, 21 columns in all.
        /// </summary>
        private void GenerateVoltageDeviationDataTable(IXLWorksheet worksheet)
        {
            // 10 + 1 puts the header at row 11, one empty row below the basic-info block that ends
            // at row 9.
            int startRow = 10 + 1;
            int headerRow1 = startRow;
            int headerRow2 = startRow + 1;
            int dataStartRow = headerRow2 + 1;

            // 表头第1行
            var paramHeader = worksheet.Range(headerRow1, 1, headerRow2, 2);
            paramHeader.Merge();
            paramHeader.Value = "参数";
            paramHeader.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            paramHeader.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // Each phase owns a six-column block: A in 3–8, B in 9–14 and C in 15–20, matching the
            // six sub-headers written below.
            worksheet.Range(headerRow1, 3, headerRow1, 8).Merge().Value = "A 相";
            worksheet.Range(headerRow1, 9, headerRow1, 14).Merge().Value = "B 相";
            worksheet.Range(headerRow1, 15, headerRow1, 20).Merge().Value = "C 相";
            // The standard column merges down through both header rows, since it has no
            // sub-headers.
            worksheet.Range(headerRow1, 21, headerRow1 + 1, 21).Merge().Value = "标准值"; // 行合并

            // 表头第2行
            string[] subHeaders = { "最大", "平均", "最小", "上侧95%值", "下侧95%值", "结论" };
            // Column = 3 + i*6 + j. Example: phase B (i = 1) and conclusion (j = 5) give 3 + 6 + 5
            // = 14, the last column of B's block.
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 6; j++)
                {
                    worksheet.Cell(headerRow2, 3 + i * 6 + j).Value = subHeaders[j];
                }
            }

            // Styling is applied after the merges and texts, as one range over both header rows
            // and all 21 columns.
            var headerRange = worksheet.Range(headerRow1, 1, headerRow2, 21);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            SetRangeBorder(headerRange);

            // 数据行
            int dataRow = dataStartRow;

            // 电压偏差(%)
            var voltageDeviationParam = worksheet.Range(dataRow, 1, dataRow, 2);
            voltageDeviationParam.Merge();
            voltageDeviationParam.Value = "电压偏差(%)";
            voltageDeviationParam.Style.Font.Bold = true;
            voltageDeviationParam.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            voltageDeviationParam.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // A maximum that still equals double.MinValue is written as 0 instead of that extreme;
            // minimums get the same treatment against double.MaxValue. Averages and percentiles
            // are written unchanged.
            worksheet.Cell(dataRow, 3).Value = _voltageDeviationDataItem.MaxA != double.MinValue ? _voltageDeviationDataItem.MaxA : 0;
            worksheet.Cell(dataRow, 4).Value = _voltageDeviationDataItem.AvgA;
            worksheet.Cell(dataRow, 5).Value = _voltageDeviationDataItem.MinA != double.MaxValue ? _voltageDeviationDataItem.MinA : 0;
            worksheet.Cell(dataRow, 6).Value = _voltageDeviationDataItem.Upper95PercentileA;
            worksheet.Cell(dataRow, 7).Value = _voltageDeviationDataItem.Lower95PercentileA;
            worksheet.Cell(dataRow, 8).Value = _voltageDeviationDataItem.ConclusionA;
            worksheet.Cell(dataRow, 9).Value = _voltageDeviationDataItem.MaxB != double.MinValue ? _voltageDeviationDataItem.MaxB : 0;
            worksheet.Cell(dataRow, 10).Value = _voltageDeviationDataItem.AvgB;
            worksheet.Cell(dataRow, 11).Value = _voltageDeviationDataItem.MinB != double.MaxValue ? _voltageDeviationDataItem.MinB : 0;
            worksheet.Cell(dataRow, 12).Value = _voltageDeviationDataItem.Upper95PercentileB;
            worksheet.Cell(dataRow, 13).Value = _voltageDeviationDataItem.Lower95PercentileB;
            worksheet.Cell(dataRow, 14).Value = _voltageDeviationDataItem.ConclusionB;
            worksheet.Cell(dataRow, 15).Value = _voltageDeviationDataItem.MaxC != double.MinValue ? _voltageDeviationDataItem.MaxC : 0;
            worksheet.Cell(dataRow, 16).Value = _voltageDeviationDataItem.AvgC;
            worksheet.Cell(dataRow, 17).Value = _voltageDeviationDataItem.MinC != double.MaxValue ? _voltageDeviationDataItem.MinC : 0;
            worksheet.Cell(dataRow, 18).Value = _voltageDeviationDataItem.Upper95PercentileC;
            worksheet.Cell(dataRow, 19).Value = _voltageDeviationDataItem.Lower95PercentileC;
            worksheet.Cell(dataRow, 20).Value = _voltageDeviationDataItem.ConclusionC;
            worksheet.Cell(dataRow, 21).Value = _voltageDeviationDataItem.StandardDescription;

            // The "0.0" format affects only numeric cells; the conclusion and standard cells keep
            // their text as written.
            for (int i = 3; i <= 21; i++)
            {
                worksheet.Cell(dataRow, i).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                worksheet.Cell(dataRow, i).Style.NumberFormat.Format = "0.0"; // 保留1位小数
            }
            // Borders the single data row across columns 1–21, including the merged parameter
            // label.
            SetCellBorder(worksheet, dataRow, 1, 21);
        }

        /// <summary>
        /// Frequency table: one header row at row 11 and one data row at row 12, with each value in
        /// a two-column merged cell across 16 columns. There is no per-phase split here.
        /// </summary>
        private void GenerateFrequencyDeviationDataTable(IXLWorksheet worksheet)
        {
            int startRow = 10 + 1;
            int headerRow = startRow;
            int dataStartRow = headerRow + 1;

            // 表头
            worksheet.Range(headerRow, 1, headerRow, 2).Merge().Value = "参数";
            worksheet.Range(headerRow, 3, headerRow, 4).Merge().Value = "最大";
            worksheet.Range(headerRow, 5, headerRow, 6).Merge().Value = "平均";
            worksheet.Range(headerRow, 7, headerRow, 8).Merge().Value = "最小";
            worksheet.Range(headerRow, 9, headerRow, 10).Merge().Value = "上侧95%值";
            worksheet.Range(headerRow, 11, headerRow, 12).Merge().Value = "下侧95%值";
            worksheet.Range(headerRow, 13, headerRow, 14).Merge().Value = "标准值(±)";
            worksheet.Range(headerRow, 15, headerRow, 16).Merge().Value = "结论";

            var headerRange = worksheet.Range(headerRow, 1, headerRow, 16);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            SetRangeBorder(headerRange);

            // 数据行
            int dataRow = dataStartRow;
            worksheet.Range(dataRow, 1, dataRow, 2).Merge().Value = "频率偏差(Hz)";
            worksheet.Range(dataRow, 1, dataRow, 2).Style.Font.Bold = true;
            // The same sentinel replacement as the other tables: a Max of double.MinValue and a
            // Min of double.MaxValue are written as 0.
            worksheet.Range(dataRow, 3, dataRow, 4).Merge().Value = _frequencyDeviationDataItem.Max != double.MinValue ? _frequencyDeviationDataItem.Max : 0;
            worksheet.Range(dataRow, 5, dataRow, 6).Merge().Value = _frequencyDeviationDataItem.Avg;
            worksheet.Range(dataRow, 7, dataRow, 8).Merge().Value = _frequencyDeviationDataItem.Min != double.MaxValue ? _frequencyDeviationDataItem.Min : 0;
            worksheet.Range(dataRow, 9, dataRow, 10).Merge().Value = _frequencyDeviationDataItem.Upper95Percentile;
            worksheet.Range(dataRow, 11, dataRow, 12).Merge().Value = _frequencyDeviationDataItem.Lower95Percentile;
            worksheet.Range(dataRow, 13, dataRow, 14).Merge().Value = _frequencyDeviationDataItem.Standard;
            worksheet.Range(dataRow, 15, dataRow, 16).Merge().Value = _frequencyDeviationDataItem.Conclusion;

            // Columns 2 through 16 of the data row get left alignment and a two-decimal format.
            for (int i = 2; i <= 16; i++)
            {
                worksheet.Cell(dataRow, i).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                worksheet.Cell(dataRow, i).Style.NumberFormat.Format = "0.00"; // 保留2位小数
            }
            SetCellBorder(worksheet, dataRow, 1, 16);
        }

        /// <summary>
        /// Unbalance table: a header at row 11, then three data rows 12–14 filled from
        /// _voltageUnbalanceDataItems at indexes 0, 1 and 2, so the list must hold at least three
        /// items.
        /// </summary>
        private void GenerateVoltageUnbalanceDataTable(IXLWorksheet worksheet)
        {
            int startRow = 10 + 1;
            int headerRow = startRow;
            int dataStartRow = headerRow + 1;

            // 表头
            worksheet.Range(headerRow, 1, headerRow, 3).Merge().Value = "参数";
            worksheet.Range(headerRow, 4, headerRow, 5).Merge().Value = "最大";
            worksheet.Range(headerRow, 6, headerRow, 7).Merge().Value = "平均";
            worksheet.Range(headerRow, 8, headerRow, 9).Merge().Value = "最小";
            worksheet.Range(headerRow, 10, headerRow, 11).Merge().Value = "95%值";
            worksheet.Range(headerRow, 12, headerRow, 13).Merge().Value = "标准值";
            worksheet.Range(headerRow, 14, headerRow, 15).Merge().Value = "结论";

            var headerRange = worksheet.Range(headerRow, 1, headerRow, 15);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            SetRangeBorder(headerRange);

            // The three row labels are fixed here, and item i fills row 12 + i, so the list order
            // must match this label order.
            worksheet.Range(dataStartRow, 1, dataStartRow, 3).Merge().Value = "三相电压不平衡度(％)";
            worksheet.Range(dataStartRow + 1, 1, dataStartRow + 1, 3).Merge().Value = "每30分钟间隔内超出2%的累计时间(分钟)";
            worksheet.Range(dataStartRow + 2, 1, dataStartRow + 2, 3).Merge().Value = "每日间隔内超出2%的累计时间(分钟)";

            for (int i = 0; i < 3; i++)
            {
                int row = dataStartRow + i;
                worksheet.Range(row, 4, row, 5).Merge().Value = _voltageUnbalanceDataItems[i].Max != double.MinValue ? _voltageUnbalanceDataItems[i].Max : 0;
                worksheet.Range(row, 6, row, 7).Merge().Value = _voltageUnbalanceDataItems[i].Avg;
                worksheet.Range(row, 8, row, 9).Merge().Value = _voltageUnbalanceDataItems[i].Min != double.MaxValue ? _voltageUnbalanceDataItems[i].Min : 0;
                worksheet.Range(row, 10, row, 11).Merge().Value = _voltageUnbalanceDataItems[i].Percent95;
                worksheet.Range(row, 12, row, 13).Merge().Value = _voltageUnbalanceDataItems[i].Standard;
                worksheet.Range(row, 14, row, 15).Merge().Value = _voltageUnbalanceDataItems[i].Conclusion;

                // Styles each row as it is written; columns 2–15 get left alignment and two
                // decimals.
                for (int j = 2; j <= 15; j++)
                {
                    worksheet.Cell(row, j).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    worksheet.Cell(row, j).Style.NumberFormat.Format = "0.00"; // 保留2位小数
                }
                // The border is drawn inside the loop, so each of the three data rows gets its own
                // grid.
                SetCellBorder(worksheet, row, 1, 15);
            }
        }

        /// <summary>
        /// Harmonic-voltage table: header rows 11–12, then 51 data rows over 18 columns with five
        /// values per phase. The fundamental is at row 13, orders 2–50 at rows 14–62 and total
        /// distortion at row 63.
        /// </summary>
        private void GenerateHarmonicVoltageDataTable(IXLWorksheet worksheet)
        {
            int startRow = 10 + 1;
            int headerRow1 = startRow;
            int headerRow2 = startRow + 1;
            int dataStartRow = headerRow2 + 1;

            // 表头
            worksheet.Range(headerRow1, 1, headerRow2, 2).Merge().Value = "参数";
            // Five-column blocks per phase: A in 3–7, B in 8–12 and C in 13–17; column 18 holds
            // the standard and spans both header rows.
            worksheet.Range(headerRow1, 3, headerRow1, 7).Merge().Value = "A 相";
            worksheet.Range(headerRow1, 8, headerRow1, 12).Merge().Value = "B 相";
            worksheet.Range(headerRow1, 13, headerRow1, 17).Merge().Value = "C 相";
            worksheet.Range(headerRow1, 18, headerRow1 + 1, 18).Merge().Value = "标准值";

            string[] subHeaders = { "最大", "平均", "最小", "95%值", "结论" };
            // Column = 3 + i*5 + j. Example: phase C (i = 2) and 95% value (j = 3) give 3 + 10 + 3
            // = 16.
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    worksheet.Cell(headerRow2, 3 + i * 5 + j).Value = subHeaders[j];
                }
            }

            var headerRange = worksheet.Range(headerRow1, 1, headerRow2, 18);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            SetRangeBorder(headerRange);

            // 基波行
            int fundamentalRow = dataStartRow;
            worksheet.Range(fundamentalRow, 1, fundamentalRow, 2).Merge().Value = "基波电压(V)";

            // 2-50次谐波行
            int harmonicRow = fundamentalRow + 1;
            // One merged cell in column 1 spans the 49 harmonic rows 14–62, with the order labels
            // next to it in column 2.
            worksheet.Range(harmonicRow, 1, harmonicRow + 48, 1).Merge().Value = "2至50次谐波电压含有率(%)";
            worksheet.Range(harmonicRow, 1, harmonicRow + 48, 1).Style.Alignment.TextRotation = 90; // 文字竖排
            for (int h = harmonicRow; h <= harmonicRow + 48; h++)
            {
                // Label number = row − harmonicRow + 2, zero-padded to two digits: row 14 gives
                // H02 and row 62 gives H50.
                worksheet.Cell(h, 2).Value = $"H{(h - harmonicRow + 2):D2}";
            }

            // 总畸变率行
            int totalRow = harmonicRow + 49;
            // harmonicRow + 49 is row 63, the row directly after H50.
            worksheet.Range(totalRow, 1, totalRow, 2).Merge().Value = "电压总畸变率(％)";

            // 设置左侧两列字体加粗
            var leftTwoColsRange = worksheet.Range(fundamentalRow, 1, totalRow + 1, 2);
            // Bold and alignment cover columns 1–2 from the fundamental row down to one row past
            // the total row.
            leftTwoColsRange.Style.Font.Bold = true;
            leftTwoColsRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            leftTwoColsRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // 数据赋值（共51行：1基波 + 49谐波 + 1总畸变率）
            for (int i = 0; i < 51; i++)
            {
                // Item i fills row 13 + i. Index 0 is the fundamental, indexes 1–49 are orders
                // 2–50 and index 50 is total distortion, so the list needs at least 51 items in
                // that order.
                int row = fundamentalRow + i;
                // Max and min get the same sentinel-to-0 replacement for each phase as in the
                // other tables.
                worksheet.Cell(row, 3).Value = _harmonicVoltageDataItems[i].MaxA != double.MinValue ? _harmonicVoltageDataItems[i].MaxA : 0;
                worksheet.Cell(row, 4).Value = _harmonicVoltageDataItems[i].AvgA;
                worksheet.Cell(row, 5).Value = _harmonicVoltageDataItems[i].MinA != double.MaxValue ? _harmonicVoltageDataItems[i].MinA : 0;
                worksheet.Cell(row, 6).Value = _harmonicVoltageDataItems[i].Percent95A;
                worksheet.Cell(row, 7).Value = _harmonicVoltageDataItems[i].ConclusionA;
                worksheet.Cell(row, 8).Value = _harmonicVoltageDataItems[i].MaxB != double.MinValue ? _harmonicVoltageDataItems[i].MaxB : 0;
                worksheet.Cell(row, 9).Value = _harmonicVoltageDataItems[i].AvgB;
                worksheet.Cell(row, 10).Value = _harmonicVoltageDataItems[i].MinB != double.MaxValue ? _harmonicVoltageDataItems[i].MinB : 0;
                worksheet.Cell(row, 11).Value = _harmonicVoltageDataItems[i].Percent95B;
                worksheet.Cell(row, 12).Value = _harmonicVoltageDataItems[i].ConclusionB;
                worksheet.Cell(row, 13).Value = _harmonicVoltageDataItems[i].MaxC != double.MinValue ? _harmonicVoltageDataItems[i].MaxC : 0;
                worksheet.Cell(row, 14).Value = _harmonicVoltageDataItems[i].AvgC;
                worksheet.Cell(row, 15).Value = _harmonicVoltageDataItems[i].MinC != double.MaxValue ? _harmonicVoltageDataItems[i].MinC : 0;
                worksheet.Cell(row, 16).Value = _harmonicVoltageDataItems[i].Percent95C;
                worksheet.Cell(row, 17).Value = _harmonicVoltageDataItems[i].ConclusionC;
                worksheet.Cell(row, 18).Value = _harmonicVoltageDataItems[i].Standard;

                // Value columns 3–18 get left alignment and two decimals; the label columns 1–2
                // were styled above.
                for (int j = 3; j <= 18; j++)
                {
                    worksheet.Cell(row, j).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    worksheet.Cell(row, j).Style.NumberFormat.Format = "0.00"; // 保留2位小数
                }
                // Each of the 51 rows is bordered across all 18 columns.
                SetCellBorder(worksheet, row, 1, 18);
            }
        }

        /// <summary>
        /// Uses the same layout and row indexing as the harmonic-voltage table, but reads
        /// _harmonicCurrentDataItems: header rows 11–12 and data rows 13–63, so 51 items are
        /// required.
        /// </summary>
        private void GenerateHarmonicCurrentDataTable(IXLWorksheet worksheet)
        {
            int startRow = 10 + 1;
            int headerRow1 = startRow;
            int headerRow2 = startRow + 1;
            int dataStartRow = headerRow2 + 1;

            // 表头
            worksheet.Range(headerRow1, 1, headerRow2, 2).Merge().Value = "参数";
            worksheet.Range(headerRow1, 3, headerRow1, 7).Merge().Value = "A 相";
            worksheet.Range(headerRow1, 8, headerRow1, 12).Merge().Value = "B 相";
            worksheet.Range(headerRow1, 13, headerRow1, 17).Merge().Value = "C 相";
            worksheet.Range(headerRow1, 18, headerRow1 + 1, 18).Merge().Value = "标准值";

            string[] subHeaders = { "最大", "平均", "最小", "95%值", "结论" };
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    worksheet.Cell(headerRow2, 3 + i * 5 + j).Value = subHeaders[j];
                }
            }

            var headerRange = worksheet.Range(headerRow1, 1, headerRow2, 18);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            SetRangeBorder(headerRange);

            // 基波行
            int fundamentalRow = dataStartRow;
            worksheet.Range(fundamentalRow, 1, fundamentalRow, 2).Merge().Value = "基波电流(A)";

            // 2-50次谐波行
            int harmonicRow = fundamentalRow + 1;
            // One vertical merged label spans rows 14–62, beside the H02–H50 labels in column 2.
            worksheet.Range(harmonicRow, 1, harmonicRow + 48, 1).Merge().Value = "2至50次谐波电流含有量(A)";
            worksheet.Range(harmonicRow, 1, harmonicRow + 48, 1).Style.Alignment.TextRotation = 90; // 文字竖排
            for (int h = harmonicRow; h <= harmonicRow + 48; h++)
            {
                // Same numbering as the voltage table: row 14 becomes H02 and row 62 becomes H50.
                worksheet.Cell(h, 2).Value = $"H{(h - harmonicRow + 2):D2}";
            }

            // 总畸变率行
            int totalRow = harmonicRow + 49;
            // Row 63 holds total current distortion and is filled from index 50.
            worksheet.Range(totalRow, 1, totalRow, 2).Merge().Value = "电流总畸变率(％)";

            // 设置左侧两列字体加粗
            var leftTwoColsRange = worksheet.Range(fundamentalRow, 1, totalRow + 1, 2);
            leftTwoColsRange.Style.Font.Bold = true;
            leftTwoColsRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            leftTwoColsRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // 数据赋值（共51行：1基波 + 49谐波 + 1总畸变率）
            for (int i = 0; i < 51; i++)
            {
                int row = fundamentalRow + i;
                // Index i maps to row 13 + i here as well, with sentinel extremes written as 0.
                worksheet.Cell(row, 3).Value = _harmonicCurrentDataItems[i].MaxA != double.MinValue ? _harmonicCurrentDataItems[i].MaxA : 0;
                worksheet.Cell(row, 4).Value = _harmonicCurrentDataItems[i].AvgA;
                worksheet.Cell(row, 5).Value = _harmonicCurrentDataItems[i].MinA != double.MaxValue ? _harmonicCurrentDataItems[i].MinA : 0;
                worksheet.Cell(row, 6).Value = _harmonicCurrentDataItems[i].Percent95A;
                worksheet.Cell(row, 7).Value = _harmonicCurrentDataItems[i].ConclusionA;
                worksheet.Cell(row, 8).Value = _harmonicCurrentDataItems[i].MaxB != double.MinValue ? _harmonicCurrentDataItems[i].MaxB : 0;
                worksheet.Cell(row, 9).Value = _harmonicCurrentDataItems[i].AvgB;
                worksheet.Cell(row, 10).Value = _harmonicCurrentDataItems[i].MinB != double.MaxValue ? _harmonicCurrentDataItems[i].MinB : 0;
                worksheet.Cell(row, 11).Value = _harmonicCurrentDataItems[i].Percent95B;
                worksheet.Cell(row, 12).Value = _harmonicCurrentDataItems[i].ConclusionB;
                worksheet.Cell(row, 13).Value = _harmonicCurrentDataItems[i].MaxC != double.MinValue ? _harmonicCurrentDataItems[i].MaxC : 0;
                worksheet.Cell(row, 14).Value = _harmonicCurrentDataItems[i].AvgC;
                worksheet.Cell(row, 15).Value = _harmonicCurrentDataItems[i].MinC != double.MaxValue ? _harmonicCurrentDataItems[i].MinC : 0;
                worksheet.Cell(row, 16).Value = _harmonicCurrentDataItems[i].Percent95C;
                worksheet.Cell(row, 17).Value = _harmonicCurrentDataItems[i].ConclusionC;
                worksheet.Cell(row, 18).Value = _harmonicCurrentDataItems[i].Standard;

                for (int j = 3; j <= 18; j++)
                {
                    worksheet.Cell(row, j).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    worksheet.Cell(row, j).Style.NumberFormat.Format = "0.00"; // 保留2位小数
                }
                SetCellBorder(worksheet, row, 1, 18);
            }
        }

        /// <summary>
        /// Flicker table: a header at row 11 and three rows 12–14, one each for phases A, B and C
        /// from indexes 0–2 of _flickerDataItems, so at least three items are required.
        /// </summary>
        private void GenerateFlickerDataTable(IXLWorksheet worksheet)
        {
            int startRow = 10 + 1;
            int headerRow = startRow;
            int dataStartRow = headerRow + 1; 

            // 表头
            worksheet.Range(headerRow, 1, headerRow, 3).Merge().Value = "参数";
            worksheet.Range(headerRow, 4, headerRow, 5).Merge().Value = "最大";
            worksheet.Range(headerRow, 6, headerRow, 7).Merge().Value = "平均";
            worksheet.Range(headerRow, 8, headerRow, 9).Merge().Value = "最小";
            worksheet.Range(headerRow, 10, headerRow, 11).Merge().Value = "95%值";
            worksheet.Range(headerRow, 12, headerRow, 13).Merge().Value = "标准值";
            worksheet.Range(headerRow, 14, headerRow, 15).Merge().Value = "结论";

            var headerRange = worksheet.Range(headerRow, 1, headerRow, 15);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            SetRangeBorder(headerRange);

            // Column 1 merges rows 12–14 into one group label, and columns 2–3 name the phase on
            // each row.
            worksheet.Range(dataStartRow, 1, dataStartRow + 2, 1).Merge().Value = "短时间闪变";
            worksheet.Range(dataStartRow, 2, dataStartRow, 3).Merge().Value = "A 相";
            worksheet.Range(dataStartRow + 1, 2, dataStartRow + 1, 3).Merge().Value = "B 相";
            worksheet.Range(dataStartRow + 2, 2, dataStartRow + 2, 3).Merge().Value = "C 相";

            // The label block is styled and bordered as one range; the value cells get their
            // borders in the loop below.
            var shortFlickerRange = worksheet.Range(dataStartRow, 1, dataStartRow + 2, 3);
            shortFlickerRange.Style.Font.Bold = true;
            shortFlickerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            shortFlickerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            SetRangeBorder(shortFlickerRange);

            // Item 0 is phase A, item 1 is B and item 2 is C, matching the labels written above.
            for (int i = 0; i < 3; i++)
            {
                int row = dataStartRow + i;
                worksheet.Range(row, 4, row, 5).Merge().Value = _flickerDataItems[i].Max != double.MinValue ? _flickerDataItems[i].Max : 0;
                worksheet.Range(row, 6, row, 7).Merge().Value = _flickerDataItems[i].Avg;
                worksheet.Range(row, 8, row, 9).Merge().Value = _flickerDataItems[i].Min != double.MaxValue ? _flickerDataItems[i].Min : 0;
                worksheet.Range(row, 10, row, 11).Merge().Value = _flickerDataItems[i].Percent95;
                worksheet.Range(row, 12, row, 13).Merge().Value = _flickerDataItems[i].Standard;
                worksheet.Range(row, 14, row, 15).Merge().Value = _flickerDataItems[i].Conclusion;

                // Columns 2–15 of each row get left alignment and two decimals.
                for (int j = 2; j <= 15; j++)
                {
                    worksheet.Cell(row, j).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                    worksheet.Cell(row, j).Style.NumberFormat.Format = "0.00"; // 保留2位小数
                }
                SetCellBorder(worksheet, row, 1, 15);
            }
        }

        #endregion

        #region 辅助方法

        /// <summary>生成页脚信息</summary>
        private void GenerateFooterInfo(IXLWorksheet worksheet)
        {
            // The null check covers a sheet with no used row, in which case lastRow is 0.
            var lastRow = worksheet.LastRowUsed()?.RowNumber() ?? 0;
            // Leaves one empty row under the table. Example: the voltage-deviation data row is 13,
            // so the footer goes to row 15.
            int footerRow = lastRow + 2;
            worksheet.Range(footerRow, 1, footerRow, 2).Merge().Value = "检测单位";
            worksheet.Range(footerRow, 1, footerRow, 2).Style.Font.Bold = true;
            // The label is always written, but the value cell is filled only when the testing unit
            // is non-empty.
            if (!string.IsNullOrEmpty(_basicInfo.TestingUnit))
            {
                // The value spans columns 3–15 on every sheet, regardless of that sheet's own
                // width.
                worksheet.Range(footerRow, 3, footerRow, 15).Merge().Value = _basicInfo.TestingUnit;
            }
        }

        /// <summary>设置基础样式</summary>
        private void SetBasicStyles(IXLWorksheet worksheet)
        {
            // These sheet-wide settings act as defaults; the title later raises its own size to
            // 14.
            worksheet.Style.Font.FontName = "等线";
            worksheet.Style.Font.FontSize = 8;
            // Sets the on-screen zoom of the sheet view to 130%.
            worksheet.SheetView.ZoomScale = 130;
        }

        /// <summary>设置单元格边框</summary>
        private void SetCellBorder(IXLWorksheet worksheet, int row, int startCol, int endCol)
        {
            // Builds a single-row range, so callers border one row at a time.
            var range = worksheet.Range(row, startCol, row, endCol);
            SetRangeBorder(range);
        }

        /// <summary>设置区域边框</summary>
        private void SetRangeBorder(IXLRange range)
        {
            range.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            range.Style.Border.LeftBorder = XLBorderStyleValues.Thin;
            range.Style.Border.RightBorder = XLBorderStyleValues.Thin;
            range.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
        }

        #endregion

        #region 各Sheet生成方法

        /// <summary>
        /// 生成电压偏差Sheet
        /// </summary>
        private void GenerateVoltageDeviationSheet(IXLWorksheet worksheet)
        {
            // Matches the data table width, so the title and basic-info rows line up with the
            // table's 21 columns.
            int totalColumns = 21; // 标题合并的总列数（2列标签 + 19列数据）


            // 1. 生成主标题
            GenerateMainTitle(worksheet, "电能质量报告 - 电压偏差 (GB/T 12325-2008)", totalColumns);

            // 3. 生成基本信息表格
            GenerateBasicInfoTable(worksheet, totalColumns);

            // 4. 生成数据表格
            GenerateVoltageDeviationDataTable(worksheet);

            // 6. 生成页脚信息
            GenerateFooterInfo(worksheet);
        }

        /// <summary>生成频率偏差Sheet</summary>
        private void GenerateFrequencyDeviationSheet(IXLWorksheet worksheet)
        {
            // 16 equals the frequency table's width, so the basic info splits at column 8 and its
            // right value spans columns 11–16.
            int totalColumns = 16; // 标题合并的总列数

            // 1. 生成主标题
            GenerateMainTitle(worksheet, "电能质量报告 - 频率 (GB/T 15945-2008)", totalColumns);

            // 基本信息
            GenerateBasicInfoTable(worksheet, totalColumns);

            // 生成数据表格
            GenerateFrequencyDeviationDataTable(worksheet);

            //生成页脚信息
            GenerateFooterInfo(worksheet);
        }

        /// <summary>生成电压不平衡度Sheet</summary>
        private void GenerateVoltageUnbalanceSheet(IXLWorksheet worksheet)
        {
            // 15 matches the unbalance table. The footer is generated last because it places
            // itself after whatever row was used last.
            int totalColumns = 15; // 标题合并的总列数

            // 1. 生成主标题
            GenerateMainTitle(worksheet, "电能质量报告 - 不平衡度 (GB/T 15543-2008)", totalColumns);

            // 2. 生成基本信息
            GenerateBasicInfoTable(worksheet, totalColumns);

            // 生成数据表格
            GenerateVoltageUnbalanceDataTable(worksheet);

            //生成页脚信息
            GenerateFooterInfo(worksheet);
        }

        /// <summary>生成谐波电压Sheet</summary>
        private void GenerateHarmonicVoltageSheet(IXLWorksheet worksheet)
        {
            // 18 matches the harmonic table, so the basic info splits into columns 3–9, a label at
            // 10–11 and a value at 12–18.
            int totalColumns = 18; // 标题合并的总列数

            // 1. 生成主标题
            GenerateMainTitle(worksheet, "电能质量报告 - 谐波电压 (GB/T 14549-1993)", totalColumns);

            // 2. 生成基本信息
            GenerateBasicInfoTable(worksheet, totalColumns);

            // 生成数据表格
            GenerateHarmonicVoltageDataTable(worksheet);

            // 生成页脚信息
            GenerateFooterInfo(worksheet);
        }

        /// <summary>生成谐波电流Sheet</summary>
        private void GenerateHarmonicCurrentSheet(IXLWorksheet worksheet)
        {
            // Same width as the harmonic-voltage sheet; both sheets read the same shared basic
            // info.
            int totalColumns = 18; // 标题合并的总列数

            // 1. 生成主标题
            GenerateMainTitle(worksheet, "电能质量报告 - 谐波电流 (GB/T 14549-1993)", totalColumns);

            // 2. 生成基本信息
            GenerateBasicInfoTable(worksheet, totalColumns);

            // 生成数据表格
            GenerateHarmonicCurrentDataTable(worksheet);

            // 生成页脚信息
            GenerateFooterInfo(worksheet);
        }

        /// <summary>生成闪变Sheet</summary>
        private void GenerateFlickerSheet(IXLWorksheet worksheet)
        {
            // 15 matches the flicker table. The order title, info, table, footer must hold, with
            // the footer last.
            int totalColumns = 15; 

            // 1. 生成主标题
            GenerateMainTitle(worksheet, "电能质量报告 - 闪变 (GB/T 12326-2008)", totalColumns);

            // 2. 生成基本信息
            GenerateBasicInfoTable(worksheet, totalColumns);

            // 生成数据表格
            GenerateFlickerDataTable(worksheet);

            // 生成页脚信息
            GenerateFooterInfo(worksheet);
        }
        #endregion
    }
}
