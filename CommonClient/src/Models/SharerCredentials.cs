/*
 * Holds the process-wide sharer password and remote support id as static state. A random password
 * is generated the first time it is read.
 */
using Common.Client.Settings;

namespace Common.Client.Models
{
    public class SharerCredentials
    {
        #region local variables

        private static string password { get; set; } = string.Empty;

        /// <summary>
        /// Read when a password is generated, so changing it only affects passwords made after the
        /// change.
        /// </summary>
        public static int PasswordLength = CustomizationInfo.DefaultPasswordLength;

        #endregion

        #region public method and properties
        public static string MyPassword
        {
            get
            {
                // An empty or null value, including one assigned through the setter, makes the
                // next read generate a fresh password of PasswordLength characters.
                if (!string.IsNullOrEmpty(password))
                {
                    return password;
                }

                password = Common.Client.Models.Password.Generate(SharerCredentials.PasswordLength);
                return password;
            }

            set
            {
                password = value;
            }
        }

        public static string MyRemoteSupportId = string.Empty;
        #endregion
    }
}
