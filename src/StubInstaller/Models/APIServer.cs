/*
 * API server entry; ApiHelper.GetAPIServer returns the name of a lowest-cost entry.
 */
namespace StubInstaller.Models
{
    public class APIServer
    {
        public string name { get; set; }
        public int cost { get; set; }
    }
}
