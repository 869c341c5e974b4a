/*
 * Byte-backed codes for input actions, numbered 0 to 24, so every value fits in one byte. Plain
 * clicks, wheel steps, press and release pairs and modifier combinations each get their own value.
 */
namespace Common.Client.Models
{
    public enum MouseAction : byte
    {
        Unknown = 0, // To make sure we don't send anything on serialization. This is used for keyboard inputs.

        Move = 1,

        LeftClick = 2,
        RightClick = 3,
        DoubleClick = 4,
        MiddleClick = 5,

        WheelUp = 6,
        WheelDown = 7,

        /// <summary>
        /// Down and up codes come in pairs, so a press and its release can be sent separately.
        /// </summary>
        LeftClickDown = 8,
        LeftClickUp = 9,
        RightClickDown = 10,
        RightClickUp = 11,

        MiddleClickDown = 12,
        MiddleClickUp = 13,

        KeyPress = 14,

        XButton1ClickDown = 15,
        XButton2ClickDown = 16,
        XButton1ClickUp = 17,
        XButton2ClickUp = 18,

        /// <summary>
        /// The modifier-combined variants follow the same down and up pairing as the plain buttons.
        /// </summary>
        CtrlLeftMouseDown = 19,
        CtrlLeftMouseUp = 20,

        ShiftLeftMouseDown = 21,
        ShiftLeftMouseUp = 22,

        CtrlWheelDown = 23,
        CtrlWheelUp = 24
    }
}
