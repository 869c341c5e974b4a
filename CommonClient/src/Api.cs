/*
 * Holds the API base URL: REMOTESUPPORT_API_URL when set, otherwise a fixed default.
 */
using System;

namespace Common.Client
{
    public static class Api
    {
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("REMOTESUPPORT_API_URL") ?? "https://api.helpdesk-service.example";
    }
}
