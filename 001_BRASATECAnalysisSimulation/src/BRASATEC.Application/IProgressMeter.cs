namespace BRASATEC.Application
{
    /// <summary>
    /// The caller's progress display, which can also ask for cancellation.
    /// </summary>
    public interface IProgressMeter
    {
        void EnableVisualProgress(bool enable);

        void EnableCancel(bool enable);

        /// <summary>
        /// Sets the range of positions and the step between updates.
        /// </summary>
        void SetParameters(int minimum, int maximum, int step);

        void Begin();

        void SetPosition(int position, string message);

        /// <summary>
        /// True when the user asked to cancel.
        /// </summary>
        bool CheckForCancel();

        void End();
    }
}
