namespace HexTuner.CommercialIntegration
{
    /// <summary>
    /// What the launcher starts: the active HEX-Tuner.exe, its version folder as the working
    /// directory, and the user's arguments already joined into one command line.
    /// </summary>
    internal sealed class BootstrapLaunchPlan
    {
        public BootstrapLaunchPlan(string executablePath, string workingDirectory, string arguments)
        {
            ExecutablePath = executablePath;
            WorkingDirectory = workingDirectory;
            Arguments = arguments;
        }

        public string ExecutablePath { get; private set; }
        public string WorkingDirectory { get; private set; }
        public string Arguments { get; private set; }
    }
}
