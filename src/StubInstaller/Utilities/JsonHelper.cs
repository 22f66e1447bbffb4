using Newtonsoft.Json;

namespace StubInstaller.Utilities
{
    /// <summary>
    /// Parse errors are let through: the callers catch them.
    /// </summary>
    public static class JsonHelper
    {
        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T DeserializeObject<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value);
        }
    }
}
