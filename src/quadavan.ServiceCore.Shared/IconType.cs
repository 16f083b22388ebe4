/*
 * Icon image formats; SVG (0) is the default and Custom is 4.
 */
namespace quadavan.ServiceCore.Shared
{
    public enum IconType
    {
        SVG = 0,
        PNG = 1,
        JPG = 2,
        BMP = 3,
        Custom = 4
    }
}
