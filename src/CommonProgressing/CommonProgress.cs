using System;

namespace CommonProgressing
{
    /// <summary>
    /// Served over IPC as "Progressing": the installer package, run with CUSTOM_UI=true, reports
    /// its progress here.
    /// </summary>
    public class CommonProgress : MarshalByRefObject
    {
        public void UpdateProgress(int value)
        {
            ProgressDispatcher.Instance.Update(value);
        }
    }
}
