using quadavan.ServiceCore.Shared;

namespace quadavan.Services.ConfigDataParser
{
    /// <summary>
    /// 配置数据解析工厂
    /// </summary>
    public interface IConfigDataFactory
    {
        /// <summary>
        /// 根据设备类型获取对应的配置数据解析对象
        /// </summary>
        /// <param name="deviceType">设备类型</param>
        /// <param name="subType">子设备类型 - default is zero</param>
        /// <returns>解析对象</returns>
        IConfigDataParser GetHandler(DeviceType deviceType, int subType = 0);
    }
}
