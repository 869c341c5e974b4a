using System;
using System.Collections.Generic;
using Common.Client.Helpers;

namespace Common.Client.Messages
{
	/// <summary>
	/// Class representing a partially received fragmented message
	/// </summary>
	internal class PartialMessage
	{
		private const int FragmentMessageDataLength = FragmentMessage.MaxDataLength;
		private int Length;
		private int CurrentSequenceRestoredNumber;
		private int TotalSequenceNumber;
		private readonly HashSet<int> RestoredSequenceNumbers = new HashSet<int>();
		internal bool IsRestored => TotalSequenceNumber == CurrentSequenceRestoredNumber;
		internal byte[] Data;
		internal string Sha256;

		internal PartialMessage(FragmentMessage fragmentMessage)
		{
			TotalSequenceNumber = fragmentMessage.TotalSequenceNumber;
			Sha256 = fragmentMessage.Sha256;
			Length = fragmentMessage.TotalLength;
			if (Length < 0 || TotalSequenceNumber <= 0 ||
				Length > (long)TotalSequenceNumber * FragmentMessageDataLength)
			{
				throw new InvalidOperationException("Invalid fragmented message length!");
			}
			Data = new byte[Length];

			Restore(fragmentMessage);
		}

		internal void Restore(FragmentMessage fragmentMessage)
		{
			if (!Sha256.Equals(fragmentMessage.Sha256) ||
				Length != fragmentMessage.TotalLength ||
				TotalSequenceNumber != fragmentMessage.TotalSequenceNumber)
			{
				throw new InvalidOperationException("This fragment isn't for this message!");
			}

			// Use Message.DataLength which may be inferior to bytesRead as we may have read past the message length
			if (fragmentMessage.SequenceNumber < 0 ||
				fragmentMessage.SequenceNumber >= TotalSequenceNumber ||
				fragmentMessage.DataLength < 0)
			{
				throw new InvalidOperationException("This fragment isn't for this message!");
			}

			var offset = (long)fragmentMessage.SequenceNumber * FragmentMessageDataLength;
			if (offset + fragmentMessage.DataLength > Data.Length)
			{
				throw new InvalidOperationException("This fragment isn't for this message!");
			}

			Buffer.BlockCopy(fragmentMessage.Data, 0, Data, (int)offset, fragmentMessage.DataLength);

			// A fragment sent twice counts once
			if (RestoredSequenceNumbers.Add(fragmentMessage.SequenceNumber))
			{
				CurrentSequenceRestoredNumber++;
			}
		}

		/// <summary>
		/// Verify that the restored message has the proper length and hash
		/// </summary>
		/// <returns>True if valid</returns>
		internal bool Verify()
		{
			if (!IsRestored)
			{
				throw new InvalidOperationException("Cannot verify this message as it is not restored yet!");
			}

			var sha256 = SecretHelper.ComputeSha256Hash(Data);
			return Sha256.Equals(sha256);
		}
	}
}
