/*
 * Method-only attribute that carries one public name string, AnalysisName. The parameterless
 * constructor sets it to an empty string, so it is never left null by construction.
 */
namespace GLib.IO
{
    using System;

    /// <summary>
    /// 解析MetaData的Attribute,内容应为方法所对应的Meta代码
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AnalysisAttribute : Attribute
    {
        public string AnalysisName;

        /// <summary>
        /// 初始化<see cref="AnalysisAttribute"/>实例。
        /// </summary>
        /// <param name="analysisName">解析名称</param>
        public AnalysisAttribute(string analysisName)
        {
            AnalysisName = analysisName;
        }

        public AnalysisAttribute()
        {
            AnalysisName = string.Empty;
        }
    }
}
