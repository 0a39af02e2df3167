/*
 * Builds the task object for an incoming web request. It takes the API method from the first path
 * segment or the HTTP verb, attaches an authorization ticket to the call context, and maps the
 * method to one of the CUBE task classes. The ticket comes from the host's security context when
 * there is one, otherwise from a bearer token checked by the database accessor, otherwise it is an
 * anonymous ticket. Unknown methods throw an ArgumentException.
 */
using System;
using System.Linq;
using System.Web;

namespace DRATAVEL.Network
  {
  using Abstract;
  using Common;
  using Host;
  using Security;
  using Communication.Interfaces.HTTP;

  internal static class WebTaskFactory
    {
    /// <summary>
    /// This static field can be changed at run time; setting it to true logs each created task with
    /// its routing attributes.
    /// </summary>
    public static bool ShowVerbose = false;

    public static WebTask Create(WebCallContext cc)
      {
      WebTask retval = null;
      var hc = cc.HttpContext;
      var rq = hc.Request;

      var rat = new RoutingAttributes
        {
        RequestContentType = rq.ContentType,
        PathSegments       = GetApplicationRelativePath(rq),
        HttpMethod         = rq.HttpMethod,
        };
      rat.APIMethod = GetAPIMethod(rat);
      rat.RawAuthorization = rq.Headers["Authorization"];

      if (hc is IHttpContextSecurity ctx && ctx.SecurityContext is IAuthorizationTicket ticket)
        {
        cc.Ticket = ticket;
        }
      else if (GetAccessToken(rat.RawAuthorization) is string token)
        {
        rat.AccessToken = token;
        cc.Ticket = cc.Dispatcher.GetDatabaseAccessor(null).AuthCheck(rat.AccessToken);
        }
      else
        {
        cc.Ticket = new AuthorizationTicket { UserName = "anonymous" };
        }

      // Unauthenticated callers are not rejected here; they get an X-Auth-Status header of
      // "anonymous", and the task is still created.
      if (!cc.Ticket.IsAuthenticated) hc.Response.AddHeader("X-Auth-Status", "anonymous");

      switch (rat.APIMethod)
        {
        case "STATUS"    : retval = new CUBE_STATUS   (cc);                    break;
        case "AUTH"      : retval = new CUBE_AUTH     (cc);                    break;
        case "ATTACH"    : retval = new CUBE_ATTACH   (cc);                    break;
        case "DELETE"    : retval = new CUBE_DELETE   (cc);                    break;
        case "GET"       : retval = new CUBE_GET      (cc, rat.PathSegments);  break;
        case "HEAD"      : retval = new CUBE_HEAD     (cc);                    break;
        case "MANIFEST"  : retval = new CUBE_MANIFEST (cc);                    break;
        case "QUERY"     : retval = new CUBE_QUERY    (cc);                    break;
        case "RETAIN"    : retval = new CUBE_RETAIN   (cc);                    break;
        // POST and PUT both produce a CUBE_PUT task.
        case "POST"      : retval = new CUBE_PUT      (cc);                    break;
        case "PUT"       : retval = new CUBE_PUT      (cc);                    break;
        case "SUBSCRIBE" : retval = new CUBE_SUBSCRIBE(cc);                    break;
        case "PULL"      : retval = new CUBE_PULL     (cc);                    break;
        case "PUSH"      : retval = new CUBE_PUSH     (cc);                    break;
        case "OPTIONS"   : retval = new CUBE_OPTIONS  (cc);                    break;
        default          : throw new ArgumentException($"E4265-15: CUBE web API method {rat.APIMethod} not supported.");
        }

      if (ShowVerbose)
        Log.CreateDebug()
          .WithHeader($"M4267-14: CUBE web API task [{retval}] {rat.PathSegments.ToSeparatorList("/")}:")
          .WithFormattedData(rat)
          .Submit();

      return retval;
      }

    private static string GetAPIMethod(RoutingAttributes rat)
      {
      var rv = rat.HttpMethod;
      // A first segment without a dot overrides the verb: "/QUERY/x" sent with GET gives "QUERY",
      // while "/file.txt" keeps "GET", and an empty path also keeps the verb.
      if (rat.PathSegments.FirstOrDefault() is string seg0 && seg0.Length > 0 && !seg0.Contains('.')) rv = seg0;
      return rv;
      }

    private static string[] GetApplicationRelativePath(HttpRequestBase request)
      {
      var apppath = request.ApplicationPath;
      var reqpath = request.Path;
      // For an application path of "/app" and a request path of "/app/GET/a", the remainder
      // "/GET/a" is what PathBuilder.Parse receives.
      if (!reqpath.StartsWith(apppath)) throw new ApplicationException("E4267-15: unexpected request path.");
      return PathBuilder.Parse(reqpath[apppath.Length..]).ToArray();
      }

    private static string GetAccessToken(string argument)
      {
      string retval = null;
      if (!string.IsNullOrWhiteSpace(argument))
        {
        // The header is split at a space into at most two parts and the scheme is lowercased
        // before the comparison, so "Bearer abc" and "bearer abc" both yield "abc"; a scheme with
        // no token yields null.
        var auth = argument.Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (auth.Length > 0)
          {
          var scheme = auth[0].ToLower();
          if ("bearer" == scheme && auth.Length > 1) retval = auth[1];
          }
        }

      return retval;
      }

    private class RoutingAttributes
      {
      public string   RequestContentType;
      public string[] PathSegments;
      public string   HttpMethod;
      public string   APIMethod;
      public string   RawAuthorization;
      public string   AccessToken;
      }
    }
  }
