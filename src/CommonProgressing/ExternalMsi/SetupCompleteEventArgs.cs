/*
 * Event arguments carrying the exit code reported when an external MSI setup finishes.
 */
using System;

namespace CommonProgressing.ExternalMsi
{
    public class SetupCompleteEventArgs : EventArgs
    {
        public int ExitCode { get; }
        
        public SetupCompleteEventArgs(int exitCode)
        {
            ExitCode = exitCode;
        }
    }
}
