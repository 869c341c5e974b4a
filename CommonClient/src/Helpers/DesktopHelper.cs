namespace Common.Client.Helpers
{
    public abstract class DesktopHelper
    {
        /// <summary>
        /// Attaches the calling thread to the desktop receiving the input, when the system has several (nothing to do on some systems)
        /// </summary>
        public abstract void SwitchToInputDesktopIfNeeded();
    }
}
