namespace Common.Client
{
    public static class Api
    {
        public static readonly string BaseUrl = "https://api.helpdesk-service.example";
    }
}
