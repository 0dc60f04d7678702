/*
 * Asks for a folder path, prefilled with a default, and closes with DialogResult true only once
 * the text names an existing directory; InputText then holds the trimmed path. Cancel closes with
 * false and leaves InputText at the default, and Reset puts the default back into the box.
 */
using System;
using System.IO;
using System.Windows;


namespace Power_Quality_Analyser.Views
{
    public partial class InputDialog : Window
    {
        // ✅ 保存默认路径
        private readonly string _defaultValue;

        public string InputText { get; private set; }

        public InputDialog(string title = "更改默认路径", string prompt = "路径：", string defaultValue = "")
        {
            InitializeComponent();

            this.Title = title;
            TxtPrompt.Text = prompt;

            _defaultValue = defaultValue ?? "";
            TxtInput.Text = _defaultValue; // ✅ 显示当前默认路径
            // Preset so that a cancelled dialog still reports the default instead of null.
            InputText = _defaultValue;

            Loaded += (s, e) =>
            {
                TxtInput.Focus();
                TxtInput.SelectAll();
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateFolder(TxtInput.Text, out var error))
            {
                MessageBox.Show(error, "路径错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Validation runs on the raw text, but the caller receives the trimmed text.
            InputText = TxtInput.Text.Trim();
            DialogResult = true;
        }


        /// <summary>
        /// Checks run in order: blank text, invalid path characters, then resolution through
        /// Path.GetFullPath, where a relative path resolves against the current directory and any
        /// thrown exception becomes the error text.
        /// </summary>
        private bool ValidateFolder(string path, out string error, bool mustExist = true)
        {
            error = null;

            if (string.IsNullOrWhiteSpace(path))
            {
                error = "路径不能为空";
                return false;
            }

            if (path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
            {
                error = "路径包含非法字符";
                return false;
            }
            try
            {
                // 规范化路径
                string fullPath = System.IO.Path.GetFullPath(path);

                // 必须存在
                if (mustExist && !Directory.Exists(fullPath))
                {
                    error = "目录不存在";
                    return false;
                }

                // 不能是文件
                if (File.Exists(fullPath))
                {
                    error = "该路径是一个文件，不是目录";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "路径不合法：" + ex.Message;
                return false;
            }
        }


        private void Cancel_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            TxtInput.Text = _defaultValue; // ✅ 恢复默认值
            TxtError.Visibility = Visibility.Collapsed;
            TxtInput.Focus();
            TxtInput.SelectAll();
        }
    }
}
