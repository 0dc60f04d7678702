/*
 * Central persistence helper that writes and reads objects as MessagePack, using the contractless
 * resolver and LZ4 block compression, and saves images as BMP. It works with two roots:
 * Utils.defaultPath for files the user picks through Save/Open dialogs, and a temp folder beside
 * the executable for internal files addressed by subfolder and name, which
 * ClearFolderKeepStructure empties. It also captures a window's on-screen pixels into a
 * BitmapSource through GDI and user32 calls. Dialog-based methods report failures in message
 * boxes, while the temp-folder load and save methods fail silently with null or false.
 */
using MessagePack;
using MessagePack.Resolvers;
using Microsoft.Win32;
using Power_Quality_Analyser.Model;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Application = System.Windows.Application;
using BitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using FileMode = System.IO.FileMode;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace Power_Quality_Analyser.ViewModels
{
    public static class DataService
    {
        private const string PQAF_EXTENSION = ".pqaf";
        /// <summary>
        /// Default name used by SaveDataToPqaf and LoadDataFromPqaf when the caller gives none.
        /// </summary>
        private const string DEFAULT_FILENAME = "0.pqaf";

        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap allocates; see ConvertToBitmapSource.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Fills RECT with the window's outer bounds in screen coordinates, for CaptureWindow.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, ref RECT lpRect);

        /// <summary>
        /// Field order matches the Win32 RECT layout that GetWindowRect writes into.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        // 获取应用程序数据目录
        private static string GetAppDataDirectory()
        {
            // The temp folder is created on every call if it is absent, so callers never need to
            // check for it. It sits under the executable's directory, not in a per-user location.
            string exeDir = AppDomain.CurrentDomain.BaseDirectory; // 获取exe所在目录
            string folderName = "temp"; // 目标文件夹名
            string targetDir = Path.Combine(exeDir, folderName);
            Directory.CreateDirectory(targetDir); // 确保目录存在
            return targetDir;
        }
                

        /// <summary>
        /// 保存数据到PQAF文件（让用户选择保存位置）
        /// </summary>
        public static bool SaveDataToLocalPqaf(object data, string type, string filename, bool showDialog = true)
        {
            // Returns false when the dialog is cancelled or on any error, and errors are also
            // shown to the user. Without the dialog the file goes to Utils.defaultPath/type, and
            // an existing file is overwritten without asking.
            try
            {
                // 获取默认路径
                string defaultPath = Path.Combine(Utils.defaultPath, type);
                Directory.CreateDirectory(defaultPath); // 确保目录存在

                string filePath;

                // The dialog suggests the name with its extension replaced by .pqaf, but the user
                // may pick any folder, so the type subfolder is only the starting point.
                if (showDialog)
                {
                    // 使用SaveFileDialog让用户选择保存位置
                    SaveFileDialog saveFileDialog = new SaveFileDialog
                    {
                        Filter = "PQAF 文件 (*.pqaf)|*.pqaf|所有文件 (*.*)|*.*",
                        DefaultExt = PQAF_EXTENSION,
                        FileName = Path.ChangeExtension(filename, PQAF_EXTENSION),
                        InitialDirectory = defaultPath,
                        AddExtension = true,
                        OverwritePrompt = true
                    };

                    bool? result = saveFileDialog.ShowDialog();
                    if (result != true)
                        return false; // 用户取消了保存操作

                    filePath = saveFileDialog.FileName;
                }
                else
                {
                    // 不显示对话框，直接保存到默认路径
                    // 确保文件有.pqaf扩展名
                    if (!filename.EndsWith(PQAF_EXTENSION))
                    {
                        filename += PQAF_EXTENSION;
                    }
                    filePath = Path.Combine(defaultPath, filename);
                }

                byte[] bytes = MessagePackSerializer.Serialize(data, _options);
                File.WriteAllBytes(filePath, bytes);
                Console.WriteLine($"数据已保存: {filePath} ({bytes.Length} 字节)");
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// 从PQAF文件加载数据（让用户选择文件位置）
        /// </summary>
        public static LoadData LoadDataFromLocalPqaf<T>()
        {
            // Deserializes the chosen file as LoadData. Cancel returns null without a message, and
            // any read or format failure shows a message and also returns null, so callers see
            // null in both cases.
            try
            {
                // 获取默认路径
                string defaultPath = Utils.defaultPath;

                // 使用OpenFileDialog让用户选择文件位置
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Filter = "PQAF 文件 (*.pqaf)|*.pqaf|所有文件 (*.*)|*.*",
                    DefaultExt = PQAF_EXTENSION,
                    InitialDirectory = defaultPath
                };

                bool? result = openFileDialog.ShowDialog();
                if (result != true)
                    return null; // 用户取消了打开操作

                using (FileStream fileStream = File.OpenRead(openFileDialog.FileName))
                {
                    // 反序列化原格式数据
                    return MessagePackSerializer.Deserialize<LoadData>(fileStream, _options);
                }

            }
            catch (Exception)
            {
                MessageBox.Show("文件格式不正确，导入失败！", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }

        /// <summary>
        /// Reads the given path without a dialog; a failure shows the same message box and returns
        /// default(T), which is null for reference types.
        /// </summary>
        public static T LoadDataFromLocalPqaf<T>(string path)
        {
            try
            {
                // 直接从指定路径读取文件
                using (FileStream fileStream = File.OpenRead(path))
                {
                    // 反序列化数据
                    return MessagePackSerializer.Deserialize<T>(fileStream, _options);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("文件格式不正确，导入失败！", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                return default(T);
            }
        }

        /// <summary>
        /// Taken together, the ranges accept every first byte from 0x80 up, so only an empty array
        /// or a leading byte in 0x00–0x7F (a positive fixint) yields false.
        /// </summary>
        private static bool IsMessagePackFormat(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return false;

            var first = bytes[0];

            // fixmap / fixarray / fixstr / 其他类型标记
            return first >= 0x80 && first <= 0x8f ||
                   first >= 0x90 && first <= 0x9f ||
                   first >= 0xa0 && first <= 0xbf ||
                   first >= 0xc0;
        }

        // ---------------------- 保存/加载功能 ----------------------

        /// <summary>
        /// 保存数据到指定子目录的0.pqaf文件
        /// </summary>
        public static bool SaveDataToPqaf(object data, string dir, string fileName = DEFAULT_FILENAME)
        {
            // Writes to temp/dir/fileName, creating the folder first; an existing file is
            // overwritten. Any exception yields false with no message.
            try
            {
                // 获取目标目录
                string appDir = GetAppDataDirectory();
                string folderPath = Path.Combine(appDir, dir);
                string fullPath = Path.Combine(folderPath, fileName);

                // 确保目录存在
                Directory.CreateDirectory(folderPath);

                // 确保文件有.pqaf扩展名
                if (!fullPath.EndsWith(PQAF_EXTENSION))
                {
                    // ChangeExtension replaces rather than appends: data.bin becomes data.pqaf,
                    // and a name with no extension gains .pqaf.
                    fullPath = Path.ChangeExtension(fullPath, PQAF_EXTENSION);
                }

                // 序列化并保存
                byte[] bytes = MessagePackSerializer.Serialize(data, _options);
                File.WriteAllBytes(fullPath, bytes);
                Console.WriteLine($"数据已保存到: {fullPath} ({bytes.Length} 字节)");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 从指定子目录读取0.pqaf文件
        /// </summary>
        public static LoadData LoadDataFromPqaf<T>(string dir, string fileName = DEFAULT_FILENAME)
        {
            // Tries the name as given, then the same path with its extension switched to .pqaf, so
            // fileName "1" resolves to 1.pqaf when only that exists. The content is read as
            // LoadData. Returns null, without a message, when neither file exists or reading
            // fails.
            try
            {
                // 构建完整路径
                string appDir = GetAppDataDirectory();
                string folderPath = Path.Combine(appDir, dir);
                string fullPath = Path.Combine(folderPath, fileName);

                // 确保有正确的文件扩展名
                if (!File.Exists(fullPath))
                {
                    // 如果指定文件不存在，尝试添加.pqaf扩展名
                    string withExtension = Path.ChangeExtension(fullPath, PQAF_EXTENSION);
                    if (File.Exists(withExtension))
                        fullPath = withExtension;
                }

                if (File.Exists(fullPath))
                {
                    using (FileStream fileStream = File.OpenRead(fullPath))
                    {
                        // 反序列化原格式数据
                        return MessagePackSerializer.Deserialize<LoadData>(fileStream, _options);
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Deletes every file under the temp folder and its subfolders but leaves the folders
        /// themselves. A file that cannot be deleted is skipped, so the rest are still removed.
        /// GetAppDataDirectory creates the root first, so an absent folder does not throw.
        /// </summary>
        public static void ClearFolderKeepStructure()
        {
            // 获取应用程序文件夹
            string rootFolder = GetAppDataDirectory();

            // 创建目录信息对象
            DirectoryInfo directory = new DirectoryInfo(rootFolder);

            // 递归获取所有文件
            FileInfo[] files = directory.GetFiles("*", SearchOption.AllDirectories);

            foreach (FileInfo file in files)
            {
                try
                {
                    file.Delete(); // 删除文件
                }
                catch (Exception)
                {
                }
            }

        }

        // ---------------------- 图像保存/加载功能 ----------------------
        /// <summary>
        /// 保存BitmapSource图像到指定子目录
        /// </summary>
        /// <param name="bitmapSource">要保存的BitmapSource图像</param>
        /// <param name="type">子目录</param>
        /// <param name="name">文件名</param>
        /// <param name="showDialog">是否显示保存对话框</param>
        /// <param name="saveTemp">是否保存到临时目录</param>
        /// <returns>保存是否成功</returns>
        public static bool SaveBitmapSource(BitmapSource bitmapSource, string type, string name, bool showDialog = true, bool saveTemp=false)
        {
            // 检查图像是否有效
            if (bitmapSource == null)
            {
                // A null image is rejected with a warning before any folder is created.
                MessageBox.Show("No image data available to save.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // 获取默认路径
            string defaultPath = Path.Combine(Utils.defaultPath, type);

            // saveTemp redirects the base folder to the temp folder, which is where
            // LoadBmpAsBitmapSource looks for images.
            if(saveTemp)
                defaultPath = Path.Combine(GetAppDataDirectory(), type);

            // 确保目标目录存在
            Directory.CreateDirectory(defaultPath);

            // In dialog mode, cancelling returns false, and an encoding or write error shows a
            // message and returns false. The user may choose any folder, so defaultPath only sets
            // the starting folder.
            if (showDialog)
            {
                // 创建保存文件对话框
                SaveFileDialog saveDialog = new SaveFileDialog
                {
                    Filter = "BMP图像 (*.bmp)|*.bmp",
                    FilterIndex = 1,
                    DefaultExt = ".bmp",
                    FileName = name,
                    InitialDirectory = defaultPath,
                    Title = "Save Image",
                    AddExtension = true,
                    OverwritePrompt = true
                };

                // 显示对话框并获取结果
                if (saveDialog.ShowDialog() == true)
                {
                    try
                    {
                        string filePath = saveDialog.FileName;
                        // 始终使用BMP格式
                        BitmapEncoder encoder = new BmpBitmapEncoder();
                        // 添加图像到编码器
                        encoder.Frames.Add(BitmapFrame.Create(bitmapSource));

                        // 保存文件
                        using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                        {
                            encoder.Save(fileStream);
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Save image failed：{ex.Message}", "Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
            }
            else
            {
                // 直接保存到默认路径，使用BMP格式
                BmpBitmapEncoder encoder = new BmpBitmapEncoder();
                // Without the dialog, name + .bmp is written and replaces any existing file;
                // exceptions here are not caught and reach the caller.
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));

                string filePath = Path.Combine(defaultPath, name + ".bmp");
                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }
                return true;
            }

            // 对话框取消
            return false;
        }

        /// <summary>
        /// 加载BMP图像并返回为BitmapSource格式
        /// </summary>
        /// <param name="type">子目录</param>
        /// <param name="name">文件名</param>
        /// <returns>加载的BitmapSource图像，失败则返回null</returns>
        public static BitmapSource LoadBmpAsBitmapSource(string type, string name)
        {
            // 构建完整路径
            string appDir = GetAppDataDirectory();
            // Looks only in the temp folder and uses the name as given, so it must include the
            // extension that SaveBitmapSource added, e.g. chart.bmp.
            string folderPath = Path.Combine(appDir, type);
            string fullPath = Path.Combine(folderPath, name);

            // 检查文件是否存在
            if (!File.Exists(fullPath))
                return null;

            // A missing file returns null, while a file that fails to decode throws, with the
            // original exception kept as the inner one.
            try
            {
                // 加载BMP图像并转换为BitmapSource
                var bitmapSource = new BitmapImage();
                bitmapSource.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the file is not held open
                // afterwards and can be overwritten or deleted.
                bitmapSource.CacheOption = BitmapCacheOption.OnLoad;
                bitmapSource.UriSource = new Uri(fullPath, UriKind.Absolute);
                bitmapSource.EndInit();
                bitmapSource.Freeze(); // 使资源可跨线程使用

                return bitmapSource;
            }
            catch (Exception ex)
            {
                throw new Exception($"加载BMP文件失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 截图指定窗口并返回为BitmapSource
        /// </summary>
        /// <param name="window">要截图的窗口</param>
        /// <returns>截图后的BitmapSource图像，失败则返回null</returns>
        public static BitmapSource CaptureWindow(Window window)
        {
            if (window == null)
                return null;

            // 获取窗口句柄
            IntPtr hwnd = new WindowInteropHelper(window).Handle;

            // 获取窗口位置和大小
            RECT rect = new RECT();
            GetWindowRect(hwnd, ref rect);
            // Width and height are the full outer size. The bitmap below is made 16 px narrower
            // and 8 px shorter, and the copy starts 8 px right of the left edge, so the image is a
            // trimmed part of that rectangle.
            int width = rect.Right - rect.Left;
            int height = rect.Bottom - rect.Top;

            // 创建位图并捕获窗口内容
            using (var bitmap = new System.Drawing.Bitmap(width - 16, height - 8, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    // CopyFromScreen reads what is currently on screen, so anything covering the
                    // window, or a minimized or off-screen window, shows up in the result.
                    graphics.CopyFromScreen(
                        rect.Left + 8,
                        rect.Top,
                        0, 0,
                        new System.Drawing.Size(width, height),
                        System.Drawing.CopyPixelOperation.SourceCopy);
                }

                // 转换为BitmapSource
                return ConvertToBitmapSource(bitmap);
            }
        }

        /// <summary>
        /// GetHbitmap hands back a GDI handle that the caller owns; the finally block frees it with
        /// DeleteObject even when the conversion throws.
        /// </summary>
        private static BitmapSource ConvertToBitmapSource(System.Drawing.Bitmap bitmap)
        {
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }
        // 统一的序列化选项
        private static readonly MessagePackSerializerOptions _options =
            MessagePackSerializerOptions.Standard
                .WithResolver(ContractlessStandardResolver.Instance)
                .WithCompression(MessagePackCompression.Lz4Block);

        
    }
}
