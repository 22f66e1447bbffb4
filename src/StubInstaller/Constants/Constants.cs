namespace StubInstaller.Constants
{
    /// <summary>
    /// The state of a Windows service as sc.exe reports it.
    /// </summary>
    public enum ServiceStatus
    {
        NotFound,
        Stopped,
        StartPending,
        StopPending,
        Running
    }

    /// <summary>
    /// sc.exe verbs; Functions.RunSCCommand lowercases the name into the verb.
    /// </summary>
    public enum SCCommand
    {
        Create,
        Failure,
        Description,
        Start,
        Stop,
        Delete
    }
}
