/*
 * Declares a parser that converts configuration strings to untyped objects and back.
 */
namespace quadavan.Services.ConfigDataParser
{
    /// <summary>
    /// 配置数据解析对象
    /// </summary>
    public interface IConfigDataParser
    {
        public object Parse(string configData);

        /// <summary>
        /// Overload taking an extra integer alongside the configuration string.
        /// </summary>
        public object Parse(string configData, int param);

        public string Serialise(object data);
    }
}
