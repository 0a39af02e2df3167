/*
 * Asks a DAV server whether it supports DAV by sending an OPTIONS request to the client's URL and
 * reading the DAV response header. It also hands the cookie container given to the constructor to
 * the base client. Options accepts an error response as an answer, parses the header through
 * ExtractDavHeader, logs the outcome through Trace and reads the body to its end before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

using Common;

using Communication.Client.DAV;
using Communication.Client.DAV.Data;

namespace DORLERIA.Web.DAV
{
  public class DAVNamespaceClient: DAVClient
  {
    private readonly CookieContainer
      _cookies;

    public DAVNamespaceClient(String uri, CookieContainer cookies)
      :base(uri)
    {
      _cookies = cookies;
      return;
    }

    public override String ToString()
    {
      return(GetType().Name);
    }

    protected void Trace(String message)
    {
      ((Log.CreateDebug()).
       WithHeader("[{0,-30}] {1}", this, message)).
        Submit();
    }

    public DAVOptionsResult Options()
    {
      HttpWebRequest
        req;
      HttpWebResponse
        res;
      DAVOptionsResult
        result = new();

      try
      {
        req = CreateRequest("OPTIONS", URL);
        res = (HttpWebResponse)req.GetResponse();  
      }
      catch (Exception ex)
      {
        // A WebException that carries an HTTP response (for example a 405) is treated as the
        // server's answer, and the status check below then decides; any other failure is rethrown
        // unchanged.
        if (ex is WebException webex)
        {
          if (webex.Response is HttpWebResponse webres)
          {
            res = webres;
          }
          else
          {
            throw;
          }
        }
        else
        {
          throw;
        }
      }

      // Support is reported only for a 200 status that has a DAV header; every other case returns
      // the result built at its declaration.
      if (res.StatusCode == HttpStatusCode.OK)
      {
        if (res.GetResponseHeader("DAV") is String davhdr)
        {
          result = ExtractDavHeader(davhdr);
        }
      }

      Trace("M3423-04: DAV server " + URL.Quote() + " does" +
        (result.IsSupported ? "" : " not") + " support DAV extensions (" +
        ((Int32)res.StatusCode).ToString() + ").");

      // The body is read to its end into a stream that discards what is written, and both streams
      // are disposed before the result is returned.
      using (Stream str = res.GetResponseStream())
      using (Security.Streams.NullWriteStream nws = new())
      {
        str.CopyTo(nws);
      }

      return(result);
    }

    private DAVOptionsResult ExtractDavHeader(String argument)
    {
      HashSet<String>
        unknown = new();
      DAVOptionsResult
        result;

      result = new DAVOptionsResult();

      // Tokens are split on commas but not trimmed: "1,2" gives "1" and "2", while "1, 2" gives
      // "1" and " 2", and only an exact "1" sets IsSupported.
      foreach (String opt in argument.Split(
        ",", StringSplitOptions.RemoveEmptyEntries))
      {
        if (opt == "1")
        {
          result.IsSupported = true;
        }
        else
        {
          Trace("M3423-03: DAV option identifier " + opt.Quote() +
            " was not used.");
          unknown.Add(opt);
        }
      }

      return(result);
    }

    protected override CookieContainer AcquireCookieContainer()
    {
      // A null container given to the constructor falls back to what the base class provides.
      return(_cookies ?? base.AcquireCookieContainer());
    }
  }
}
