/*
 * Response shapes from the centralized API: the login answer with a signature key and GUID, and
 * user details with an admin flag and a subscription. Every other response type here declares no
 * members and only names a result.
 */
using CentralizedAPI.Models;
using System;

namespace CentralizedAPI.Responses
{
    public class LoginResponse
    {
        public string SignatureKey { get; set; }
        public Guid SignatureGuid { get; set; }
    }

    public class ClientUserInfoResponse
    {
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public bool IsAdmin { get; set; }
        public Subscription Subscription { get; set; }
    }

    public class ExceptionResponse
    {
    }

    public class GetComputerResponse
    {
    }

    public class UserComputerResponse
    {
    }

    public class UserComputerFolderResponse
    {
    }

    public class UserComputersAndFoldersResponse
    {
    }

    public class SumUpReportResponse
    {
    }
}
