using System;

namespace quadavan.Services
{
    /// <summary>
    /// Constants of the panel drivers. HMAC_KEY is the key UltraSyncConnection signs its web
    /// authentication request with; the source does not carry it, so the host sets it (empty
    /// until then, and the relay server then refuses the request).
    /// </summary>
    public static class DriverConsts
    {
        public static byte[] HMAC_KEY { get; set; } = Array.Empty<byte>();
    }
}
