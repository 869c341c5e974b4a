using System;

namespace Common.Client.Messages
{
	public class SendCommandMessage : GenericMessage
	{
		public override MessageType Type => MessageType.SendCommand;
		public CommandName Command { get; private set; }
		public WindowsKeys? Key { get; private set; }
		public string Input { get; private set; }

		/// <summary>
		/// Message given by a Viewer to execute some predefined commands on a Sharer (lock, ctrl+alt+del, block input etc.)
		/// </summary>
		public SendCommandMessage(CommandName command)
		{
			Command = command;
		}

		/// <summary>
		/// Message given by a Viewer to execute some predefined commands on a Sharer (lock, ctrl+alt+del, block input etc.)
		/// </summary>
		public SendCommandMessage(CommandName command, WindowsKeys key, string input)
		{
			Command = command;
			Key = key;
			Input = input;
		}

		public override byte[] GetRawMessage()
		{
			var length = 7;
			if (Key != null)
			{
				length += 5;
			}

			var bytes = new byte[length];
			bytes[1] = (byte)MessageType.SendCommand;
			Buffer.BlockCopy(BitConverter.GetBytes(length), 0, bytes, 2, 4);
			bytes[6] = (byte)Command;

			if (Key.HasValue)
			{
				Buffer.BlockCopy(BitConverter.GetBytes((Int32)Key.Value), 0, bytes, 7, 4);
				Buffer.BlockCopy(System.Text.Encoding.UTF8.GetBytes(Input), 0, bytes, 11, 1);

			}

			return bytes;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var command = (CommandName)message[6];

			if (message.Length > 7)
			{
				var key = (WindowsKeys)BitConverter.ToInt32(message, 7);
				var input = System.Text.Encoding.UTF8.GetString(message, 11, 1);
				return new SendCommandMessage(command, key, input);
			}
			else
			{
				return new SendCommandMessage(command);
			}
		}
	}
}
