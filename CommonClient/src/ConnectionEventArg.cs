/*
 * Carries a ConnectionStatus and an optional error message. Both are set once in the constructor
 * and are read-only to other classes.
 */
using System.Net.Sockets;
using Common.Client.Models;

namespace Common.Client
{
    public class ConnectionEventArg
    {
        public ConnectionStatus Status { get; private set; }
        public string ErrorMessage { get; private set; }

        public ConnectionEventArg(ConnectionStatus status, string errorMessage = null)
        {
            this.Status = status;
            this.ErrorMessage = errorMessage;
        }
    }
}
