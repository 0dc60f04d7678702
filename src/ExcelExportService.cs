/*
 * Exports data to a user-chosen .xlsx or .csv file. A caller-supplied processor fills a ClosedXML
 * worksheet or writes to a text stream on a worker thread, and the output goes to a temporary
 * file. That file is moved onto the chosen path only after every cancellation check passes. The
 * public export methods ask for the path with a save dialog, report status through the optional
 * progress sink, and offer to open the finished file. One cancellation source per instance is
 * shared by the running export, CancelExport and Dispose. Each export installs a new source and
 * clears the disposed flag, so one instance can run several exports in turn.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Power_Quality_Analyser
{
    public class ExcelExportService : IDisposable
    {
        /// <summary>
        /// Source of the export currently running. Each ExecuteExportAsync or ExecuteExportCSVAsync
        /// call replaces it, so CancelExport reaches the latest one.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Guards Dispose so its cancel, dispose and collection steps run once per export; each
        /// export resets it to false.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Static, so the five-second throttle in ForceGarbageCollection is shared by every
        /// instance. It starts at type initialization, so a call within five seconds of that is
        /// skipped.
        /// </summary>
        private static DateTime _lastGCTime = DateTime.Now;

        // 支持进度反馈的导出方法
        /// <summary>
        /// 导出
        /// </summary>
        /// <param name="processor"></param>
        /// <param name="type"></param>
        /// <param name="defaultFileName"></param>
        /// <param name="progress"></param>
        public async void ExportDataTableToExcel(WorksheetProcessor processor, string type, string defaultFileName = null,
            IProgress<(string message, bool isWorking)> progress = null)
        {
            if (processor == null) return;

            try
            {
                // With no name given, the default is file_ followed by the current local time
                // formatted as yyyyMMdd_HHmmss.
                string fileName = defaultFileName ?? $"file_{DateTime.Now:yyyyMMdd_HHmmss}";
                string filePath = GetSaveFilePath(fileName, type); // 获取保存文件路径
                // A null path means the dialog was not confirmed. It is reported as a cancellation
                // with isWorking false.
                if (string.IsNullOrEmpty(filePath))
                {
                    progress?.Report(("导出已取消", false));
                    return;
                }

                progress?.Report(("开始导出数据...", true));

                // The offer to open the file appears only when the export returned true, meaning
                // it finished and the temporary file was moved into place.
                if ( await ExecuteExportAsync(processor, filePath, progress))
                {
                    AskToOpenFile(filePath); // 导出成功后询问是否打开
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("导出过程发生错误", ex);
            }
        }
        /// <summary>
        /// 获取保存文件路径
        /// </summary>
        /// <param name="defaultFileName"></param>
        /// <returns></returns>
        private string GetSaveFilePath(string defaultFileName,string type)
        {
            // The dialog starts in a per-type subfolder of Utils.defaultPath. CreateDirectory does
            // nothing if the folder already exists, so the folder is created on first use only.
            string initialDir = System.IO.Path.Combine(Utils.defaultPath, type);
            Directory.CreateDirectory(initialDir);
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Excel文件 (*.xlsx)|*.xlsx|所有文件 (*.*)|*.*",
                FileName = defaultFileName,
                DefaultExt = ".xlsx",
                Title = "请选择Excel文件保存位置",
                InitialDirectory = initialDir,
                AddExtension = true,
                OverwritePrompt = true,
            };

            // ShowDialog returns a nullable bool, and anything other than true, including null,
            // counts as cancelled. OverwritePrompt has already asked about an existing file, which
            // the export later deletes before moving its output in.
            if (saveFileDialog.ShowDialog() != true)
                return null;

            return saveFileDialog.FileName;
        }

        /// <summary>
        /// Same flow as ExportDataTableToExcel, but with a .csv save dialog and
        /// ExecuteExportCSVAsync doing the writing.
        /// </summary>
        public async void ExportDataTableToCSV(WorksheetCSVProcessor processor, string type, string defaultFileName = null,
            IProgress<(string message, bool isWorking)> progress = null)
        {
            if (processor == null) return;

            try
            {
                string fileName = defaultFileName ?? $"file_{DateTime.Now:yyyyMMdd_HHmmss}";
                string filePath = GetSaveCSVFilePath(fileName, type); // 获取保存文件路径
                if (string.IsNullOrEmpty(filePath))
                {
                    progress?.Report(("导出已取消", false));
                    return;
                }

                progress?.Report(("开始导出数据...", true));

                if (await ExecuteExportCSVAsync(processor, filePath, progress))
                {
                    AskToOpenFile(filePath); // 导出成功后询问是否打开
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("导出过程发生错误", ex);
            }
        }
        /// <summary>
        /// Mirrors GetSaveFilePath with a CSV filter and default extension, and returns null when
        /// the dialog is not confirmed.
        /// </summary>
        private string GetSaveCSVFilePath(string defaultFileName, string type)
        {
            string initialDir = System.IO.Path.Combine(Utils.defaultPath, type);
            Directory.CreateDirectory(initialDir);
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "CSV文件 (*.csv)|*.csv|所有文件 (*.*)|*.*",
                FileName = defaultFileName,
                DefaultExt = ".csv",
                Title = "请选择csv文件保存位置",
                InitialDirectory = initialDir,
                AddExtension = true,
                OverwritePrompt = true,
            };

            if (saveFileDialog.ShowDialog() != true)
                return null;

            return saveFileDialog.FileName;
        }
        /// <summary>
        /// 先写入临时Excel文件，完成后移动到目标路径
        /// </summary>
        /// <param name="processor"></param>
        /// <param name="filePath"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public async Task<bool> ExecuteExportAsync(WorksheetProcessor processor, string filePath,
            IProgress<(string message, bool isWorking)> progress = null)
        {
            // The new source is stored in the shared field before the worker starts, so
            // CancelExport can reach it while the export runs. Resetting _disposed lets Dispose
            // act on this source even if an earlier export already disposed the instance.
            var cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            _cancellationTokenSource = cancellationTokenSource;
            _disposed = false;
            string tempFilePath = null;

            return await Task.Run(() =>
            {
                try
                {
                    // GetTempFileName creates an empty .tmp file on disk, while ChangeExtension
                    // only changes the string, so the .xlsx path normally does not exist yet.
                    tempFilePath = Path.GetTempFileName();
                    tempFilePath = Path.ChangeExtension(tempFilePath, ".xlsx");
                    // In that case the first .tmp is deleted and a new name is drawn. The .tmp
                    // behind the final name is removed by the finally block.
                    if (!File.Exists(tempFilePath))
                    {
                        File.Delete(Path.ChangeExtension(tempFilePath, ".tmp"));
                        tempFilePath = Path.GetTempFileName();
                        tempFilePath = Path.ChangeExtension(tempFilePath, ".xlsx");
                    }
                    // The workbook holds one sheet named Sheet1 for the processor to fill. The
                    // using block disposes the in-memory workbook whether or not the save
                    // succeeds.
                    using (var workbook = new XLWorkbook())
                    {
                        var worksheet = workbook.Worksheets.Add("Sheet1");
                        ExecuteProcessor(processor, worksheet, progress, token);

                        // 检查是否有取消请求
                        token.ThrowIfCancellationRequested();

                        progress?.Report(("保存文件中...", true));
                        // SaveAs writes only to the temporary path, so until the deletion below, a
                        // cancellation or failure leaves the chosen path untouched.
                        workbook.SaveAs(tempFilePath);
                    }

                    // 检查是否有取消请求
                    token.ThrowIfCancellationRequested();

                    // Completion is reported before the move, so a failed delete or move
                    // afterwards is followed by a second report carrying the failure message.
                    progress?.Report(("导出完成", false));

                    // 点击确认保存按钮后的  临时文件移动操作
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath); // 先删除原文件
                    }
                    // Drops this method's reference to the processor, then runs a blocking full
                    // collection on the worker thread before the move.
                    processor = null;
                    GC.Collect();
                    // File.Move will not overwrite an existing file, which is why the target was
                    // deleted first.
                    File.Move(tempFilePath, filePath); // 确认保存后移动文件

                    return true;
                }
                catch (OperationCanceledException)
                {
                    // Raised by the token checks here or by the processor. The method then returns
                    // false.
                    progress?.Report(("导出已取消", false));
                    return false;
                }
                catch (Exception ex)
                {
                    // Any other error, including a failed write, delete or move, is reported with
                    // its message and becomes false instead of propagating to the caller.
                    progress?.Report(($"导出失败: {ex.Message}", false));
                    return false;
                }
                finally
                {
                    // 无论成功失败，都清理临时文件
                    CleanupTempFile(tempFilePath);
                    // Path.ChangeExtension returns null for a null path, so if GetTempFileName
                    // itself failed, both cleanup calls see null and do nothing. After a
                    // successful move the .xlsx path no longer exists, so only the leftover .tmp
                    // is deleted.
                    CleanupTempFile(Path.ChangeExtension(tempFilePath, ".tmp"));
                    // While this export's source is the current one, Dispose cancels and disposes
                    // it and marks the instance disposed, whether the export succeeded or not. A
                    // source replaced by a later export is only disposed.
                    if (_cancellationTokenSource == cancellationTokenSource) Dispose();
                    else cancellationTokenSource.Dispose();
                }
            });
        }
        /// <summary>
        /// Same temporary-file, cancellation and ownership scheme as ExecuteExportAsync, but the
        /// processor writes text straight to a stream instead of filling a worksheet.
        /// </summary>
        public async Task<bool> ExecuteExportCSVAsync(WorksheetCSVProcessor processor, string filePath,
            IProgress<(string message, bool isWorking)> progress = null)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            _cancellationTokenSource = cancellationTokenSource;
            _disposed = false;
            string tempFilePath = null;

            return await Task.Run(() =>
            {
                try
                {
                    tempFilePath = Path.GetTempFileName();
                    // The temporary name keeps the .xlsx extension here too; it only matters until
                    // the file is moved to the chosen .csv path.
                    tempFilePath = Path.ChangeExtension(tempFilePath, ".xlsx");
                    if (!File.Exists(tempFilePath))
                    {
                        File.Delete(Path.ChangeExtension(tempFilePath, ".tmp"));
                        tempFilePath = Path.GetTempFileName();
                        tempFilePath = Path.ChangeExtension(tempFilePath, ".xlsx");
                    }
                    // StreamWriter with Encoding.UTF8 writes a byte-order mark at the start of the
                    // file. Closing the writer at the end of the using block flushes it and frees
                    // the file before the move.
                    using (var writer = new StreamWriter(tempFilePath, false, Encoding.UTF8))
                    {
                        // Unlike the Excel path, no start or elapsed-time reports are sent here;
                        // any progress during writing comes from the processor itself.
                        processor(writer, token, progress);

                        // 检查是否有取消请求
                        token.ThrowIfCancellationRequested();
                    }
                    // 检查是否有取消请求
                    token.ThrowIfCancellationRequested();

                    progress?.Report(("导出完成", false));

                    // 点击确认保存按钮后的  临时文件移动操作
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath); // 先删除原文件
                    }
                    processor = null;
                    GC.Collect();
                    File.Move(tempFilePath, filePath); // 确认保存后移动文件

                    return true;
                }
                catch (OperationCanceledException)
                {
                    progress?.Report(("导出已取消", false));
                    return false;
                }
                catch (Exception ex)
                {
                    progress?.Report(($"导出失败: {ex.Message}", false));
                    return false;
                }
                finally
                {
                    // 无论成功失败，都清理临时文件
                    CleanupTempFile(tempFilePath);
                    CleanupTempFile(Path.ChangeExtension(tempFilePath, ".tmp"));
                    // Same rule as in ExecuteExportAsync: Dispose runs only while this export's
                    // source is still the current one.
                    if (_cancellationTokenSource == cancellationTokenSource) Dispose();
                    else cancellationTokenSource.Dispose();
                }
            });
        }
        /// <summary>
        /// Accepts null, empty and missing paths without error. A delete error is written to the
        /// console instead of thrown, so cleanup in a finally block cannot replace the export's
        /// result.
        /// </summary>
        private void CleanupTempFile(string tempFilePath)
        {
            if (!string.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
            {
                try
                {
                    File.Delete(tempFilePath);
                    Console.WriteLine($"临时文件已删除: {tempFilePath}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"删除临时文件失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Excel导出
        /// </summary>
        /// <param name="processor"></param>
        /// <param name="worksheet"></param>
        /// <param name="progress"></param>
        /// <param name="cancellationToken"></param>
        private void ExecuteProcessor(WorksheetProcessor processor, IXLWorksheet worksheet,
            IProgress<(string message, bool isWorking)> progress, CancellationToken cancellationToken)
        {
       
            // The token is checked before any work, so a cancel that arrived while the workbook
            // was being created stops the export before the processor runs.
            try
            {
                // 检查是否有取消请求
                if (cancellationToken.CanBeCanceled)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // 在处理器外部报告进度
                progress?.Report(("导出数据中...", true));

                // 执行原始处理器方法
                var startTime = DateTime.Now;
                // The processor receives the worksheet, token and progress sink and fills the
                // sheet. Any exception it throws propagates to ExecuteExportAsync.
                processor.Invoke(worksheet, cancellationToken, progress);

                // 最终进度报告
                if (progress != null)
                {
                    // Elapsed time comes from wall-clock DateTime.Now and is shown with one
                    // decimal, so 12.34 seconds becomes 12.3. isWorking stays true because saving
                    // still follows.
                    var totalTime = (DateTime.Now - startTime).TotalSeconds;
                    progress?.Report(($"处理完成，耗时 {totalTime:F1} 秒", true));
                }
            }
            catch (OperationCanceledException)
            {
                throw; // 重新抛出取消异常
            }

        }

        /// <summary>
        /// Cancels the running export only while the instance is not disposed, then disposes. The
        /// export's finally block later sees the same source and calls Dispose again, which the
        /// _disposed flag turns into a no-op.
        /// </summary>
        public void CancelExport()
        {
            if (!_disposed)
            {
                _cancellationTokenSource?.Cancel();
            }
            Dispose();
        }

        private void AskToOpenFile(string filePath)
        {
            // Runs on the caller's context after the awaited export and shows a Yes/No box; only
            // Yes opens the file.
            var result = MessageBox.Show(
                $"文件已成功导出到：\n{filePath}\n\n是否立即打开文件？",
                "导出成功",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                OpenFile(filePath);
            }
        }

        private void OpenFile(string filePath)
        {
            try
            {
                // The file is checked again because it may have been moved or deleted between the
                // export and the user's answer.
                if (File.Exists(filePath))
                {
                    // UseShellExecute makes the shell open the file with the application
                    // associated with its extension instead of starting it as a program.
                    var processInfo = new ProcessStartInfo
                    {
                        FileName = filePath,
                        UseShellExecute = true
                    };
                    Process.Start(processInfo);
                }
                else
                {
                    MessageBox.Show("文件不存在，无法打开！", "错误",
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("打开文件失败", ex);
            }
        }

        // 限制GC调用频率
        private void ForceGarbageCollection()
        {
            // Runs at most once per five seconds across all instances. If the last run was 3
            // seconds ago the call returns; at 6 seconds it proceeds and restarts the window.
            if ((DateTime.Now - _lastGCTime).TotalSeconds < 5)
                return;

            _lastGCTime = DateTime.Now;
            // The collection runs on a pool thread so Dispose does not block. The second Collect
            // reclaims objects whose finalizers just ran.
            Task.Run(() =>
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            });
        }

        /// <summary>
        /// Repeated calls do nothing until the next export resets _disposed. The source is
        /// cancelled before it is disposed, so a running export sees the cancellation. The field
        /// still refers to the disposed source until the next export replaces it.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();
                ForceGarbageCollection();
                _disposed = true;
            }
        }

        /// <summary>
        /// 显示错误信息
        /// </summary>
        /// <param name="title"></param>
        /// <param name="ex"></param>
        private void ShowErrorMessage(string title, Exception ex)
        {
            // The exception message is appended to the given title in one box.
            MessageBox.Show($"{title}：{ex.Message}", "错误",
                MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }
}
