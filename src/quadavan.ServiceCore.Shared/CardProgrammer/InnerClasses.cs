/*
 * Holds small data types for the card programmer: an event argument carrying one key string, a
 * record of name, optional enabled flag, device key and config text, and a settings object that is
 * loaded from and saved to a JSON file.
 */
using System;

namespace quadavan.CardProgrammer
{
    public class ScpEventArgs : EventArgs
    {
        public string ScpUid { get; private set; }
        public ScpEventArgs(string key)
        {
            ScpUid = key;
        }
    }

    class ScpDataInfo
    {
        public string Name { get; set; }
        public bool? Enabled { get; set; }
        public string DeviceUid { get; set; }
        public string ConfigData { get; set; }
    }

    public class ScpInterfaceIni
    {
        public string ServerHostUrl { get; set; }
        public string ApiKey { get; set; }
        public int ComPort { get; set; }
        public bool IsHttps { get; set; }
        public bool? AllowedSelfSigned { get; set; }

        /// <summary>
        /// Returns null when the file is missing, its text is empty, or deserialization throws.
        /// Otherwise it returns the parsed settings, and members absent from the JSON keep their
        /// defaults.
        /// </summary>
        public static ScpInterfaceIni ReadIni(string path)
        {
            ScpInterfaceIni retVal = null;
            if (System.IO.File.Exists(path))
            {
                var text = System.IO.File.ReadAllText(path);
                if(!string.IsNullOrEmpty(text))
                {
                    try
                    {
                        retVal = System.Text.Json.JsonSerializer.Deserialize<ScpInterfaceIni>(text);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Replaces the whole file with the serialized object, in the same JSON shape that ReadIni
        /// parses.
        /// </summary>
        public static void WriteIni(string path, ScpInterfaceIni ini)
        {
            System.IO.File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize<ScpInterfaceIni>(ini));
        }
    }


}
