/*
 * Carries one keyboard event: key code, up or down state, modifier flags, lock state and typed
 * text.
 */
using System;

namespace Common.Client.Mac.Models
{
	public class KeyboardEventArgs : EventArgs
	{
		public bool IsDown{ get; set; }

		public int Code{ get; set; }

		public bool Shift{ get; set; }

		public bool Control{ get; set; }

		public bool Alt{ get; set; }

		public bool Command{ get; set; }

		public bool IsKeyLocked{ get; set; }

		public string Input{ get; set; }

		/// <summary>
		/// Lists every field for logging. A null Input prints as an empty slot.
		/// </summary>
		public override string ToString ()
		{
			return string.Format ("[IsDown: {0}, Code: {1}, Shift: {2}, Control: {3}, Alt: {4}, Command: {5}, IsKeyLocked: {6}, Input: {7}]", 
				IsDown, Code, Shift, Control, Alt, Command, IsKeyLocked, Input);
		}
	}
}
