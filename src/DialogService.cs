/*
 * Shows a modal window with two item lists and a maximum-input value, preset to the given
 * defaults, and returns the user's choices in one result object. The synchronous method builds the
 * window, blocks in ShowDialog, then reads the choices back. The async method queues the same call
 * and marshals it onto the application dispatcher, so the window always runs on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace Power_Quality_Analyser
{
    /// <summary>
    /// Carries the chosen values and chosen items of both lists, the edited maximum input, and
    /// whether the dialog was confirmed.
    /// </summary>
    public class DialogResultEventArgs : EventArgs
    {
        public object FirstSelectedValue { get; set; }
        public object SecondSelectedValue { get; set; }
        public object MaxInput { get; set; }
        public Views.SelectItem FirstSelectedItem { get; set; }
        public Views.SelectItem SecondSelectedItem { get; set; }
        public bool IsConfirmed { get; set; }
    }


    // 对话框服务类
    public static class DialogService
    {
        /// <summary>
        /// Choices are read back even when the dialog is cancelled, so callers must check
        /// IsConfirmed before using them.
        /// </summary>
        public static DialogResultEventArgs ShowDualComboBoxDialog(
            string title,
            IEnumerable<Views.SelectItem> firstItems,
            IEnumerable<Views.SelectItem> secondItems,
            string firstLabel = "第一个选项:",
            string secondLabel = "第二个选项:",
            object defaultFirstValue = null,
            object defaultSecondValue = null,
            object defaultMaxInput = null,
            Window owner = null)
        {
            // The item sequences are copied into new lists, so a null sequence throws here and
            // later changes to the caller's sequences do not reach the window.
            var window = new Views.PortSelectWindow(owner)
            {
                TitleTop = title,
                FirstLabel = firstLabel,
                SecondLabel = secondLabel,
                FirstItems = new List<Views.SelectItem>(firstItems),
                SecondItems = new List<Views.SelectItem>(secondItems),
                FirstSelectedValue = defaultFirstValue,
                SecondSelectedValue = defaultSecondValue,
                MaxInput = defaultMaxInput
            };

            // 显示窗口并等待结果
            var dialogResult = window.ShowDialog();

            // ShowDialog returns a nullable bool, and null counts as not confirmed.
            return new DialogResultEventArgs()
            {
                IsConfirmed = dialogResult ?? false,
                FirstSelectedValue = window.FirstSelectedValue,
                SecondSelectedValue = window.SecondSelectedValue,
                FirstSelectedItem = window.FirstSelectedItem,
                SecondSelectedItem = window.SecondSelectedItem,
                MaxInput = window.MaxInput
            };
        }
        // 异步版本
        public static async Task<DialogResultEventArgs> ShowDualComboBoxDialogAsync(
            string title,
            IEnumerable<Views.SelectItem> firstItems,
            IEnumerable<Views.SelectItem> secondItems,
            string firstLabel = "第一个选项:",
            string secondLabel = "第二个选项:",
            object defaultFirstValue = null,
            object defaultSecondValue = null,
            object defaultMaxInput = null,
            Window owner = null)
        {
            // Task.Run only moves the wait onto a pool thread. Dispatcher.Invoke blocks that
            // thread until the dialog closes on the UI thread, and the dialog's result becomes the
            // task's result.
            return await Task.Run(() =>
                Application.Current.Dispatcher.Invoke(() =>
                    ShowDualComboBoxDialog(title, firstItems, secondItems, firstLabel, secondLabel,
                        defaultFirstValue, defaultSecondValue, defaultMaxInput, owner)));
        }
    }
}
