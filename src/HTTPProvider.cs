/*
 * Talks to an HTTP update service: it signs in, fetches a workload listing and manifests, posts
 * status and log files, and downloads files in ranged chunks into the temp folder. Authenticate
 * first tries the AuthManager ConnectionManager flow (AuthenticateWithDS), which may translate the
 * login URL and supply extra headers. It then falls back to a direct XML login post
 * (AuthenticateWithMS) when a registry address is configured. The login response's cookies go into
 * a static collection, and the translated base URL and headers into instance fields, which
 * PrepareRequest applies to later requests. Url must be set before any service call, because every
 * service URL is built by appending to it.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Globalization;
using System.Collections.Generic;
using System.Xml.Serialization;

using Citrix.DeliveryServices.Clients.AuthManager;

namespace Workload
{
  internal class HTTPProvider : IProvider, IDisposable
  {
      /// <summary>
      /// Tracing helper. Every public method returns early unless the registry flag or
      /// Tracer.Enabled is on, so no formatting work is done when both are off.
      /// </summary>
      private class Log
      {
        /// <summary>
        /// Set once by the static constructor. When false, messages still reach Tracer but not
        /// System.Diagnostics.Trace.
        /// </summary>
        private static bool enabled = false;  //  Doesn't seem possible to do this on each message, overhead is too much 
        /// <summary>
        /// Always writes to Tracer, and adds a copy prefixed "Receiver.HP:" to the diagnostics
        /// trace only when enabled is true.
        /// </summary>
        private static void _Trace (string msg)
        {
          Tracer.WriteLine (msg);
          if (enabled)
          {
            System.Diagnostics.Trace.WriteLine ("Receiver.HP:"+msg);
          }
        }
        /// <summary>
        /// Runs once before Log is first used. A missing value returns the supplied default 0, and
        /// a value that is not an Int32 leaves tracing off; only a nonzero DWORD turns it on.
        /// </summary>
        static Log ()
        {
          try
          {
            object o = Microsoft.Win32.Registry.GetValue ("HKEY_LOCAL_MACHINE\\SOFTWARE\\Citrix", "ReceiverVerboseTracingEnabled", 0);
            if ((o is Int32) &&   (Int32)o != 0)    
            {
              enabled = true;
            }
            _Trace ("Enabled=" + enabled);
          }
          catch (Exception ex)
          {
            _Trace ("Exception detecting trace state. Disable. " + ex.Message);
          }
        }
        /// <summary>
        /// Logs each cookie's name, path, value length and expiry; only the length of the value is
        /// written, so cookie contents never reach the trace.
        /// </summary>
        public static void TraceBiscuits (CookieCollection biscuits)
        {
          if (!enabled && !Tracer.Enabled) return;
          if (biscuits == null)
          {
            Trace ("No cookie collection");
            return;
          }
          Trace ("CookieCollection:");
          foreach (Cookie c in biscuits)
          {
            Trace ("{0}", c.Name);
            Trace ("   Path {0}", c.Path);
            Trace ("   Value <{0} chars>", c.Value.Length);
            Trace ("   Expiry {0} {1}", c.Expires, c.Expired ? "EXPIRED" : "");
          }

        }

        /// <summary>
        /// Logs the URI, the method and the header names only, not their values. For cookies it
        /// logs only the length of the header the container would send for this URI.
        /// </summary>
        public static void DumpRequest (HttpWebRequest req)
        {
          if (!enabled && !Tracer.Enabled) return;

          Trace ("request uri    = {0}", req.RequestUri);
          Trace ("request method = {0}", req.Method);
          foreach (string key in req.Headers.AllKeys)
          {
            Trace ("header {0}", key);
          }
          if(req.CookieContainer != null)
          {
            string s = req.CookieContainer.GetCookieHeader (req.RequestUri);
            Trace ("Container cookier header=<{0} chars>", s.Length);
          }
        }

        public static void DumpResponse (HttpWebResponse resp)
        {
          if (!enabled && !Tracer.Enabled) return;
          // Callers pass WebException.Response here, which is null for transport failures, so null
          // must be tolerated.
          if (resp == null)
          {
            Trace ("Null response");
            return;
          }
          Trace ("resp.ResponseUri={0}", resp.ResponseUri);
          Trace ("resp.StatusCode ={0}", resp.StatusCode);
          Trace ("resp.StatusDesc ={0}", resp.StatusDescription);
          // Enumerating a WebHeaderCollection yields header names, so values are not logged.
          foreach (string key in resp.Headers)
          {
            Trace ("header {0}", key);
          }
          TraceBiscuits (resp.Cookies);
        }


        /// <summary>
        /// A format string that does not match args makes String.Format throw. That exception is
        /// caught and logged together with the raw format string, so tracing never throws into the
        /// caller.
        /// </summary>
        public static void Trace (string msg, params object[] args)
        {
          if (!enabled && !Tracer.Enabled) return;  //  small perf opt? 
          try
          {
            String tmp = String.Format (msg, args);
            _Trace (tmp);
          }
          catch (Exception e)
          {
            _Trace ("Exception in trace:" + e.Message);
            _Trace ("     Format string:" + msg);
          }
        }
      }

    /// <summary>
    /// WebClient that gives each HTTP request it creates the same CookieContainer, seeded from the
    /// given collection, so login cookies travel with UploadFile.
    /// </summary>
    private class StatefulWebClient : System.Net.WebClient
    {
      private System.Net.CookieContainer m_Biscuits = new System.Net.CookieContainer();

      public StatefulWebClient(System.Net.CookieCollection biscuits)
      {
        m_Biscuits.Add(biscuits);
      }

      /// <summary>
      /// WebClient calls this for every request it makes; requests that are not HTTP get no cookie
      /// container.
      /// </summary>
      protected override System.Net.WebRequest GetWebRequest(System.Uri address)
      {
        System.Net.WebRequest request = base.GetWebRequest(address);
        if (request is System.Net.HttpWebRequest)
        {
          (request as System.Net.HttpWebRequest).CookieContainer = m_Biscuits;
        }
        return request;
      }
    }

    /// <summary>
    /// Cached sign-in state. Authenticate returns at once while it is true; SetCredentials,
    /// GetWorkload on entry and any 401 clear it.
    /// </summary>
    protected bool m_Authenticated = false;
    protected bool m_IgnoreAuthManager = false;
    protected string m_URL;
    private bool m_Disposed = false;
    /// <summary>
    /// Headers returned by the request context on the last AuthenticateWithDS loop pass.
    /// PrepareRequest adds them to every later request; null until that loop gets that far.
    /// </summary>
    private string[] m_authHeaders = null;
    /// <summary>
    /// Translated login URL with its trailing "login" cut off; once set, PrepareRequest swaps the
    /// m_URL prefix of matching requests for it.
    /// </summary>
    private string m_RewrittenURL = null;
    /// <summary>
    /// Set from the DisableCVpnUpdates registry value. When true, a translated URL whose host
    /// differs from the requested one ends the AuthManager sign-in.
    /// </summary>
    private static bool s_disableCVPN = false;

    protected LoginDoc m_Credentials = new LoginDoc();

    /// <summary>
    /// Authenticate tries AuthenticateWithDS only while this equals the current user token.
    /// SetCredentials seeds it only when it is empty. Once "AuthError" is stored it is never
    /// overwritten by SetCredentials, so later sign-ins skip that path.
    /// </summary>
    protected string m_InvalidUserTokenCopy = ""; 	

    /// <summary>
    /// Static, so shared by all instances. GetCookieFromMS replaces it wholesale on a successful
    /// login, and workload, status, manifest, log and installer requests send it.
    /// </summary>
    private static System.Net.CookieCollection c_Biscuits = new System.Net.CookieCollection();
    /// <summary>
    /// Read buffer size for TransferChunk, 1 MiB.
    /// </summary>
    private static int c_BuffSize = 1048576;
    /// <summary>
    /// Bytes asked for per range request. A 10 MiB file takes three requests: 0-4194303,
    /// 4194304-8388607 and 8388608-12582911.
    /// </summary>
    private static int c_ChunkSize = 4194304;
    protected byte[] m_Buff = new byte[c_BuffSize];

    private static String UserAgentString = "CitrixReceiver Windows/";

    /// <summary>
    /// The User-Agent becomes "CitrixReceiver Windows/&lt;major&gt;.&lt;minor&gt;
    /// &lt;assembly&gt;/&lt;version&gt; (Release)". If building it fails, a shorter string is kept.
    /// </summary>
    static HTTPProvider()
    {
      // If any step throws, the string keeps whatever was appended before the failure, at least
      // the fixed prefix.
      try
      {
        OperatingSystem o = System.Environment.OSVersion;

        Version v = o.Version;

        // For example, an OS version of 6.1 appends "6.1 ".
        UserAgentString += v.Major + "." + v.Minor + " ";

        if (System.Reflection.Assembly.GetEntryAssembly () != null) 
        {
          System.Reflection.AssemblyName a = System.Reflection.Assembly.GetEntryAssembly ().GetName ();

          UserAgentString += a.Name + "/" + a.Version.ToString ();	
        }
        else if (System.Reflection.Assembly.GetExecutingAssembly () != null) 
        {
          Log.Trace ("Can't get entry assembly, use executing assembly for user agent");
          System.Reflection.AssemblyName a = System.Reflection.Assembly.GetExecutingAssembly ().GetName ();

          UserAgentString += a.Name + "/" + a.Version.ToString ();	
        }
        else
        {
          UserAgentString += "Updater/0.0";
        }
        UserAgentString += " (Release)";
      }
      catch (Exception e)
      {
        Log.Trace ("Error setting user agent {0}", e.Message);
      }

      //Check whether the auth manager updates are enabled or disabled.
      try
      {
        // If the key is absent, rk is null and GetValue throws. A non-integer value fails the cast
        // in the same way. Both cases land in the empty catch and leave s_disableCVPN false.
        using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey ("Software\\Citrix\\Receiver", false))
        {
          try
          {
            object newUpdatesFlag = rk.GetValue("DisableCVpnUpdates");
            if (newUpdatesFlag != null)
            {
              if ((int)newUpdatesFlag > 0)
              {
                s_disableCVPN = true;
              }
            }
          }
          finally
          {
            rk.Close ();
          }
        }
      }
      catch { }
    }

    /// <summary>
    /// Failures from ConnectionManager.Initialize are ignored, so the instance can still sign in
    /// through the direct login path. The public Dispose undoes both steps.
    /// </summary>
    public HTTPProvider()
    {
      try
      {
        Citrix.DeliveryServices.Clients.AuthManager.ConnectionManager.Initialize();
        PrefPanel.MainModel.SetAuthManFlag(true);
      } 
      catch 
      {}
    }

    /// <summary>
    /// Passes true, which makes Dispose skip the PrefPanel flag reset and
    /// ConnectionManager.Uninitialize. Only an explicit Dispose call performs that teardown.
    /// </summary>
    ~HTTPProvider()
    {
      Dispose (true);
    }

    public void UseDefaultProxy ()
    {
      // DefaultWebProxy is process-wide, so this and the two methods below affect every later
      // WebRequest in the process, not just this provider.
      System.Net.WebRequest.DefaultWebProxy = System.Net.WebRequest.GetSystemWebProxy ();
    }

    public void UseNoProxy ()
    {
      // An empty WebProxy has no address, so requests go direct.
      System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy ();
    }

    /// <summary>
    /// Null or empty input gives false; otherwise the result of IPAddress.TryParse.
    /// </summary>
    public bool IsValidIP (string addr)
    {
      IPAddress ip;
      bool valid = false;
      if (string.IsNullOrEmpty (addr))
      {
        valid = false;
      }
      else
      {
        valid = IPAddress.TryParse (addr, out ip);
      }

      return valid;
    }
    public bool UseProxy (string url, string user, string pwd)
    {

      if (!IsValidIP (url) && !url.ToLower ().StartsWith ("http:") && !url.ToLower ().StartsWith ("https:"))
      {
        url = "http://" + url;
      }


      WebProxy proxy;
      try
      {
        UriBuilder suri = new UriBuilder (url);

        proxy = new WebProxy (suri.Uri);
      }
      catch (UriFormatException e)
      {
        Log.Trace ("Bad Proxy URI: {0} Err:{1}", url, e.Message);
        // Only a UriFormatException gives false; other exceptions propagate to the caller.
        return false;
      }

      // These credentials authenticate to the proxy, not to the target server.
      proxy.Credentials = new System.Net.NetworkCredential (user, pwd);

      System.Net.WebRequest.DefaultWebProxy = proxy;
      return true;
    }

    /// <summary>
    /// Replaces the whole LoginDoc and clears m_Authenticated, so the next call signs in again with
    /// the new token.
    /// </summary>
    public void SetCredentials(string user, string domain, string machine, string os, string lang)
    {
      if (string.IsNullOrEmpty (m_InvalidUserTokenCopy))
      {
        m_InvalidUserTokenCopy = user;                  //  remember for checking
      }


      LoginDoc d = new LoginDoc ();
      d.User = user;
      d.OperatingSystem = os;
      d.Machine = machine;
      d.Language = lang;
      d.ComputerDomain = domain;
      m_Authenticated = false;
      m_Credentials = d;
    }

    /// <summary>
    /// Credentials is filled field by field without new, so it is a value type and the caller gets
    /// a copy.
    /// </summary>
    public Credentials GetCredentials()
    {
      Credentials c;
      c.lang     = m_Credentials.Language;
      c.domain   = m_Credentials.ComputerDomain;
      c.user     = m_Credentials.User;
      c.os       = m_Credentials.OperatingSystem;
      c.machine  = m_Credentials.Machine;
      return c;
    }

    /// <summary>
    /// True when the response carried at least one WWW-Authenticate header; strHeaders receives
    /// them, or an empty array.
    /// </summary>
    private bool GetAuthManagerHeader (HttpWebResponse response, ref string[] strHeaders)
    {
      strHeaders = GetAuthenticationHeaders (response);

      return (strHeaders.Length > 0);
    }

    public bool Authenticate()
    {
      // Silent by default, so no sign-in UI is forced.
      return Authenticate (true);
    }

    /// <summary>
    /// Order: cached state, then AuthenticateWithDS if the token check passes and DisableDSAuth is
    /// not set, then the AuthenticateWithMS fallback if MerchServerAddress is configured.
    /// </summary>
    public bool Authenticate(bool silent)
    {

      if (m_Authenticated)
      {
        return true;
      }

      bool disableDsAuth = false;

      try
      {
        using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey ("Software\\Citrix\\Receiver", false))
        {
          try
          {
            object o = rk.GetValue ("DisableDSAuth");
            if (o != null)
            {
              // Any value above 0 disables the AuthManager path. A missing key or value leaves it
              // enabled.
              disableDsAuth = (((int)o) > 0);
            }
          }
          finally { rk.Close (); }
        }
      }
      catch
      {}

      AuthErrorCodes ret;
      if ((m_InvalidUserTokenCopy == m_Credentials.User) && (!disableDsAuth))
      {
        // AuthenticateWithDS throws for cancellation and for most errors, so those exceptions
        // leave Authenticate before the fallback. A plain failed return falls through to it.
        ret = AuthenticateWithDS (silent);
        if (ret == AuthErrorCodes.AuthCancel)
        {
          Log.Trace ("Authenticate() cancelled");
          return false;
        }
        else if (ret == AuthErrorCodes.AuthSuccess)
        {
          m_Authenticated = true;
        }
      }
      if (!m_Authenticated)
      {
        // Only a key that opens but has an empty or missing MerchServerAddress turns this off. If
        // the key itself cannot be opened, the exception is swallowed and the fallback still runs.
        bool merchServerFallback = true;    //  stays TRUE unless no MS address is configured

        try
        {
          using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey ("Software\\Citrix\\Receiver", false))
          {
            try
            {
              string s = rk.GetValue ("MerchServerAddress") as string;
              if (string.IsNullOrEmpty (s))
              {
                merchServerFallback = false;
              }
            }
            finally { rk.Close (); }
          }
        }
        catch
        {}

        if (merchServerFallback)
        {
          m_Authenticated = AuthenticateWithMS();  
        }
      }

      Log.Trace ("Authenticate() returned {0}", m_Authenticated);
      return m_Authenticated;
    }

  /// <summary>
  /// Posts the LoginDoc to Url + "login". Success means GetResponse returned without throwing,
  /// which also stored the response cookies in c_Biscuits.
  /// </summary>
  bool AuthenticateWithMS()
  {
    Log.Trace ("AuthenticatedWithMS called");
    bool authOk = false;

    if (String.IsNullOrEmpty(m_Credentials.User))
    {
      // The placeholder stays in m_Credentials.User afterwards, so later Authenticate calls
      // compare it against m_InvalidUserTokenCopy.
      m_Credentials.User = "xxx_no_token_xxx";
    }
      string[] challenges = null;

      string url = GetServiceURL("login");
      System.Net.HttpWebResponse resp;
      string error = "";
      System.Enum webExceptionInfo = null;

      if (GetCookieFromMS(url, ref challenges, out resp, out error, out webExceptionInfo))
      {
        authOk = true;  //  seemed to work...
        resp.Close ();
      }
      else 
      {
        if (resp != null)
        {
          resp.Close ();
        }
        // webExceptionInfo is set for any WebException. The new exception keeps the status but
        // carries no Response, so callers that inspect Response see null.
        if (webExceptionInfo != null)
        {
          m_InvalidUserTokenCopy = m_Credentials.User;  //  remember for checking

          throw new WebException(error, (WebExceptionStatus) webExceptionInfo); //  Expose 
        }
        // Reached for exceptions that are not WebExceptions, such as serialisation or URI errors,
        // which only fill in error.
        if (!String.IsNullOrEmpty(error))
        {
          m_InvalidUserTokenCopy = m_Credentials.User;  //  remember for checking

          throw new WebException(error);
        }
      }
    return authOk;
  }


  /// <summary>
  /// Runs the AuthManager loop. Each pass calls Prepare2 and, on Succeeded, posts the login to the
  /// translated URL and reports the outcome back to the context. The loop ends when Prepare2
  /// returns anything else or the host check fails. The final result is then mapped to a return
  /// code or an exception.
  /// </summary>
  AuthErrorCodes AuthenticateWithDS (bool silent)
  {
    Log.Trace ("AuthenticateWithDS called");

    AuthErrorCodes eRet = AuthErrorCodes.AuthFail;
    string url = GetServiceURL("login");
    string error = "";
    string[] challenges = null;

    //  Hide our token - this stops Auth Manager from decorating the URL with &u=token and 
    //  prevents tokens only used in DS authentication from showing up in the log file 
    //  (in DumpRequest)
    string origToken = m_Credentials.User;        
    // The token stays hidden until the sign-in is over, and is restored before every way out.
    m_Credentials.User = "";
    bool cvpn_ignore = false;
    // With silent false, FORCE_UI is added alongside NO_UI.
    AuthenticationFlags flags = AuthenticationFlags.NO_UI | AuthenticationFlags.ENABLE_INTERNAL_TRANSLATION;
    if (!silent)
      flags |= AuthenticationFlags.FORCE_UI;

    try
    {
      using (Connection connection = ConnectionManager.CreateConnection ("Receiver")) 
      {
        using (RequestContext requestContext = connection.CreateRequestContext (url, flags)) 
        {
          AuthenticationResult result = AuthenticationResult.Failed;
          while (true) 
          {
            Log.Trace ("AuthenticateWithDS start of loop");
            result = requestContext.Prepare2 ();
            if (result != AuthenticationResult.Succeeded) break;

            String translatedUrl = requestContext.GetTranslatedUrl ();
           //  Override check, do not use cloud vpn server if other server is registered with
            //  authmanager. Eg manual configuration
            if (s_disableCVPN)
            {
              Uri suri = null;
              Uri turi = null;
              Uri.TryCreate (translatedUrl, UriKind.Absolute, out turi);
              Uri.TryCreate (url, UriKind.Absolute, out suri);
              // Hosts are compared case-insensitively. A translated URL on a different host stops
              // the loop with Failed, and the method later throws NameResolutionFailure.
              if (Uri.Compare (suri, turi, UriComponents.Host, UriFormat.SafeUnescaped, StringComparison.InvariantCultureIgnoreCase) != 0)
              {
                result = AuthenticationResult.Failed;
                cvpn_ignore = true;
                break;
              }
            }

            string[] headers = requestContext.GetHeaders ();

            m_authHeaders = headers;
            // Assumes the translated URL still ends in "login", as url does; ".../x/login" becomes
            // ".../x/".
            m_RewrittenURL = translatedUrl.Substring(0,translatedUrl.Length - "login".Length);
            Log.Trace ("m_RewrittenURL set to " + m_RewrittenURL);
            
            HttpWebResponse response;
            System.Enum webExceptionInfo = null;
            
            // The return value is not used. A non-null response means an HTTP status was obtained,
            // whether success or an error status.
            GetCookieFromMS (translatedUrl, ref challenges, out response, out error, out webExceptionInfo); 
            if (response != null) 
            {
              // challenges holds the response headers flattened to strings, filled by
              // GetCookieFromMS. Because it is passed by ref, it keeps earlier values when a
              // response has no headers.
              requestContext.ReportHttpResponse ((uint) response.StatusCode, challenges);
              response.Close ();
            }
            else
            {
              // No response means a transport failure, so a failure reason derived from the
              // WebException status is reported instead of a status code.
              requestContext.ReportHttpFailure (WebRequestUtils.WebExceptionStatusToHttpFailureReason ((WebExceptionStatus)webExceptionInfo));

              if (challenges != null && challenges.Length > 0) 
              {
                GetAuthManagerReturnErrors (challenges, ref error);
              }
              else
              {
                result = AuthenticationResult.Failed;
                error="";
              }
            }
          }

          Log.Trace ("AuthenticateWithDS ressult=" + result);

          // Cancelled and AbandonSecurity both become AuthCancel, which is thrown below as
          // RequestCanceled. FailedNotInterested clears error so nothing is thrown. Any other
          // result's name is appended to error.
          if (result == AuthenticationResult.Cancelled)
          {
            eRet = AuthErrorCodes.AuthCancel;
          }
          else if (AuthenticationResult.Authenticated == result) 
          {
            m_Authenticated = true; 
            eRet = AuthErrorCodes.AuthSuccess;
          }
          else if (AuthenticationResult.AbandonSecurity == result)
          {
            eRet = AuthErrorCodes.AuthCancel;
          }
          else if (result == AuthenticationResult.FailedNotInterested)
          {
            error = "";
          } 
          else 
          {
            error += result;    
          }
        }
      }
    }
    catch (ConnectionException aex)
    {
      Log.Trace ("AuthenticateWithDS connection exception " + aex.Message);
      ConnectionResult reason = aex.ReasonForFailure;
      String reasonName = Enum.GetName(typeof(ConnectionResult), reason);
      // The message is combined with the enum name of the failure reason, for example "...:
      // SomeReason".
      error += aex.Message + ": " + reasonName;
    }
    catch (Exception ex)
    {
      Log.Trace ("AuthenticateWithDS exception " + ex.Message);
      error += ex.Message;
    }

    Log.Trace ("AuthenticateWithDS eRet " + eRet);

    m_Credentials.User = origToken;

    if (eRet == AuthErrorCodes.AuthFail)
    {
      // Throws unless error is empty, 12 characters or fewer, or starts with "Error (401):", which
      // is exactly 12 characters and is the prefix GetCookieFromMS writes for a 401. An
      // unauthorized login therefore returns AuthFail quietly and lets Authenticate try the
      // fallback.
      if (!String.IsNullOrEmpty (error) && error.Length > 12 && error.Substring (0, 12) != "Error (401):")
      {
        // Breaks the token match, so later Authenticate calls skip AuthenticateWithDS.
        m_InvalidUserTokenCopy = "AuthError";
        throw new WebException(String.Format("Auth Manager Error: {0}", error));
      }
    }
    else if (eRet == AuthErrorCodes.AuthCancel)
    {
      Log.Trace ("AuthenticateWithDS throw WebException RequestCanceled");
      throw new WebException ("", WebExceptionStatus.RequestCanceled); //  Pass out - PreauthCheck detects
    }

    if (cvpn_ignore)
    {
      Log.Trace ("AuthenticateWithDS bail! ");
      throw new WebException ("", WebExceptionStatus.NameResolutionFailure); //  Pass out - PreauthCheck detects
    }

    return eRet;
  }

  /// <summary>
  /// Serialises m_Credentials as XML with an empty namespace set, which suppresses the default
  /// xsi/xsd declarations, and POSTs it. Returns true only when GetResponse did not throw. Any
  /// returned resp must be closed by the caller.
  /// </summary>
  private bool GetCookieFromMS(string url, ref string[] challenges, out HttpWebResponse resp, out string error, out System.Enum webExceptionInfo)
  {
    bool ret = false;
    error = "";
    webExceptionInfo = null;

    resp = null;

    try
    {
      System.Xml.Serialization.XmlSerializer s = new System.Xml.Serialization.XmlSerializer (typeof(LoginDoc));

      System.Xml.XmlQualifiedName[] qn = new System.Xml.XmlQualifiedName[1];
      qn[0] = System.Xml.XmlQualifiedName.Empty;

      System.IO.MemoryStream m = new System.IO.MemoryStream ();
      System.Xml.XmlTextWriter w = new System.Xml.XmlTextWriter (m, System.Text.Encoding.UTF8);
      s.Serialize (w, m_Credentials, new System.Xml.Serialization.XmlSerializerNamespaces (qn));

      // Passing an empty collection, rather than null, makes PrepareRequest build a cookie
      // container and turn the "Cookie: " lines from m_authHeaders into container cookies.
      HttpWebRequest q = PreparePost (new System.Uri (url), "text/plain, application/atom+xml", new System.Net.CookieCollection ());

      try
      {
        StuffPostData (q, m.ToArray (), "text/xml");  

        Log.DumpRequest (q); 
        resp = (HttpWebResponse)q.GetResponse ();

        // Assigned to the static field, so every instance sees the newest login cookies; the
        // previous collection is replaced, not merged.
        c_Biscuits = resp.Cookies;
        Log.DumpResponse (resp);

        Log.Trace ("stored cookies:");
        Log.TraceBiscuits (c_Biscuits);

        ret = true;
      }
      catch (WebException we)
      {
        Log.Trace ("Got web exception " + we.Message);
        resp = (HttpWebResponse)we.Response;
        Log.DumpResponse (resp);

        Log.Trace ("exception status=" + we.Status);
        webExceptionInfo = we.Status;

        if (resp != null) 
        {
          error = we.Message;

          System.IO.StreamReader reader = new StreamReader(resp.GetResponseStream (), System.Text.Encoding.UTF8);
          String errorContent = reader.ReadToEnd();
          HttpStatusCode status = resp.StatusCode;
          // For a 401 the error becomes "Error (401):" followed by the response body;
          // AuthenticateWithDS relies on that prefix.
          if (status == HttpStatusCode.Unauthorized)
          {
            error = "Error (401):" + errorContent;
          }
          else
          { 
            error = we.Message;
          } 
        }
        else
        {
          error = we.Message;
        }

        ret = false;
      }
    }
    catch (Exception e)
    {
        // Failures outside the request leave resp and webExceptionInfo null and only set error.
        error = e.Message;
    }

    // challenges is updated only when a response with headers exists; otherwise the caller's value
    // stays.
    if (resp != null && resp.Headers.Count > 0)
    {
      challenges = WebRequestUtils.WebHeaderCollectionToStringArray(resp.Headers);
    } 

    return ret;
  }

  /// <summary>
  /// For each header containing "reason=", appends the text between it and the next comma, unless
  /// that text is "reportedresponseunrecognised" in any case. "x reason=Expired, y" appends
  /// "Expired". A header with no comma after the keyword adds nothing, and reasons are joined with
  /// no separator.
  /// </summary>
  void GetAuthManagerReturnErrors (string[] challenges, ref string error)
  {
    foreach (string curheader in challenges)
    {
      int indexOfReasonKeyword = curheader.IndexOf ("reason=");
      if (indexOfReasonKeyword != -1)
      {
        string  restofheader = curheader.Substring(indexOfReasonKeyword);
        int indexOfReasonEnd = restofheader.IndexOf (',');

        if (indexOfReasonEnd != -1)
        {
          // Pull out the body of the reason
          string  itemStr = restofheader.Substring(7, indexOfReasonEnd - 7);

          if (itemStr.ToLower() != "reportedresponseunrecognised")
          {
            error += restofheader.Substring(7, indexOfReasonEnd - 7);
          }
        }
      }
    }
  }

  /// <summary>
  /// Never returns null: a response without WWW-Authenticate gives an empty array.
  /// </summary>
  private static string[] GetAuthenticationHeaders (HttpWebResponse response)
  {
    string[] authHeaders = response.Headers.GetValues ("WWW-Authenticate");
    if (authHeaders == null)
    {
      return new string[0];
    } 

    return authHeaders;
  }

    #region IProvider Members

    public void SetStatus(Status stat)
    {
      // Returns quietly when sign-in fails. A 401 during the post triggers one re-sign-in and one
      // retry.
      if(!Authenticate())
      {
        return;
      }

      SetStatusInternal (stat, true);
    }

    public void AddLogFile(string fullPathName)
    {
      if (!Authenticate())
      {
        return;
      }

      AddLogFileInternal(fullPathName, true);
    }

    /// <summary>
    /// Forces a fresh sign-in on each call, then GETs Url + "packages" with platform and lang query
    /// parameters and the login cookies. With OS "win" and language "en" the URL ends
    /// "packages?platform=win&amp;lang=en". Returns "" when sign-in fails.
    /// </summary>
    public virtual string GetWorkload(bool silent)
    {
      Log.Trace ("GetWorkload() called");
      m_Authenticated = false;  //  Needed if we get called > once...force authentication

      if(!Authenticate(silent))
      {
        Log.Trace ("GetWorkload() not authenticated, exit");
        return "";
      }

      string url = GetServiceURL("packages");
      Uri uri = AddQuery(new Uri(url), "platform", m_Credentials.OperatingSystem);
      uri = AddQuery(uri, "lang", m_Credentials.Language);

      HttpWebRequest request = PrepareRequest(uri, "application/xml", c_Biscuits);
      String workloadds ="";

      try
      {    
        try
        {
          Log.DumpRequest (request);
          using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
          {
            Log.DumpResponse (response);
            HttpStatusCode statuscode = response.StatusCode;
            // GetResponse throws for 4xx and 5xx. Any other non-200 status, including a 3xx that
            // is not followed, is turned into an exception here.
            if (HttpStatusCode.OK != statuscode) 
            {
              String msg = String.Format ("GetWorkload failed with status [{0}].", 
                      statuscode.ToString());
              Log.Trace (msg);
               throw new System.Net.WebException (msg);
            }
            System.IO.StreamReader reader = new StreamReader (response.GetResponseStream(), System.Text.Encoding.UTF8);
            workloadds = reader.ReadToEnd();
            return workloadds;
          }
        }
        catch (WebException e)
        {
          // if we get 401 we must detect that and carry on... 
          // otherwise this generic error handling will swallow the auth manager probe.
          Log.Trace ("GetWorkload threw web exception {0}", e.Message);
          Log.DumpResponse (e.Response as HttpWebResponse);
          // Transport failures have no response and are rethrown unchanged.
          if (e.Response == null)
          {
            throw;
          }
          HttpStatusCode statuscode = ((HttpWebResponse)e.Response).StatusCode;
          String msg = String.Format ("GetWorkload failed with status [{0}].", 
                  statuscode.ToString ());
          Log.Trace (msg);
          if (HttpStatusCode.Unauthorized == statuscode)
          {
            // Unlike the other operations there is no retry here; the flag is only cleared before
            // rethrowing.
            m_Authenticated = false; //  Go around again
          }
          throw;  //  Pass HTTP errors out for sussing
        }
      }
      finally
      {
        Log.Trace ("GetWorkload end");
      }
    }

    public string GetInstaller(string id, string source, string filename)
    {
      // id is not used. The login cookies are sent.
      return GetFileInternal(source, filename, c_Biscuits);
    }

    public string GetFile(string source, string destination)
    {
       // Sends an empty cookie collection, so only cookies from m_authHeaders go with the request.
       return GetFileInternal(source, destination);
    }

    public virtual string GetManifest(string productID, string version, string guid)
    {
      if(!Authenticate())
      {
        return "";
      }

      return GetManifestInternal(productID, version, guid, true);
    }

    public string Url
    {
      get
      {
        return m_URL;
      }
      set
      {
        // Ensure trailing slash
        if(!value.EndsWith("/"))
        {
      	  // The trailing slash lets GetServiceURL append names directly: ".../svc" becomes
      	  // ".../svc/", then ".../svc/login".
      	  value += "/";
        }
      
        m_URL = value;
      }
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      // false marks the explicit path, which performs the AuthManager teardown. SuppressFinalize
      // then keeps the finalizer from running.
      Dispose(false);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool finalising)
    {
      // Teardown happens at most once. Only ConnectionException is swallowed; other exceptions
      // propagate.
      if(!m_Disposed)
      {
        if (!finalising)
        {
          try
          {
              PrefPanel.MainModel.SetAuthManFlag(false);
              Citrix.DeliveryServices.Clients.AuthManager.ConnectionManager.Uninitialize();
          }
          catch (ConnectionException)
          {
          }
        }
        m_Disposed = true;
      }
    }

    #endregion

    /// <summary>
    /// On a 401, signs in again once and retries with the flag false. If the retry succeeds, the
    /// call returns; if it fails, its own exception is thrown.
    /// </summary>
    private void SetStatusInternal(Status stat, bool tryReAuthentication)
    {
      try
      {
        SetStatusInternal(stat);
      }
      catch(WebException we)
      {
        // A failure without an HTTP response is rethrown without attempting sign-in.
        if (we.Response == null)
        {
          throw;
        }
        HttpStatusCode statuscode = ((HttpWebResponse)we.Response).StatusCode;
        String msg = String.Format ("SetStatusInternal failed with status [{0}].", 
                statuscode.ToString());
        Log.Trace (msg);
        if(HttpStatusCode.Unauthorized == statuscode)
        {
          m_Authenticated = false; //  Go around again

          if(tryReAuthentication)
          {
            // In the event of a 401 we reauthenticate.  
            if(!Authenticate())
            {
              throw we;
            }
          
            SetStatusInternal(stat, false); //  Don't loop forever
            return;
          }
        }
        throw;
      }
    }

    private void SetStatusInternal(Status stat)
    {
      // status
      string url = GetServiceURL("status");

      System.Xml.Serialization.XmlSerializer s = new System.Xml.Serialization.XmlSerializer(typeof(Status));

      System.Xml.XmlQualifiedName[] qn = new System.Xml.XmlQualifiedName[1];
      qn[0] = System.Xml.XmlQualifiedName.Empty;

      System.IO.MemoryStream m = new System.IO.MemoryStream();
      System.Xml.XmlTextWriter w = new System.Xml.XmlTextWriter(m, System.Text.Encoding.UTF8);
      s.Serialize(w, stat, new System.Xml.Serialization.XmlSerializerNamespaces(qn));

      HttpWebRequest req = PreparePost(new System.Uri(url), "text/xml", c_Biscuits);
      StuffPostData(req, m.ToArray(), "text/xml");
    
      using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
      {
        HttpStatusCode statuscode = response.StatusCode;
        if(HttpStatusCode.OK != statuscode) 
        {
          String msg = String.Format ("SetStatus failed with status [{0}].", 
                                        statuscode);
          Log.Trace (msg);
          throw new System.Net.WebException(msg);
        }

        System.IO.StreamReader reader = new StreamReader (response.GetResponseStream(), System.Text.Encoding.UTF8);
        String resultStr = reader.ReadToEnd();
        Log.Trace (resultStr);
      }
    }

    /// <summary>
    /// WebClient resolves "log" against BaseAddress, so Url ".../svc/" uploads to ".../svc/log" as
    /// a multipart POST. This path bypasses PrepareRequest: no URL rewrite, auth headers or
    /// User-Agent are applied.
    /// </summary>
    private void AddLogFileInternal(string fullPathName)
    {
      StatefulWebClient wc = new StatefulWebClient(c_Biscuits);
      wc.BaseAddress = m_URL;
      wc.Encoding = System.Text.Encoding.UTF8;
      wc.UploadFile( "log", fullPathName);
    }

    /// <summary>
    /// Same single-retry rule as SetStatusInternal: a 401 causes one new sign-in and one retry,
    /// whose success ends the call.
    /// </summary>
    private void AddLogFileInternal(string fullPathName, bool tryReAuthentication)
    {
      try
      {
        AddLogFileInternal(fullPathName);
      }
      catch(WebException we)
      {
        // A failure without an HTTP response is rethrown without attempting sign-in.
        if (we.Response == null)
        {
          throw;
        }
        HttpStatusCode statuscode = ((HttpWebResponse)we.Response).StatusCode;
        String msg = String.Format ("AddLogFile failed with status [{0}].", 
                statuscode.ToString ());
        Log.Trace (msg);
        if(HttpStatusCode.Unauthorized == statuscode)
        {
          m_Authenticated = false; //  Go around again

          if(tryReAuthentication)
          {
            // In the event of a 401 we reauthenticate.  
            if(!Authenticate())
            {
              throw we;
            }
            AddLogFileInternal (fullPathName, false); //  Don't loop forever
            return;
          }
        }
        throw;
      }
    }

    private string GetFileInternal(string source, string destination)
    {
        // Sends an empty cookie collection rather than the login cookies.
        return GetFileInternal(source, destination, new CookieCollection());
    }

    /// <summary>
    /// Downloads source into a file under the temp folder, resuming from an existing file's length.
    /// Range requests are appended until GetChunk reports no more, and the full local path is
    /// returned. An empty source or destination throws before any network call.
    /// </summary>
    private string GetFileInternal(string source, string destination, CookieCollection biscuits)
    {
      if(destination.Length == 0)
      {
        throw new ArgumentException("Empty target file.", "destination");
      }
    
      if(source.Length == 0)
      {
        throw new ArgumentException("Empty source location.", "source");
      }

      Uri file = new Uri(source);
    
      // create a temp file and save the stream to it
      string tempRoot = Path.GetFullPath(Path.GetTempPath());
      if (!tempRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
      {
        // The trailing separator keeps a sibling folder whose name merely begins with the temp
        // folder's name from passing the prefix check below.
        tempRoot += Path.DirectorySeparatorChar;
      }
      string localFile = Path.GetFullPath(Path.Combine(tempRoot, destination));
      // Relative parts are resolved first, so a destination like "..\x" lands outside the temp
      // folder and is rejected, while "sub\a.msi" is accepted.
      if (!localFile.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
      {
        throw new ArgumentException("Target file must lie inside the temporary folder.", "destination");
      }
      Log.Trace ("GetInstaller to file:"+localFile);
    
      FileInfo fi = new FileInfo(localFile);
      // Creates any subfolders named in destination.
      fi.Directory.Create();
    
      using(FileStream fs = new FileStream(localFile, 
                                           FileMode.OpenOrCreate, 
                                           FileAccess.Write, 
                                           FileShare.None))
      {
        int cur = 0;
        if (fi.Exists)
        {
          if (fi.Length > Int32.MaxValue)
          {
            Log.Trace (String.Format("File {0} is {1} bytes, and already too large - limit is {2} bytes.", 
                         localFile, fi.Length, Int32.MaxValue));
            throw new System.ArgumentOutOfRangeException ();
          }
          // An existing file's length becomes the resume offset and the stream is positioned
          // there. A new file yields 0.
          cur = (int)fi.Length;
          fs.Seek (cur, SeekOrigin.Begin);
        }
        // True only on the first request of a resume. A 416 without Content-Range then means the
        // file was already complete.
        bool checkForAlreadyGotIt = (cur > 0);
        while(GetChunk(file, cur, cur + c_ChunkSize - 1, fs, checkForAlreadyGotIt, biscuits))
        {
          checkForAlreadyGotIt = false;
          // cur advances by a full chunk even if the server sent fewer bytes; GetChunk returns
          // false once the total is reached.
          cur += c_ChunkSize;
        }
      }
    
      return localFile;
    }

    private string GetManifestInternal(string productID, string version, string guid, bool tryReAuthentication)
    {
      try
      {
        return GetManifestInternal(productID, version, guid);
      }
      catch(WebException we)
      {
        // A failure without an HTTP response is rethrown without attempting sign-in.
        if (we.Response == null) 
        { 
          throw we;
        }
        HttpStatusCode statuscode = ((HttpWebResponse)we.Response).StatusCode;
        String msg = String.Format ("GetManifestInternal failed with status [{0}].", 
                                    statuscode.ToString());
        Log.Trace (msg);

        if(HttpStatusCode.Unauthorized == statuscode)
        {
          m_Authenticated = false; //  Go around again

          if(tryReAuthentication)
          {
            // In the event of a 401 we reauthenticate.  
            if(!Authenticate())
            {
              throw we;
            }
          
            return GetManifestInternal(productID, version, guid, false); //  Don't loop forever
          }
        }
        throw;
      }
    }

    public string GetContent(string url)
    {
      // Any http or https URL is accepted. No cookie container is set, but URL rewriting and
      // m_authHeaders, including their "Cookie: " lines as raw headers, still apply through
      // PrepareRequest.
      Uri uri = new Uri(url);
      if (Uri.UriSchemeHttp != uri.Scheme && Uri.UriSchemeHttps != uri.Scheme)
      {
        throw new System.ArgumentException("Protocol must be http or https.", "url");
      }

      HttpWebRequest request = PrepareRequest(uri, "text/xml");

      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
      {
      	HttpStatusCode statuscode = response.StatusCode;
        if(HttpStatusCode.OK != statuscode)
        {
          String msg = String.Format ("GetContent failed with status [{0}].", 
                                      statuscode.ToString ());
          Log.Trace (msg);
          throw new System.Net.WebException(msg);
        }            

        System.IO.StreamReader reader = new StreamReader (response.GetResponseStream(), System.Text.Encoding.UTF8);
        String result = reader.ReadToEnd();

        return result;
      }
    }

    private string GetManifestInternal(string productID, string version, string guid) 
    {
      // GETs Url + "manifests?installerId=<guid>" with the login cookies; product ID and version
      // travel as custom headers.
      string url = GetServiceURL("manifests");
      Uri uri = AddQuery(new Uri(url), "installerId", guid);

      HttpWebRequest request = PrepareRequest(uri, "application/xml", c_Biscuits);
      request.Headers.Add ("ProductID", productID);
      request.Headers.Add ("ProductVersion", version);

      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
      {
        HttpStatusCode statuscode = response.StatusCode;
        if(HttpStatusCode.OK != statuscode) 
        {
          String msg = String.Format ("GetManifest failed with status [{0}].", 
                                      statuscode.ToString());
          Log.Trace (msg);
          throw new System.Net.WebException(msg);
        }

        System.IO.StreamReader reader = new StreamReader (response.GetResponseStream(), System.Text.Encoding.UTF8);
        String manifestFromDS = reader.ReadToEnd();

        return manifestFromDS;
      }
    }

    // URL cosntruction
    private string GetServiceURL(string service)
    {
      // Plain concatenation that relies on the Url setter's trailing slash.
      return m_URL + service;
    }

    private static Uri AddQuery(Uri url, string name, string value)
    {
      // An empty value leaves the URL unchanged, so a missing language adds no lang parameter.
      if (value.Length > 0)
      {
        return AddQuery(url, String.Format("{0}={1}", name, value));
      }

      return url;
    }

  	private static Uri AddQuery(Uri url, string query)
    {
      UriBuilder ub = new UriBuilder(url);
      // UriBuilder.Query includes the leading "?" and its setter adds one, so Substring(1) strips
      // it first: "?platform=win" plus "lang=en" gives "platform=win&lang=en". A bare "?" counts
      // as no query.
      if (null != ub.Query && ub.Query.Length > 1)
      {
    		ub.Query = ub.Query.Substring(1) + "&" + query;
      }
      else
      {
        ub.Query = query;
      }
      return ub.Uri;                                          
    }

    private HttpWebRequest PreparePost(Uri uri, 
      String acceptType, System.Net.CookieCollection biscuits)
    {
      HttpWebRequest req = PrepareRequest(uri, acceptType, biscuits);        
      req.Method = "POST";

      return req;
    }

    private HttpWebRequest PrepareRequest(Uri uri, string acceptType)
    {
        return PrepareRequest(uri, acceptType, null);
    }

    /// <summary>
    /// Builds a GET with accept type, User-Agent, Accept-Language, a Version header, optional
    /// cookies and the AuthManager headers. Requests under m_URL are first moved onto the rewritten
    /// base.
    /// </summary>
    private HttpWebRequest PrepareRequest(Uri uri, string acceptType, 
      CookieCollection biscuits)
    {
      Log.Trace ("----prepare request ----");
      string s = uri.ToString ();
      Log.Trace ("rawuri is {0}" , s);
      Log.Trace("m_RewrittenURL is {0}",m_RewrittenURL);
      Log.Trace("m_URL is {0}", m_URL); 

      // With m_URL ".../svc/" and rewritten base ".../gw/svc/", ".../svc/packages" becomes
      // ".../gw/svc/packages". The second test skips URLs already on the rewritten base. Both
      // comparisons are case-insensitive.
      if(m_RewrittenURL != null && 
         s.StartsWith(m_URL,StringComparison.InvariantCultureIgnoreCase) &&
         !s.StartsWith (m_RewrittenURL,StringComparison.InvariantCultureIgnoreCase))
      {
        Log.Trace ("Rewrite URL from {0}",uri);
        s = m_RewrittenURL + s.Substring(m_URL.Length);
        uri = new Uri (s);
        Log.Trace ("Rewrite URL to   {0}",uri);
      }

      HttpWebRequest req = (HttpWebRequest) WebRequest.Create (uri);
      req.Accept    = acceptType;
      req.Method    = "GET";
      req.UserAgent = UserAgentString;
      // Redirects are not followed, so a 3xx comes back as a response and fails the callers' 200
      // checks.
      req.AllowAutoRedirect = false;

      CultureInfo ci = CultureInfo.CurrentUICulture;
      // For UI culture en-GB this sends "en-GB,en".
      req.Headers.Add(HttpRequestHeader.AcceptLanguage, String.Format("{0},{1}",
      	                                                              ci.Name, ci.Parent.Name));

        // Add the CookieContainer                   

      if (biscuits != null)
      {
        Log.Trace ("---> Process biscuits");
        req.CookieContainer = new System.Net.CookieContainer();


        if (m_authHeaders != null)
        {
          // Parse the input headers list for any headers starting with "Cookie"
          foreach (String curheader in m_authHeaders)
          {
            // "Cookie: a=1; b=2" becomes cookies a and b with path "/" and the request host as
            // domain. Names are trimmed; values are kept as they are.
            if (curheader.StartsWith ("Cookie: "))
            {
              //Strip away outside shell of header:
              string cookies = curheader.Substring ("Cookie: ".Length);
              //Split each individual header into key,value pair   
              string[] pairs = cookies.Trim ().Split (';');
              foreach (string p in pairs)
              {
                //Split each key pair into key and value
                int index = p.IndexOf ('=');
                string key = p.Substring (0, index).Trim ();
                string value = p.Substring (index + 1);
                string domain = req.RequestUri.Host;
                Log.Trace ("Add Cookie to container dom=" + domain + " name=" + key);
                Cookie c = new Cookie (key, value, "/", domain);
                req.CookieContainer.Add (c);
              }
            }
          }
        }
        // The given collection is added after the header cookies.
        req.CookieContainer.Add(biscuits);
      }

      req.Headers.Add("Version", "1.0");

      // Add all of the auth manager challenges to the request
      //  This from authed vpn session auth cookie...
      if (m_authHeaders != null)
      {
        foreach (string curheader in m_authHeaders)
        {
          // When a container is in use, "Cookie: " lines were already turned into cookies above
          // and are skipped. When biscuits is null they go out as raw headers.
          if (curheader.StartsWith ("Cookie: ") && biscuits != null)
          {
            Log.Trace ("Skip cookie header");
            continue;
          }
          Log.Trace ("Add header "+curheader.Split (':')[0]);
          // Each entry must be in "Name: value" form, as Headers.Add(string) expects.
          req.Headers.Add (curheader);
        }
      }

      return req;
    }

    /// <summary>
    /// Must run before GetResponse; the body length is declared up front and written in one piece.
    /// </summary>
    private void StuffPostData(HttpWebRequest req, byte[] form, string contentType)
    {
      req.ContentType = contentType;
      req.ContentLength = form.Length;

      Stream reqStream = req.GetRequestStream();
      reqStream.Write(form, 0, form.Length);
      reqStream.Close();
    }

    private void TransferChunk (HttpWebResponse resp, Stream o)
    {
      int count = 0;
      // Copies through m_Buff until Read returns 0, so the whole body of this response is written
      // to o.
      while ((count = resp.GetResponseStream().Read (m_Buff, 0, m_Buff.Length)) > 0) 
      {
        o.Write (m_Buff, 0, count);
      }
    }

    /// <summary>
    /// Fetches bytes start..end into o and returns true when more remain. A 200 means the server
    /// ignored the range and sent the whole file, which is written from position 0. A 206 is
    /// appended. A 416 ends the download when the file is already complete.
    /// </summary>
    private bool GetChunk(Uri url, int start, int end, Stream o, bool gotItCheck, System.Net.CookieCollection biscuits)
    {
      HttpWebRequest req = PrepareRequest(url, "application/octet-stream, application/xml, text/xml", biscuits);
      req.AddRange(start, end);    
      try
      {
        using(HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
        {
          HttpStatusCode statuscode = resp.StatusCode;
          if(HttpStatusCode.OK == statuscode)
          {          
            o.Position = 0;
            TransferChunk (resp, o);

            return false;
          }
          else if (HttpStatusCode.PartialContent == statuscode)
          {
            TransferChunk (resp, o);

            // return true if there is more
            // Content-Range: bytes xx-yy/total
            string tstr = resp.Headers["Content-Range"].Substring(resp.Headers["Content-Range"].IndexOf('/') + 1);
            try 
            {
              int total = Int32.Parse(tstr);
              // With end 4194303 and total 10485760 more remains; once end reaches 10485759 or
              // beyond, the loop stops.
              return ((end) < total - 1);  
            }
            catch (OverflowException)
            {
              Log.Trace (String.Format("Download size is \"{0}\" bytes.  Limits are {1} to {2} bytes.  Ending download.", 
                           tstr, Int32.MinValue, Int32.MaxValue));
              throw new System.ArgumentOutOfRangeException();
            }
          }
          else
          {
            String msg = String.Format ("GetInstaller failed with status [{0}].", 
                                 statuscode.ToString ());
            Log.Trace (msg);
            throw new System.Net.WebException(msg);
          }
        }
      }
      catch(WebException e)
      {
        if (e.Response == null)
        {
          throw;
        }
        HttpStatusCode statuscode = ((HttpWebResponse)e.Response).StatusCode;
        // If we ask for 250-500 and the file is 300 as of the below, explicitly test for that
        // This is due to it being easier than not to do it 
        if(HttpStatusCode.RequestedRangeNotSatisfiable == statuscode)
        {
          WebResponse wr = e.Response;
          if (wr.Headers["Content-Range"] != null)
          {
            int total = Int32.Parse(wr.Headers["Content-Range"].Substring(wr.Headers["Content-Range"].IndexOf('/') + 1));
            if(total <= start)
            {
              return false;
            }
          }
          else if (gotItCheck)
          {
            return false;
          }
        }
        throw;
      }
    }

    private string UTF8ToString(byte[] data)
    {
      // Decodes UTF-8 bytes to a string; the encoder below does the reverse.
      return new UTF8Encoding().GetString(data);
    }

    private byte[] StringToUTF8(string str)
    {
      return new UTF8Encoding().GetBytes(str);
    }
  }
}
