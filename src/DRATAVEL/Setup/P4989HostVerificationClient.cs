/*
 * Client side of a two-step host verification exchange with the service at Location. Initiate
 * probes Location with a GET, then posts a "verify-initiate" JSON request holding ServiceURL, the
 * nonce and the action; the reply must contain an access token and a verification code, and the
 * token is kept in AccessToken. Verify posts "verify-promote" and succeeds only when the reply's
 * Disposition equals 1. Both steps send the same nonce, created once per instance, so one instance
 * should run both steps.
 */
using System;
using _P4989 = Security.P4989;
using DORLERIA.Security.Abstract;
using System.Threading.Tasks;
using System.Net.Http;
using Common;
using System.Text;
using Newtonsoft.Json;

namespace  DRATAVEL.Setup
{
   public class P4989HostVerificationClient : DigidServiceClient
   {
      public _P4989.HostVerificationResponse Response { get; private set; }

      public string ServiceURL { get; set; }

      public string ClientNonce { get;  }

      public string ContentType => "application/vnd.altatro.hvp";

      public P4989HostVerificationClient()
      {
         // Get-only, so the nonce stays fixed for the lifetime of the instance.
         ClientNonce = CreateNonce(16);
      }

      public async Task Initiate()
      {
         var hc = CreateHttpClient();

         HttpResponseMessage rh;
         HttpContent hr;
         
         // The GET only has to succeed; its body is discarded.
         rh = await hc.GetAsync(Location); rh.EnsureSuccessStatusCode();

         hr = CreateEncodedRequest("verify-initiate");

         rh = await hc.PostAsync(Location, hr); 
         
         rh.EnsureSuccessStatusCode();

         EnsureJsonContentType(rh);

         string s = await rh.Content.ReadAsStringAsync();
         
         Trace(true, $"M4989-05: HOSTV client ----> (initiate)", s);
         
         Response = JsonConvert.DeserializeObject<_P4989.HostVerificationResponse>(s);

         // A reply missing either the token or the code fails the whole initiation.
         if ((null != Response.AccessToken) && (null != Response.VerificationCode))
         {
            AccessToken = Response.AccessToken;
         }
         else
         {
            throw new ApplicationException($"E4989-03: host verification request was not satisfied.");
         }
      }

      private void EnsureJsonContentType(HttpResponseMessage rh)
      {
         // Limit is 65536 bytes; with no Content-Length header the lifted comparison with null is
         // false, so such replies pass.
         const long MAXWIDTH = 64 * 1024;

         if ((MAXWIDTH) < rh.Content.Headers.ContentLength)
         {
            throw new ApplicationException($"E4989-29: response content overflow.");
         }

         string ct = rh.Content.Headers.ContentType?.MediaType;

         // Accepts plain JSON or the vendor type; a missing content type yields null and is
         // rejected.
         if ((ct != "application/json") && (ct != ContentType))
         {
            throw new ApplicationException($"E4989-29: response content-type mismatch ({ct}).");
         }
      } // function

      public async Task Verify()
      {
         var hc = CreateHttpClient();

         var hr = CreateEncodedRequest("verify-promote");

         var rh = await hc.PostAsync(Location, hr);

         rh.EnsureSuccessStatusCode();

         var s = await rh.Content.ReadAsStringAsync();
         
         Trace(true, $"M4989-17: HOSTV client ----> (promote)", s);

         var rq = JsonConvert.DeserializeObject<_P4989.HostVerificationResponse>(s);
         // Any Disposition other than 1 throws, carrying the service's error message.
         if (1 != rq.Disposition)
         {
            string e = rq.ErrorMessage;
            throw new ApplicationException($"E4989-27: host verification failed:\n{e}");
         }
      }

      private HttpContent CreateEncodedRequest(string action)
      {
         string s = JsonConvert.SerializeObject(new _P4989.HostVerificationRequest() { ServiceURL = ServiceURL, ClientNonce = ClientNonce, Action = action});

         // The body is sent with the vendor media type, not application/json.
         HttpContent rh = new StringContent(s, Encoding.UTF8, ContentType);

         Trace(true, $"M4989-05: HOSTV client <----  to {Location.ToString().Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} ...", s);

         return rh;
      }
   }
}
