/*
 * Turns an NSColor into a solid Core Image color, keeping its RGB parts and forcing full opacity.
 */
using CoreImage;
using AppKit;

namespace Common.Client.Mac.Extensions 
{
    public static class NSColorExtension
    {
        public static CIImage ToCIImage(this NSColor color)
        {
            return new CIImage(new CIColor(color.RedComponent, color.GreenComponent, color.BlueComponent, 1));
        }
    }
}
