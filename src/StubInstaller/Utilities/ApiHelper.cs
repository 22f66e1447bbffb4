/*
 * Chooses the API server address from Config.APIServers, falling back to DEFAULT_API.
 */
using System;
using System.Linq;

namespace StubInstaller.Utilities
{
    public static class ApiHelper
    {
        public const string FEDRAMP_API = "https://api.fed.example/";
        public const string DEFAULT_API = "https://api.fed.example/";
        public const string DEFAULT_API_DOMAIN = "fed.example";
        public const string DEV_API_PREFIX = "https://dev-api-b.";
        public const string API_PREFIX = "https://api.";

        /// <summary>
        /// No entries gives DEFAULT_API and one entry gives its name. Several entries give a random
        /// pick among those sharing the lowest cost, so costs 1, 1 and 3 pick either cost-1 entry.
        /// Any exception, such as one from a null list, is logged and DEFAULT_API is returned.
        /// </summary>
        public static string GetAPIServer()
        {
            try
            {
                var list = Config.APIServers;
                if (list.Count < 1)
                    return DEFAULT_API;

                if (list.Count == 1)
                    return list[0].name;

                if (list.Count > 1)
                {
                    var low = list.Min(x => x.cost);
                    list = list.FindAll(x => x.cost == low);
                    var index = new Random().Next(list.Count);
                    return list[index].name;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return DEFAULT_API;
        }
    }
}
