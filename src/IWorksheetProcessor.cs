using System;
using System.IO;
using ClosedXML.Excel;

namespace Power_Quality_Analyser
{
    /// <summary>
    /// 工作表处理模式
    /// </summary>
    /// <param name="worksheet">工作表</param>
    /// <param name="cancellationToken">取消支持口令（可唤醒的线程睡眠口令）</param>
    /// <param name="progress">工作表加载进度的委托</param>
    public delegate void WorksheetProcessor(
                                IXLWorksheet worksheet,                         //工作表Excel文件
                                System.Threading.CancellationToken cancellationToken, //取消支持口令（可唤醒的线程睡眠口令）
                                IProgress<(string, bool)> progress);            //工作表加载进度的委托
    /// <summary>
    /// 工作表定制CSV格式处理
    /// </summary>
    /// <param name="writer">CSV写入流</param>
    /// <param name="cancellationToken">取消支持口令（可唤醒的线程睡眠口令）</param>
    /// <param name="progress">工作表加载进度的委托</param>
    public delegate void WorksheetCSVProcessor(
                                StreamWriter writer,            //CSV写入流
                                System.Threading.CancellationToken cancellationToken, //取消支持口令（可唤醒的线程睡眠口令）
                                IProgress<(string, bool)> progress);      //工作表加载进度的委托
    
}
