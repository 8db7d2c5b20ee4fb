// Stand-in for the outside sign-in library (auth manager) that src/HTTPProvider.cs, src/LoginDoc.cs
// and src/StandAloneProvider.cs import. It holds only what HTTPProvider calls: a request context
// lets the first request go through unchanged, and reports the sign-in as done once the server
// has answered it with a 2xx status.
using System;
using System.Collections.Generic;
using System.Net;
using Citrix.DeliveryServices.Clients.AuthManagerUtils;

namespace Citrix.DeliveryServices.Clients.AuthManagerUtils
{
    public enum HttpFailureReason
    {
        Unknown,
        NameResolutionFailure,
        ConnectFailure,
        Timeout,
        SecureChannelFailure
    }
}

namespace Citrix.DeliveryServices.Clients.AuthManager
{
    [Flags]
    public enum AuthenticationFlags
    {
        NO_UI = 1,
        ENABLE_INTERNAL_TRANSLATION = 2,
        FORCE_UI = 4
    }

    public enum AuthenticationResult
    {
        Failed,
        Succeeded,
        Authenticated,
        Cancelled,
        AbandonSecurity,
        FailedNotInterested
    }

    public enum ConnectionResult
    {
        NotInitialized
    }

    public class ConnectionException : Exception
    {
        public ConnectionException(string message, ConnectionResult reason) : base(message)
        {
            ReasonForFailure = reason;
        }

        public ConnectionResult ReasonForFailure { get; private set; }
    }

    public static class ConnectionManager
    {
        private static bool s_initialized;

        public static void Initialize()
        {
            s_initialized = true;
        }

        public static void Uninitialize()
        {
            s_initialized = false;
        }

        public static Connection CreateConnection(string name)
        {
            if (!s_initialized)
            {
                throw new ConnectionException("Auth manager is not initialized", ConnectionResult.NotInitialized);
            }
            return new Connection();
        }
    }

    public class Connection : IDisposable
    {
        internal Connection()
        {
        }

        public RequestContext CreateRequestContext(string url, AuthenticationFlags flags)
        {
            return new RequestContext(url);
        }

        public void Dispose()
        {
        }
    }

    public class RequestContext : IDisposable
    {
        private readonly string m_Url;
        private AuthenticationResult m_Next = AuthenticationResult.Succeeded;

        internal RequestContext(string url)
        {
            m_Url = url;
        }

        public AuthenticationResult Prepare2()
        {
            return m_Next;
        }

        public string GetTranslatedUrl()
        {
            return m_Url;
        }

        public string[] GetHeaders()
        {
            return new string[0];
        }

        public void ReportHttpResponse(uint status, string[] headers)
        {
            m_Next = (status >= 200 && status < 300) ? AuthenticationResult.Authenticated : AuthenticationResult.Failed;
        }

        public void ReportHttpFailure(HttpFailureReason reason)
        {
            m_Next = AuthenticationResult.Failed;
        }

        public void Dispose()
        {
        }
    }

    public static class WebRequestUtils
    {
        public static HttpFailureReason WebExceptionStatusToHttpFailureReason(WebExceptionStatus status)
        {
            switch (status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return HttpFailureReason.NameResolutionFailure;
                case WebExceptionStatus.ConnectFailure:
                    return HttpFailureReason.ConnectFailure;
                case WebExceptionStatus.Timeout:
                    return HttpFailureReason.Timeout;
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.TrustFailure:
                    return HttpFailureReason.SecureChannelFailure;
                default:
                    return HttpFailureReason.Unknown;
            }
        }

        public static string[] WebHeaderCollectionToStringArray(WebHeaderCollection headers)
        {
            List<string> lines = new List<string>();
            foreach (string name in headers.AllKeys)
            {
                foreach (string value in headers.GetValues(name))
                {
                    lines.Add(name + ": " + value);
                }
            }
            return lines.ToArray();
        }
    }
}
