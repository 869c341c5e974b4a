/*
 * Represents the server's refusal of a connection. The reason travels as a single byte after the
 * common header. GetTextReason maps that reason to a translated, user-facing explanation,
 * sometimes two lines joined by a newline. GetRawMessage and GetMessage are inverses over a fixed
 * 7-byte layout.
 */
namespace Common.Client.Messages
{
    public class CannotConnectMessage : GenericMessage
    {
        /// <summary>
        /// A reason with no case here returns an empty string. Adding a CannotConnectReason value
        /// therefore needs a new case for the user to see any text.
        /// </summary>
        public string GetTextReason()
        {
            var textReason = "";
            switch (Reason)
            {
                case CannotConnectReason.SharerAlreadyExist:
                    textReason = Lang.Translate("V1", "ASessionIsAlreadyBeingSharedInThisRoomPleaseCloseTheCurrentSharingClientToShareYourScreen");
                    break;
                case CannotConnectReason.TooManyConnectionFromDifferentAgent:
                    textReason = Lang.Translate("V1", "TooManyConnectionFromDifferentAgent") + System.Environment.NewLine + Lang.Translate("V1", "PleaseWaitOrUpgradeYourLicense");
                    break;
                case CannotConnectReason.TooManyConnectionFromDifferentComputerName:
                    textReason = Lang.Translate("V1", "TooManyConnectionFromDifferentComputer") + System.Environment.NewLine + Lang.Translate("V1", "PleaseCloseYourOtherExistingConnectionOrUpgradeYourLicense");
                    break;
                case CannotConnectReason.TooManyConnectionFromSameComputerName:
                    textReason = Lang.Translate("V1", "TooManyConnectionFromTheSameComputer") + System.Environment.NewLine + Lang.Translate("V1", "PleaseCloseYourOtherExistingConnectionOrUpgradeYourLicense");
                    break;
                case CannotConnectReason.InvalidLicense:
                    textReason = Lang.Translate("V1", "LicenseIsInvalid");
                    break;
                case CannotConnectReason.TrialExpired:
                    // The %PRODUCT% placeholder in the translated sentence is replaced with
                    // Product.Name.
                    textReason = Lang.Translate("V1", "TrialLicenseHasExpiredPleaseBuyAPermanentLicenseToContinueUsingThisProduct").Replace("%PRODUCT%", Product.Name);
                    break;
                case CannotConnectReason.UnauthenticatedSession:
                    textReason = Lang.Translate("V1", "RemoteControlHasStartedFromAnUnauthenticatedAgentSession") + System.Environment.NewLine + Lang.Translate("V1", "PleaseLogInToYourAgentAccountToStartTheRemoteControl");
                    break;
                case CannotConnectReason.UnattendedComputerNotRegistered:
                    textReason = Lang.Translate("V1", "UnattendedComputerHasnTBeenRegisteredYet");
                    break;
                case CannotConnectReason.UnattendedIdAlreadyExist:
                    // This reason is returned as fixed English text rather than going through
                    // Lang.Translate.
                    textReason = "Unattended computer ID already exists.";
                    break;
                case CannotConnectReason.SharerIsNotConnected:
                    textReason = Lang.Translate("V3", "NoActiveSharingSessionDetected");
                    break;
                case CannotConnectReason.InvalidPassword:
                    textReason = Lang.Translate("V3", "InvalidPassword");
                    break;
                case CannotConnectReason.UnattendedServiceNotStarted:
                    textReason = Lang.Translate("V3", "UnattendedServiceNotStarted");
                    break;
                case CannotConnectReason.TooManyConnectionFromSameAgent:
                    textReason = Lang.Translate("V3", "TooManyConnectionFromSameAgent") + System.Environment.NewLine + Lang.Translate("V1", "PleaseWaitOrUpgradeYourLicense");
                    break;
                case CannotConnectReason.UsernameAlreadyUsed:
					textReason = Lang.Translate("V3", "UsernameUSERNAMEIsAlreadyInUseInThisRoom");
                    break;
            }

            return textReason;
        }

        public CannotConnectReason Reason { get; private set; }

        public CannotConnectMessage(CannotConnectReason reason)
        {
            Reason = reason;
        }

        public override MessageType Type { get { return MessageType.CannotConnect; } }

        public override byte[] GetRawMessage()
        {
            // The layout is seven bytes: byte 0 is zero, byte 1 is the type, bytes 2–5 hold the
            // size 7, and byte 6 holds the reason.
            int messageSize = 7;
            byte[] message = new byte[messageSize];
            message[1] = (byte)MessageType.CannotConnect;
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(messageSize), 0, message, 2, 4);
            // The cast keeps only the low byte, so reason values must lie in 0–255 to come back
            // unchanged through GetMessage.
            message[6] = (byte)Reason;

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // Reads the reason back from byte 6. The buffer must hold at least 7 bytes or the
            // indexing throws.
            return new CannotConnectMessage((CannotConnectReason)message[6]);
        }
    }
}
