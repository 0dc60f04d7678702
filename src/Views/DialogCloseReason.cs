namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// 对话框关闭原因的枚举类
    /// </summary>
    public enum DialogCloseReason
    {
        /// <summary>
        /// 未定义
        /// </summary>
        None,
        /// <summary>
        /// 确定
        /// </summary>
        OK,
        /// <summary>
        /// 否定
        /// </summary>
        NO,
        /// <summary>
        /// 取消
        /// </summary>
        Cancel
    }
}
