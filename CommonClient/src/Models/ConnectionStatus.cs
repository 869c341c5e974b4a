/*
 * Two-value status for a connection: connected or in error.
 */
using System.Security.Cryptography;

namespace Common.Client.Models
{
   public enum ConnectionStatus { Connected, Error }
}
