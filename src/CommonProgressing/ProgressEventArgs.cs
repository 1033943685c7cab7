/*
 * Event arguments carrying a single integer progress value.
 */
using System;

namespace CommonProgressing
{
    public class ProgressEventArgs : EventArgs
    {
        public int Value { get; }

        public ProgressEventArgs(int value)
        {
            Value = value;
        }
    }
}
