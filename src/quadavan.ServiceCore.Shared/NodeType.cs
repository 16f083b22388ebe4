/*
 * Gives each node kind a fixed, non-contiguous integer code.
 */
namespace quadavan.ServiceCore.Shared
{
    public enum NodeType
    {
        /// <summary>
        /// Zero, so a default NodeType reads as Unknown.
        /// </summary>
        Unknown = 0,
        V8 = 10,
        C10 = 16,
        LE = 17,
        NAC_10166 = 18,
        ChPlus = 19,
        NAC_10167= 20,
        LEPlus = 21,
        Discovery = 22,
    }
}
