/*
 * Represents a color as four bytes (alpha, red, green, blue) with value equality, and exposes a
 * few shared color instances.
 */
using System;
using System.Linq;
using Common.Client.Messages;

namespace Common.Client.Models
{
    public class ArgbColor : IEquatable<ArgbColor>
    {
        public byte Alpha;
        public byte Red;
        public byte Green;
        public byte Blue;

        /* Colors from the color palette */
        public static readonly ArgbColor MelvoVoOrange = new ArgbColor(255, 254, 129, 58);
        /// <summary>
        /// readonly fixes only these references; their byte fields stay public and writable, so
        /// changing one changes it for every user of the shared instance.
        /// </summary>
        public static readonly ArgbColor Grey = new ArgbColor(255, 107, 114, 128);
        public static readonly ArgbColor DarkRed = new ArgbColor(255, 139, 0, 0);
        /* End of colors from color palette */

        /* Logo colors */
        public static ArgbColor MainColor = new ArgbColor(255, 254, 129, 58);
        /* End of logo colors */

        public ArgbColor(byte alpha, byte red, byte green, byte blue)
        {
            Alpha = alpha;
            Red = red;
            Green = green;
            Blue = blue;
        }

        /// <summary>
        /// Copies the four bytes into a new, independent instance; a null argument throws a
        /// NullReferenceException when its fields are read.
        /// </summary>
        public ArgbColor(ArgbColor color)
        {
            Alpha = color.Alpha;
            Red = color.Red;
            Green = color.Green;
            Blue = color.Blue;
        }

        public override bool Equals(object obj)
        {
            // The as cast yields null for non-ArgbColor objects, which the typed overload then
            // treats as not equal.
            return Equals(obj as ArgbColor);
        }

        public bool Equals(ArgbColor other)
        {
            // No == operator is declared on this class, so this null test compares references.
            return other != null &&
                   Alpha == other.Alpha &&
                   Red == other.Red &&
                   Green == other.Green &&
                   Blue == other.Blue;
        }

        public override int GetHashCode()
        {
            // Mixes the same four fields that Equals compares, so equal colors hash alike; a color
            // changed after being used as a hash key will no longer be found under it.
            var hashCode = -1096401256;
            hashCode = hashCode * -1521134295 + Alpha.GetHashCode();
            hashCode = hashCode * -1521134295 + Red.GetHashCode();
            hashCode = hashCode * -1521134295 + Green.GetHashCode();
            hashCode = hashCode * -1521134295 + Blue.GetHashCode();
            return hashCode;
        }
    }
}
