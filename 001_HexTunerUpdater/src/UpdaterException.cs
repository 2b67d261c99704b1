using System;

namespace HexTuner.Updater
{
    /// <summary>
    /// Every expected updater failure. Program maps Error to the process exit code.
    /// </summary>
    public sealed class UpdaterException : Exception
    {
        public UpdaterException(UpdaterError error, string message)
            : base(message)
        {
            Error = error;
        }

        public UpdaterException(UpdaterError error, string message, Exception inner)
            : base(message, inner)
        {
            Error = error;
        }

        public UpdaterError Error { get; private set; }
    }
}
