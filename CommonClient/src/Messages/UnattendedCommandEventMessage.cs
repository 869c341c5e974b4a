/*
 * Carries a command event for an unattended computer: its id, a client id, a typed text, a working
 * directory and an output id. The binary form has a 35-byte head, with version 2 at byte 6, the
 * text type at 8, three lengths written high byte first at 9-14, OutputId at 15-18 and the
 * computer Guid at 19-34. The client id, the text and the working directory follow the head in
 * that order. The JSON classes below hold the same data for POSTs between the Relay and the
 * Sharer, and the second constructor copies one of them into the binary message.
 */
using System;

namespace Common.Client.Messages
{
	public class UnattendedCommandEventMessage : GenericMessage
	{
		public override MessageType Type => MessageType.UnattendedCommandEvent;

		public string UnattendedId { get; private set; }
		public string ClientId { get; private set; }
		public TextType TextType { get; private set; }
		public string Text { get; private set; }
		public string WorkingDirectory { get; private set; }
		public uint OutputId { get; private set; }

		/// <summary>
		/// Message sent from the Sharer by an Unattended Sharer computer to the Relay to Post a API Command call to a given ClientId
		/// </summary>
		public UnattendedCommandEventMessage(string unattendedId, string clientId, TextType textType, string text, string workingDirectory = "", uint outputId = 0)
		{
			UnattendedId = unattendedId;
			ClientId = clientId;
			TextType = textType;
			Text = text;
			WorkingDirectory = workingDirectory;
			OutputId = outputId;
		}

		/// <summary>
		/// Copies a posted JSON event, turning a null working directory into an empty string so
		/// that GetRawMessage can encode it.
		/// </summary>
		public UnattendedCommandEventMessage(ComputerEventPostMessage computerEventPostMessage)
		{
			UnattendedId = computerEventPostMessage.ComputerGuid;
			ClientId = computerEventPostMessage.ClientId;
			TextType = computerEventPostMessage.Message.Type;
			Text = computerEventPostMessage.Message.Text;
			WorkingDirectory = computerEventPostMessage.Message.WorkingDirectory ?? "";
			OutputId = computerEventPostMessage.Message.OutputId;
		}

		public override byte[] GetRawMessage()
		{
			var clientIdBytes = System.Text.Encoding.UTF8.GetBytes(ClientId);
			var textBytes = System.Text.Encoding.UTF8.GetBytes(Text);
			var workingDirectoryBytes = System.Text.Encoding.UTF8.GetBytes(WorkingDirectory);
			// Example: a 5-byte client id, 100000 bytes of text and a 10-byte directory give a
			// 100050-byte message.
			var messageLength = 35 + clientIdBytes.Length + textBytes.Length + workingDirectoryBytes.Length;
			var bytes = new byte[messageLength];
			bytes[1] = (byte)MessageType.UnattendedCommandEvent;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, bytes, 2, 4);

			bytes[6] = 2; // Protocol Version 2
			// Byte 7 is not written and stays zero.
			bytes[8] = (byte)TextType;
			bytes[9] = (byte)(clientIdBytes.Length / 256);
			bytes[10] = (byte)(clientIdBytes.Length % 256);
			// The text length is written here, but GetMessage works it out from the message size
			// instead.
			bytes[11] = (byte)(textBytes.Length / 256);
			bytes[12] = (byte)(textBytes.Length % 256);
			bytes[13] = (byte)(workingDirectoryBytes.Length / 256);
			bytes[14] = (byte)(workingDirectoryBytes.Length % 256);
			Buffer.BlockCopy(BitConverter.GetBytes(OutputId), 0, bytes, 15, 4);

			// An empty id is sent as Guid.Empty; any other text goes through the Guid parser,
			// which throws a FormatException if the text is not a Guid.
			var unattendedIdBytes = (UnattendedId.Equals(string.Empty) ? Guid.Empty : new Guid(UnattendedId)).ToByteArray();
			Buffer.BlockCopy(unattendedIdBytes, 0, bytes, 19, 16);

			Buffer.BlockCopy(clientIdBytes, 0, bytes, 35, clientIdBytes.Length);
			Buffer.BlockCopy(textBytes, 0, bytes, 35 + clientIdBytes.Length, textBytes.Length);
			// Skipped for an empty directory, whose length bytes stay zero.
			if (workingDirectoryBytes.Length > 0)
			{
				Buffer.BlockCopy(workingDirectoryBytes, 0, bytes, 35 + clientIdBytes.Length + textBytes.Length, workingDirectoryBytes.Length);
			}

			return bytes;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var bytesGuid = new byte[16];
			Buffer.BlockCopy(message, 19, bytesGuid, 0, 16);
			var unattendedId = new Guid(bytesGuid);

			var textType = (TextType)message[8];
			var outputId = BitConverter.ToUInt32(message, 15);

			int lengthClientId = message[9] * 256 + message[10];
			// A zero length gives an empty client id without calling the decoder.
			string clientId = lengthClientId > 0 ? System.Text.Encoding.UTF8.GetString(message, 35, lengthClientId) : "";

			int lengthWorkingDirectory = message[13] * 256 + message[14];

			// The text fills what the client id and the working directory leave, as its two-byte length can't count past 65535
			int lengthText = message.Length - 35 - lengthClientId - lengthWorkingDirectory;
			// With the example above, 100050 - 35 - 5 - 10 = 100000 bytes of text.
			string text = lengthText > 0 ? System.Text.Encoding.UTF8.GetString(message, 35 + lengthClientId, lengthText) : "";

			// The directory is read after the text, so its offset depends on the computed text
			// length.
			string workingDirectory = lengthWorkingDirectory > 0 ? System.Text.Encoding.UTF8.GetString(message, 35 + lengthClientId + lengthText, lengthWorkingDirectory) : "";

			// An empty id comes back as the text form of Guid.Empty, not as an empty string.
			return new UnattendedCommandEventMessage(unattendedId.ToString(), clientId, textType, text, workingDirectory, outputId);
		}

		public static int ParseProtocolVersion(byte[] message)
		{
			return message[6];
		}
	}

	/// <summary>
	/// Message POSTed by the Unattended Sharer to Relay from a ProcessStart Event to push a text to its related clientId
	/// </summary>
	public class ComputerEventMessage
	{
		[Newtonsoft.Json.JsonProperty("Text")]
		public string Text { get; set; }
		[Newtonsoft.Json.JsonProperty("Type")]
		public TextType Type { get; set; }
		[Newtonsoft.Json.JsonProperty("WorkingDirectory")]
		public string WorkingDirectory { get; set; }
		[Newtonsoft.Json.JsonProperty("OutputId")]
		public uint OutputId { get; set; }
	}

	/// <summary>
	/// Message POSTed by the Relay to the Unattended Sharer to push a text to its related clientId
	/// </summary>
	public class ComputerEventPostMessage : JsonPostResponse
	{
		/// <summary>
		/// Passed on as UnattendedId to the binary message, where it must be empty or parse as a
		/// Guid.
		/// </summary>
		[Newtonsoft.Json.JsonProperty("ComputerGuid")]
		public string ComputerGuid { get; set; }
		[Newtonsoft.Json.JsonProperty("ClientId")]
		public string ClientId { get; set; }
		[Newtonsoft.Json.JsonProperty("Message")]
		public ComputerEventMessage Message { get; set; }
	}

	public class JsonPostResponse
	{
		[Newtonsoft.Json.JsonProperty("Status")]
		public string Status { get; set; }
		[Newtonsoft.Json.JsonProperty("Error")]
		public string Error { get; set; }
	}

	// Status values for Json POST messages
	public static class ResponseStatus
	{
		public static readonly string OK = "OK";
		public static readonly string KO = "KO";
	}
}
