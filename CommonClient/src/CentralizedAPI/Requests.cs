/*
 * Request bodies for the centralized API: login, registration with a subscription key, a session
 * comment change, a password reset by token, and customization creation, which carries no fields.
 * They only hold values.
 */
namespace CentralizedAPI.Requests
{
    public class LoginRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class RegisterRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DisplayName { get; set; }
        public string SubscriptionKey { get; set; }
    }

    public class ChangeSessionCommentRequest
    {
        public string Comment { get; set; }
    }

    public class ResetPasswordRequest
    {
        public string Token { get; set; }
        public string Password { get; set; }
    }

    public class CreateCustomizationRequest
    {
    }
}
