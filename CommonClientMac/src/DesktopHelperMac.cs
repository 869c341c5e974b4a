/*
 * Gives macOS a desktop helper whose input-desktop switch does nothing, since no switching is
 * needed.
 */
using Common.Client.Helpers;

namespace Common.Client.Mac 
{
    public class DesktopHelperMac : DesktopHelper
    {
        public DesktopHelperMac() : base()
        { }

        public override void SwitchToInputDesktopIfNeeded()
        {
            // Nothing to do on macOS
        }
    }
}
