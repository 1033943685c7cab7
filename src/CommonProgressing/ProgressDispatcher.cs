using System;

namespace CommonProgressing
{
    /// <summary>
    /// Holds the current progress (0-100) and tells the window when it changes.
    /// </summary>
    public class ProgressDispatcher
    {
        public static ProgressDispatcher Instance { get; } = new ProgressDispatcher();

        public event EventHandler<ProgressEventArgs> ProgressChanged;

        public int ProgressValue { get; private set; }

        public void Update(int value)
        {
            ProgressValue = value;
            ProgressChanged?.Invoke(this, new ProgressEventArgs(value));
        }
    }
}
