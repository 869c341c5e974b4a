/*
 * Wraps a central HTTP API as one static client for login, registration, the current computer, the
 * user's computers and folders, reports, password reset and customization. Most calls build their
 * request through CreateSignedMessage, which adds signature headers from SignatureHelper and
 * GlobalSettings, then send it over one shared HttpClient and deserialize the JSON reply; most
 * public methods catch exceptions, log them and return null, false or Guid.Empty. Logging in
 * stores a new SignatureKey and SignatureGuid in GlobalSettings, so every later request is signed
 * with them. IsAdministrationMode is derived from the user's subscription and switches several
 * calls to their v2 endpoints. InitializeComputerAndUserInfo starts a background load of user info
 * and then computer info, and each finished load signals a ManualResetEvent that DisplayName waits
 * on.
 */
using CentralizedAPI.Models;
using CentralizedAPI.Requests;
using CentralizedAPI.Responses;
using CentralizedAPI.Reports;
using Common.Client.Helpers;
using Common.Client.Models;
using Common.Client.Settings;
using log4net;
using log4net.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Common.Client
{
    /// <summary>
    /// Holds only static state, so every caller in the process shares one login state, one user
    /// info object and one HttpClient.
    /// </summary>
    public static class UserClient
    {
        private static readonly ILog log = LogManager.GetLogger("UserClient");
        /// <summary>
        /// Builds the single HttpClient that every request in this class reuses.
        /// </summary>
        static UserClient()
        {
            client = new HttpClient(new HttpClientHandler());
        }
        private static readonly HttpClient client;

        /// <summary>
        /// Names of the headers CreateSignedMessage adds when SignatureHelper produces a signature.
        /// </summary>
        private static readonly string SignatureHeaderName = "X-SIGNATURE";
        private static readonly string SignatureGuidHeaderName = "X-SIGNATURE-GUID";
        private static readonly string TimestampHeaderName = "X-TIMESTAMP";

        /// <summary>
        /// Both events start unset; RefreshUserInfoAsync, ChangeUserInfoAsync and
        /// GetCurrentComputerAsync reset and set them. A set ManualResetEvent releases every waiter
        /// and stays set until the next Reset.
        /// </summary>
        private static readonly ManualResetEvent userInfoLoadedEvent = new ManualResetEvent(false);
        private static readonly ManualResetEvent currentComputerInfoLoadedEvent = new ManualResetEvent(false);

        /// <summary>
        /// Only RefreshUserInfoAsync sets this flag, to true after a successful user info fetch;
        /// nothing in this class sets it back to false.
        /// </summary>
        public static bool IsLoggedIn { get; private set; } = false;
        /// <summary>
        /// True only when the last fetched user info has a subscription with Version above 1; it
        /// routes several calls to their v2 endpoints.
        /// </summary>
        public static bool IsAdministrationMode { get; private set; } = false;

        /// <summary>
        /// Blocks the calling thread until user info is loaded or the timeout passes; for example,
        /// 5 becomes a 5000 ms wait, and the call returns true at once if the event is already set.
        /// </summary>
        public static bool WaitForUserInfo(int timeoutInSeconds)
        {
            log.Debug(string.Format("Waiting for user info to be retrieved (timeout: {0}s)", timeoutInSeconds));
            var result = userInfoLoadedEvent.WaitOne(timeoutInSeconds * 1000);
            log.Debug(result ? "User info successfully retrieved" : "Failed to retrieve user info");
            return result;
        }

        /// <summary>
        /// Same wait as WaitForUserInfo, but on the event that GetCurrentComputerAsync sets after a
        /// successful fetch.
        /// </summary>
        public static bool WaitForCurrentComputerInfo(int timeoutInSeconds)
        {
            log.Debug(string.Format("Waiting for current computer info to be retrieved (timeout: {0}s)", timeoutInSeconds));
            var result = currentComputerInfoLoadedEvent.WaitOne(timeoutInSeconds * 1000);
            log.Debug(result ? "Current computer info successfully retrieved" : "Failed to retrieve current computer info");
            return result;
        }

        /// <summary>
        /// Overwritten by RefreshUserInfoAsync and ChangeUserInfoAsync, and read by DisplayName and
        /// HasAccessToAdministrationConsole.
        /// </summary>
        public static ClientUserInfoResponse userInfo;
        /// <summary>
        /// Set only by a successful GetCurrentComputerAsync.
        /// </summary>
        public static GetComputerResponse currentComputerInfo;

        public delegate void UserStatusChanged();
        /// <summary>
        /// Invoked by RefreshUserInfoAsync when the logged-in flag or the user name changes.
        /// </summary>
        public static UserStatusChanged OnUserStatusChanged;

        public static string DisplayName
        {
            // Waits for the computer info first and then the user info, each for up to 5 seconds,
            // so a call can block for about 10 seconds before it throws.
            get
            {
                if (!WaitForCurrentComputerInfo(5))
                {
                    throw new ApplicationException("GetDisplayName: Cannot associate current computer as current computer info were not retrieved in a timely fashion");
                }

                if (!WaitForUserInfo(5))
                {
                    throw new ApplicationException("GetDisplayName: Unable to auto-connect from command line because user info were not retrieved in a timely fashion.");
                }

                // Falls back to the Windows account name when the server sends no display name;
                // either way the remote support ID is appended in parentheses, for example "Name
                // (123)".
                if (!string.IsNullOrEmpty(userInfo.DisplayName))
                {
                    return userInfo.DisplayName + " (" + SharerCredentials.MyRemoteSupportId + ")";
                }

                return Environment.UserName + " (" + SharerCredentials.MyRemoteSupportId + ")";
            }
        }

        public static bool HasAccessToAdministrationConsole
        {
            get
            {
                // All four conditions must hold: logged in, in administration mode, user info
                // present, and the server marks the user as an admin.
                return IsLoggedIn && IsAdministrationMode && userInfo != null && userInfo.IsAdmin;
            }
        }

        /// <summary>
        /// Builds a new request each time; the same HttpRequestMessage cannot be sent twice, which
        /// is why callers that retry build another one.
        /// </summary>
        private static HttpRequestMessage CreateSignedMessage(HttpMethod method, string uri, string serializedBodyContent = null)
        {
            // A failed signature is only logged. The request is still built and sent, just without
            // the signature headers below.
            if (!SignatureHelper.TryGenerateSignature(method.Method, uri, out var signature, out var timestamp, serializedBodyContent))
            {
                log.Error("Cannot generate signature");
            }

            // The Accept header name comes from HttpRequestHeader.Accept.ToString(), which is
            // "Accept", and is set to JSON on every message.
            var message = new HttpRequestMessage
            {
                Method = method,
                RequestUri = new Uri(uri),
                Headers = { { HttpRequestHeader.Accept.ToString(), "application/json" } }
            };
            if (!string.IsNullOrEmpty(signature))
            {
                // The GUID is read from GlobalSettings at call time, so requests built after a
                // login carry the GUID of that login.
                message.Headers.Add(SignatureGuidHeaderName, GlobalSettings.SignatureGuid.ToString());
                message.Headers.Add(SignatureHeaderName, signature);
                message.Headers.Add(TimestampHeaderName, timestamp);
            }

            // Only calls that pass a body get content, and GET calls here pass none. The content
            // type is set explicitly to replace the text/plain type StringContent would otherwise
            // carry.
            if (!string.IsNullOrEmpty(serializedBodyContent))
            {
                message.Content = new StringContent(serializedBodyContent);
                message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }

            return message;
        }

        /// <summary>
        /// Has no try/catch, so a network failure or a non-success status surfaces as an exception
        /// to the caller, here MachineLoginAsync.
        /// </summary>
        public static async Task<LoginResponse> GetMachineUserSignatureKeyAsync()
        {
            var uri = $"{Api.BaseUrl}/login/{GlobalSettings.MachineId}";

            HttpResponseMessage response = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<LoginResponse>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Posts the credentials as JSON and throws on any non-success status; UserLoginAsync
        /// catches those exceptions.
        /// </summary>
        public static async Task<LoginResponse> GetLoginResponseAsync(string username, string password)
        {
            var loginRequest = new LoginRequest
            {
                UserName = username,
                Password = password,
            };

            var uri = $"{Api.BaseUrl}/login";
            var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(loginRequest)));
            response.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<LoginResponse>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Returns true once credentials are stored and the claim has been attempted.
        /// ClaimCurrentComputerAsync reports its own failure as false, which is ignored here, so a
        /// failed claim still counts as a successful login.
        /// </summary>
        public static async Task<bool> UserLoginAsync(string username, string password)
        {
            bool isSuccess = false;
            try
            {
                var login = await GetLoginResponseAsync(username, password);

                if (login != null)
                {
                    // We are connected to the remotesupport account with the account credentials
                    GlobalSettings.SignatureKey = login.SignatureKey;
                    GlobalSettings.SignatureGuid = login.SignatureGuid;
                    // Runs after the new key and GUID are stored, so the claim request is signed
                    // with the user's credentials.
                    await ClaimCurrentComputerAsync();
                    
                    isSuccess = true;
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while logging in", ex);
            }

            return isSuccess;
        }

        /// <summary>
        /// Returns the parsed body even for error statuses. The body is deserialized before
        /// EnsureSuccessStatusCode throws, and the catch keeps that value, so a 4xx reply with a
        /// JSON error comes back as an ExceptionResponse; only a send or parse failure yields null.
        /// </summary>
        public static async Task<ExceptionResponse> GetUserExistsResponseAsync(string username, string password)
        {
            ExceptionResponse userExistsResponse = null;

            try
            {
                var request = new LoginRequest
                {
                    UserName = username,
                    Password = password,
                };

                var uri = $"{Api.BaseUrl}/userexists";
                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(request)));
                string responseContent = await response.Content.ReadAsStringAsync();
                userExistsResponse = JsonConvert.DeserializeObject<ExceptionResponse>(responseContent);
                response.EnsureSuccessStatusCode();

            }
            catch (Exception ex)
            {
                log.Error("An error occurred", ex);
            }

            return userExistsResponse;
        }

        /// <summary>
        /// Follows the same pattern as GetUserExistsResponseAsync, so an error reply still returns
        /// its parsed ExceptionResponse. A null subscription key is sent as an empty string.
        /// </summary>
        public static async Task<ExceptionResponse> RegisterAsync(string username, string password, string displayName, string subscriptionKey = null)
        {
            ExceptionResponse registerResponse = null;

            try
            {
                var request = new RegisterRequest
                {
                    UserName = username,
                    Password = password,
                    DisplayName = displayName,
                    SubscriptionKey = subscriptionKey ?? string.Empty,
                };

                var uri = $"{Api.BaseUrl}/register";

                // The v2 endpoint is chosen from the current administration mode, which comes from
                // the last user info fetch.
                if (IsAdministrationMode)
                {
                    uri = $"{Api.BaseUrl}/register/v2";
                }
                
                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(request)));
                string responseContent = await response.Content.ReadAsStringAsync();
                registerResponse = JsonConvert.DeserializeObject<ExceptionResponse>(responseContent);
                response.EnsureSuccessStatusCode();       
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while registering user", ex);
            }

            return registerResponse;
        }

        /// <summary>
        /// Logs in as the machine itself by its MachineId and, like UserLoginAsync, stores the
        /// returned key and GUID in GlobalSettings before claiming the computer.
        /// RefreshUserInfoAsync calls it after a 401.
        /// </summary>
        public static async Task<bool> MachineLoginAsync()
        {
            bool isSuccess = false;

            try
            {
                LoginResponse login = await GetMachineUserSignatureKeyAsync();

                if (login != null)
                {
                    GlobalSettings.SignatureKey = login.SignatureKey;
                    GlobalSettings.SignatureGuid = login.SignatureGuid;
                   
                    await ClaimCurrentComputerAsync();

                    isSuccess = true;
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while logging in", ex);
            }

            return isSuccess;
        }

        /// <summary>
        /// Only tells the server. IsLoggedIn, userInfo and the stored signature key are left as
        /// they are here.
        /// </summary>
        public static async Task<bool> LogoutAsync()
        {
            bool isSuccess = false;

            try
            {
                var uri = $"{Api.BaseUrl}/logout";
                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));
                response.EnsureSuccessStatusCode();

				isSuccess = true;
			}
            catch (Exception ex)
            {
                log.Error("An error occurred while logging out user", ex);
            }

            return isSuccess;
        }

        /// <summary>
        /// Any failure, including a non-success status, is logged and returned as false rather than
        /// thrown.
        /// </summary>
        public static async Task<bool> ClaimCurrentComputerAsync()
        {
            bool isSuccess = false;

            try
            {
                var uri = $"{Api.BaseUrl}/computer/{GlobalSettings.MachineId}/claim";

                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));
                response.EnsureSuccessStatusCode();

                isSuccess = true;
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while claiming current computer", ex);
            }

            return isSuccess;
        }

        public static async Task<bool> NotifyUnattendedEnabledAsync(string remoteSupportId, bool isEnabled)
        {
            bool isSuccess = false;

            try
            {
                // The bool is formatted by its ToString, so the query reads isenabled=True or
                // isenabled=False.
                var uri = $"{Api.BaseUrl}/computer/{remoteSupportId}/notifyunattendedenabled?isenabled={isEnabled}";

                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));
                response.EnsureSuccessStatusCode();

                isSuccess = true;
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while notifying unattended computer status", ex);
            }

            return isSuccess;
        }

        public static async Task<GetComputerResponse> GetComputerRelayAsync(string remoteSupportId)
        {
            GetComputerResponse getComputerResponse = null;

            try
            {
                var uri = $"{Api.BaseUrl}/computer/{remoteSupportId}/relay";
                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                getComputerResponse = JsonConvert.DeserializeObject<GetComputerResponse>(responseContent);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred getting computer relay", ex);
            }

            return getComputerResponse;
        }

        /// <summary>
        /// The event is reset before the request, so waiters block until this fetch succeeds. On
        /// any failure it stays reset, WaitForCurrentComputerInfo times out, and DisplayName
        /// throws.
        /// </summary>
        public static async Task<GetComputerResponse> GetCurrentComputerAsync(string hashedFingerprint)
        {
            GetComputerResponse responseComputer = null;

            try
            {
                currentComputerInfoLoadedEvent.Reset();
                var uri = $"{Api.BaseUrl}/computer/{GlobalSettings.MachineId}/{hashedFingerprint}";

                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                responseComputer = JsonConvert.DeserializeObject<GetComputerResponse>(responseContent);
                
                // The shared field is assigned before the event is set, so a released waiter
                // always sees the new value.
                currentComputerInfo = responseComputer;
                currentComputerInfoLoadedEvent.Set();
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while retrieving current computer", ex);
            }

            return responseComputer;
        }

        public static async Task<GetComputerResponse> UpdateCurrentComputerAddressesAsync()
        {
            GetComputerResponse responseComputer = null;

            try
            {
                // Joins all MAC addresses with semicolons, for example "A;B;C". Aggregate throws
                // on an empty sequence, so a machine with no addresses ends in the catch and the
                // method returns null.
                var macAddresses = WakeOnLanHelper.GetMacAddresses().Aggregate((a, b) => a + ";" + b);
                var remoteIpAddress = WakeOnLanHelper.GetPublicIPAddress();

                // A missing public IP is sent as a null IpAddress rather than failing the request.
                var wolInfos = new WakeOnLanInfos
                {
                    IpAddress = remoteIpAddress != null ? remoteIpAddress.ToString() : null,
                    MacAddresses = macAddresses
                };

                var body = JsonConvert.SerializeObject(wolInfos);
                var uri = $"{Api.BaseUrl}/computer/{GlobalSettings.MachineId}/wol-info";
                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Post, uri, body));
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                responseComputer = JsonConvert.DeserializeObject<GetComputerResponse>(responseContent);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while retrieving current computer", ex);
            }

            return responseComputer;
        }

        /// <summary>
        /// Posts to the same wol-info endpoint as UpdateCurrentComputerAddressesAsync, but the body
        /// sets only IsEnabled; the other WakeOnLanInfos properties are serialized with their
        /// default values.
        /// </summary>
        public static async Task<bool> UpdateCurrentComputerWolEnabledAsync(bool isWakeOnLanEnabled)
        {
            try
            {
                var wolInfos = new WakeOnLanInfos
                {
                    IsEnabled = isWakeOnLanEnabled
                };

                var body = JsonConvert.SerializeObject(wolInfos);
                var uri = $"{Api.BaseUrl}/computer/{GlobalSettings.MachineId}/wol-info";
                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Post, uri, body));
                response.EnsureSuccessStatusCode();

                return true;
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while retrieving current computer", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns null on any failure, so callers cannot tell an error apart from a deserialized
        /// null body.
        /// </summary>
        public static async Task<UserComputersAndFoldersResponse> GetUserComputersAsync()
        {
            UserComputersAndFoldersResponse result = null;

            try
            {
                var uri = $"{Api.BaseUrl}/usercomputers";

				if (IsAdministrationMode)
				{
                    uri = $"{Api.BaseUrl}/usercomputers/v2";
				}

                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                result = JsonConvert.DeserializeObject<UserComputersAndFoldersResponse>(responseContent);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while retrieving computers and folders", ex);
            }

            return result;
        }

        /// <summary>
        /// True only when the server answers with a success status; every exception becomes false.
        /// </summary>
        public static async Task<bool> DeleteUserComputerAsync(int userComputerId)
        {
            bool result = false;

            try
            {
                var uri = $"{Api.BaseUrl}/usercomputer/{userComputerId}";

				if (IsAdministrationMode)
				{
                    uri = $"{Api.BaseUrl}/usercomputer/v2/{userComputerId}";
				}

                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Delete, uri));
                response.EnsureSuccessStatusCode();

                result = true;
            }
            catch (Exception ex)
            {
                result = false;
                log.Error("An error occurred while deleting computer", ex);
            }

            return result;
        }

        /// <summary>
        /// Posts the whole object to a single endpoint, and the server's reply is what is returned.
        /// </summary>
        public static async Task<UserComputerResponse> AddOrEditUserComputerAsync(UserComputerResponse accountComputerResponse)
        {
            UserComputerResponse result = null;

            try
            {
                var uri = $"{Api.BaseUrl}/usercomputer";

				if (IsAdministrationMode)
				{
                    uri = $"{Api.BaseUrl}/usercomputer/v2";
				}

                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(accountComputerResponse)));
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                result = JsonConvert.DeserializeObject<UserComputerResponse>(responseContent);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while adding computer", ex);
            }

            return result;
        }

        /// <summary>
        /// Reloads the user info, re-authenticating as the machine on a 401, and raises
        /// OnUserStatusChanged when the login or user changes. Callers of WaitForUserInfo block
        /// from the Reset until the load succeeds.
        /// </summary>
        public static async Task RefreshUserInfoAsync()
        {
            try
            {
                userInfoLoadedEvent.Reset();

                // Takes a snapshot of the previous user name and login state before the fetch, so
                // the change check below compares old against new.
                var previousUsername = userInfo?.UserName ?? string.Empty;
                bool isCurrentLoggedIn = IsLoggedIn;

                var uri = $"{Api.BaseUrl}/userinfo";

                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));

                // A 401 leads to one machine login and one retry. The retry builds a new signed
                // message, which picks up the key and GUID the machine login just stored.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    if (!await MachineLoginAsync())
                    {
                        log.Error("Cannot log in as a machine user");
                        // When the machine login fails, the method returns with the event still
                        // reset, so WaitForUserInfo callers time out.
                        IsAdministrationMode = false;
                        return;
                    }
                    response = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));
                }
                response.EnsureSuccessStatusCode();

                userInfo = JsonConvert.DeserializeObject<ClientUserInfoResponse>(await response.Content.ReadAsStringAsync());

                IsLoggedIn = true;
                // For example, a subscription Version of 2 turns administration mode on, while
                // Version 1 or a missing subscription turns it off.
                IsAdministrationMode = userInfo != null && userInfo.Subscription != null && userInfo.Subscription.Version > 1;
                // The event is set before the handlers run, so a handler that reads DisplayName
                // does not block on the user info wait.
                userInfoLoadedEvent.Set();

                // Fires on the first successful load, where IsLoggedIn goes from false to true,
                // and when the user name differs from the previous one, for example from "a" to
                // "b". A null name counts as an empty string on both sides.
                if (isCurrentLoggedIn != IsLoggedIn || !previousUsername.Equals(userInfo?.UserName ?? string.Empty))
                {
                    OnUserStatusChanged?.Invoke();
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while getting current user info", ex);
            }
        }

        /// <summary>
        /// Returns false on failure. The finally block still sets the event, so waiters are
        /// released, and userInfo keeps its earlier value.
        /// </summary>
        public static async Task<bool> ChangeUserInfoAsync(ClientUserInfoResponse clientUserInfoResponse)
        {
            try
            {
                userInfoLoadedEvent.Reset();

                var uri = $"{Api.BaseUrl}/userinfo";

				if (IsAdministrationMode)
				{
                    uri = $"{Api.BaseUrl}/userinfo/v2";
				}

                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(clientUserInfoResponse)));
                response.EnsureSuccessStatusCode();

                userInfo = JsonConvert.DeserializeObject<ClientUserInfoResponse>(await response.Content.ReadAsStringAsync());
                // Recomputes administration mode from the server's reply, so a subscription change
                // takes effect on the next call that picks an endpoint.
                IsAdministrationMode = userInfo != null && userInfo.Subscription != null && userInfo.Subscription.Version > 1;
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while setting current user info", ex);
                return false;
            }
            finally
            {
                userInfoLoadedEvent.Set();
            }

            return true;
        }

        public static async Task<SumUpReportResponse> GetSumUpReport(string reportName, DateTime? fromDate = null, DateTime? toDate = null)
        {
            SumUpReportResponse result = null;

            try
            {
                string uri = $"{Api.BaseUrl}/report/{reportName}";

                // Only the "custom" report takes a date range. Other report names ignore fromDate
                // and toDate.
                if ("custom".Equals(reportName))
                {
                    var parameters = HttpUtility.ParseQueryString(string.Empty);

                    if (fromDate.HasValue)
                    {
                        // Dates are sent as DateTime.Ticks, the count of 100-ns intervals since
                        // DateTime.MinValue; for example, DateTime.MinValue gives from=0.
                        parameters.Add("from", fromDate.Value.Ticks.ToString());
                    }

                    if (toDate.HasValue)
                    {
                        parameters.Add("to", toDate.Value.Ticks.ToString());
                    }

                    // The query is appended only when at least one date is given, producing for
                    // example "?from=N&to=M" with both, or "?to=M" with only the end date.
                    if (parameters.Count > 0)
                    {
                        uri += "?" + parameters.ToString();
                    }
                }

                HttpResponseMessage response = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));
                response.EnsureSuccessStatusCode();

                string responseContent = await response.Content.ReadAsStringAsync();

                result = JsonConvert.DeserializeObject<SumUpReportResponse>(responseContent);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while getting sum up report", ex);
            }

            return result;
        }

        /// <summary>
        /// Unlike GetSumUpReport, the date range always applies here. The reply is a JSON array of
        /// sessions, and the method returns null on any failure.
        /// </summary>
        public static async Task<List<DetailedSession>> GetReport(DateTime? fromDate = null, DateTime? toDate = null)
        {
            List<DetailedSession> result = null;

            try
            {
                string uri = $"{Api.BaseUrl}/report";

                var parameters = HttpUtility.ParseQueryString(string.Empty);

                if (fromDate.HasValue)
                {
                    parameters.Add("from", fromDate.Value.Ticks.ToString());
                }

                if (toDate.HasValue)
                {
                    parameters.Add("to", toDate.Value.Ticks.ToString());
                }

                if (parameters.Count > 0)
                {
                    uri += "?" + parameters.ToString();
                }

                HttpResponseMessage response = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));
                response.EnsureSuccessStatusCode();

                string responseContent = await response.Content.ReadAsStringAsync();

                result = JsonConvert.DeserializeObject<List<DetailedSession>>(responseContent);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while getting sum up report", ex);
            }

            return result;
        }

        /// <summary>
        /// The comment defaults to an empty string and is posted as a JSON body to the session's
        /// report URI.
        /// </summary>
        public static async Task<bool> ChangeSessionComment(int sessionId, string comment = "")
        {
            try
            {
                var uri = $"{Api.BaseUrl}/report/{sessionId}";
                var content = JsonConvert.SerializeObject(new ChangeSessionCommentRequest { Comment = comment });

                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Post, uri, content));
                response.EnsureSuccessStatusCode();

                return true;
            }
            catch (Exception ex)
            {
                log.Error($"An error occurred while changing session [id: {sessionId}] comment", ex);
                return false;
            }
        }

        /// <summary>
        /// The user name is URL-encoded before it goes into the query string; for example, "a b"
        /// becomes "a+b".
        /// </summary>
        public static async Task<ExceptionResponse> CreateResetPasswordToken(string username)
        {
            ExceptionResponse exceptionResponse = null;

            try
            {
                var uri = $"{Api.BaseUrl}/resetpassword?username={HttpUtility.UrlEncode(username)}";
                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));
                string responseContent = await response.Content.ReadAsStringAsync();
                // Parsed before the status check, so an error body is still returned as an
                // ExceptionResponse.
                exceptionResponse = JsonConvert.DeserializeObject<ExceptionResponse>(responseContent);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while trying to create a reset password token [for username: " + username + "]", ex);
            }

            return exceptionResponse;
        }

        /// <summary>
        /// Same status handling as CreateResetPasswordToken: an error reply comes back parsed and
        /// only a send or parse failure yields null.
        /// </summary>
        public static async Task<ExceptionResponse> ResetPassword(string password, string token)
        {
            ExceptionResponse exceptionResponse = null;

            try
            {
                var uri = $"{Api.BaseUrl}/resetpassword";
				var resetPasswordRequest = new ResetPasswordRequest
				{
                    Token = token,
                    Password = password
				};

                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(resetPasswordRequest)));
                string responseContent = await response.Content.ReadAsStringAsync();
                exceptionResponse = JsonConvert.DeserializeObject<ExceptionResponse>(responseContent);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while trying to reset password using token", ex);
            }

            return exceptionResponse;
        }

        public static async Task<CustomizationInfo> GetCustomizationInfos(Guid customizationId)
        {
            CustomizationInfo result = null;

            try
            {
                var uri = $"{Api.BaseUrl}/customization/{customizationId}";

                // Sent with GetAsync rather than CreateSignedMessage, so the request carries no
                // signature headers and no explicit Accept header.
                var response = await client.GetAsync(uri);
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                result = JsonConvert.DeserializeObject<CustomizationInfo>(responseContent);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while getting customization", ex);
            }

            return result;
        }

        /// <summary>
        /// localUrl is appended to the base URL after a slash. The whole response body is buffered
        /// into a byte array, and null is returned on any failure.
        /// </summary>
        public static async Task<byte[]> GetCustomizedLogo(string localUrl)
        {
            byte[] customizedLogoContent = null;

            try
            {
                var uri = $"{Api.BaseUrl}/{localUrl}";

                var response = await client.GetAsync(uri);
                response.EnsureSuccessStatusCode();

                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var ms = new MemoryStream())
                {
                    contentStream.CopyTo(ms);
                    customizedLogoContent = ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while getting customization logo content", ex);
            }

            return customizedLogoContent;
        }

        /// <summary>
        /// Returns Guid.Empty on any failure, including a body that Guid.Parse cannot read, so
        /// callers must compare the result with Guid.Empty.
        /// </summary>
        public static async Task<Guid> CreateCustomization(CreateCustomizationRequest createCustomizationRequest)
        {
            Guid responseGuid = Guid.Empty;

            try
            {
                var uri = $"{Api.BaseUrl}/customization";

                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(createCustomizationRequest)));
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                responseGuid = Guid.Parse(responseContent);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while trying to create customization", ex);
            }

            return responseGuid;
        }

        /// <summary>
        /// Like AddOrEditUserComputerAsync, it posts the object as is and returns the server's
        /// version of it, or null on failure.
        /// </summary>
        public static async Task<UserComputerFolderResponse> AddOrEditUserComputerFolder(UserComputerFolderResponse userComputerfolderResponse)
        {
            UserComputerFolderResponse result = null;

            try
            {
                var uri = $"{Api.BaseUrl}/usercomputerfolder";

				if (IsAdministrationMode)
				{
                    uri = $"{Api.BaseUrl}/usercomputerfolder/v2";
				}

                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Post, uri, JsonConvert.SerializeObject(userComputerfolderResponse)));
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                result = JsonConvert.DeserializeObject<UserComputerFolderResponse>(responseContent);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while trying to add or edit a folder", ex);
            }

            return result;
        }

        public static async Task<ExceptionResponse> DeleteUserComputerFolder(int userComputerFolderId, bool deleteRecursively = false)
        {
            ExceptionResponse exceptionResponse = null;

            try
            {
                // The deleterecursively flag travels in the query string only on this URI; the v2
                // URI below carries no such parameter.
                var uri = $"{Api.BaseUrl}/usercomputerfolder/{userComputerFolderId}?deleterecursively={deleteRecursively}";

                if (IsAdministrationMode)
                {
	                uri = $"{Api.BaseUrl}/usercomputerfolder/v2/{userComputerFolderId}";
	            }

                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Delete, uri));
                string responseContent = await response.Content.ReadAsStringAsync();
                // Parsed before the status check, so an error reply still comes back as an
                // ExceptionResponse.
                exceptionResponse = JsonConvert.DeserializeObject<ExceptionResponse>(responseContent);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                log.Error($"An error occurred while trying to delete {(deleteRecursively ? "RECURSIVELY" : "")} user computer folder [id: {userComputerFolderId}]", ex);
            }

            return exceptionResponse;
        }

        /// <summary>
        /// Always uses the non-v2 endpoint, whatever the administration mode.
        /// </summary>
        public static async Task<UserComputerResponse> GetUserComputerAsync(string remoteSupportId)
        {
            UserComputerResponse result = null;

            try
            {
                var uri = $"{Api.BaseUrl}/usercomputers/{remoteSupportId}";

                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                result = JsonConvert.DeserializeObject<UserComputerResponse>(responseContent);
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while getting computer with remote support ID: " + remoteSupportId, ex);
            }

            return result;
        }

        public static async Task<IPAddress> GetPublicIp()
        {
            IPAddress remoteIpAddress = null;

            try
            {
                var uri = $"{Api.BaseUrl}/public-ip";
                var response = await client.SendAsync(CreateSignedMessage(HttpMethod.Get, uri));
                response.EnsureSuccessStatusCode();

                // The address comes from the X-Real-IP response header, not the body, and only its
                // first value is used. If the header is missing or does not parse, null is
                // returned without an error log.
                if (response.Headers.TryGetValues("X-Real-IP", out var ipheaders) && IPAddress.TryParse(ipheaders.First(), out remoteIpAddress))
                {
                    log.Debug("Public IP address retrieved: " + remoteIpAddress.ToString());
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while retrieving public IP address", ex);
            }

            return remoteIpAddress;
        }

        /// <summary>
        /// Must run before any call that puts MachineId in a URI, since it creates that ID when it
        /// is empty. It returns without waiting for the background loads.
        /// </summary>
        public static void InitializeComputerAndUserInfo(string hashedFingerprint, int screenWidth, int screenHeight)
        {
            // If no machine ID, add a new random machine ID to the global settings
            if (string.IsNullOrEmpty(GlobalSettings.MachineId))
            {
                // Assigns a 64-character value from Password.Generate to GlobalSettings.MachineId.
                GlobalSettings.MachineId = Password.Generate(64);
            }

            // Runs on the thread pool without being awaited. ContinueWith starts
            // GetCurrentComputerAsync once RefreshUserInfoAsync completes, whether or not it
            // loaded user info, so computer info is still fetched after a failed user load.
            Task.Run(async () => await RefreshUserInfoAsync()
                                          .ContinueWith(async _ => await GetCurrentComputerAsync(hashedFingerprint)));

            // Runs right away on the calling thread, in parallel with the background loads.
            VideoSettings.Init(screenWidth, screenHeight);
        }
    }
}
