namespace Installer.InstallerUtil
{
    /// <summary>
    /// The setup progress log, written to the installer's log.
    /// </summary>
    public static class SetupLog
    {
        public static void Write(string message)
        {
            GlobalLog.Log("Setup", GlobalLog.LogLevel.Information, message);
        }
    }
}
