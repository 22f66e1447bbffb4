namespace OverrideTool
{
    /// <summary>
    /// The part of the agent's ComputerSettingsV6 value that the override check reads: the
    /// SHA-256 hashes of the accepted override codes.
    /// </summary>
    public class ComputerSettings
    {
        public string ORC { get; set; }
        public string SORC { get; set; }
    }
}
