/*
 * Carries one mouse event: an action, plus the pointer position as fractions of the frame's width
 * and height.
 */
using System;
using Common.Client.Models;

namespace Common.Client.Mac.Models
{
	public class MouseEventArgs : EventArgs
	{
        public float MousePercentageWidth { get; set; }

        public float MousePercentageHeight { get; set; }

		public MouseAction Action { get; set; }

		public override string ToString ()
		{
			// Produces text such as "[Name, 0.5, 0.25]". An action value that is not defined gets
			// an empty name slot.
			return string.Format ("[{0}, {1}, {2}]", Enum.GetName (typeof(MouseAction), Action), MousePercentageWidth, MousePercentageHeight);
		}
	}
}
