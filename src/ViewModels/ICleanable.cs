namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// 要求释放资源供ViewModels继承
    /// </summary>
    public interface ICleanable
    {
        /// <summary>
        /// 要求释放资源
        /// </summary>
        void Cleanup();
    }
}
