/*
 * Handles SVTP voucher requests carried as XML. The root element's namespace must be the topup
 * service's, its local name selects inquiry, push or setup, and its attributes become a quota
 * request for the calling user. Each handler passes the request to a database accessor's Quota
 * call, and any failure becomes a response carrying only an error message. Each handled request is
 * logged in the finally block with the raw XML, the request and the result, and the response is
 * encoded as a single VoucherStatus element.
 */
using System;
using System.Linq;
using System.Xml;

using Common;
using Common.Xml;

using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Converters;
using DRATAVEL.Diagnostics;
using DRATAVEL.Security;

namespace DRATAVEL.Network.Services
  {
  internal static class CUBEVoucherFunction
    {
    public static byte[] Accept(IFunctionCallContext fcc, byte[] content)
      {
      QuotaResponse result = null;
      QuotaRequest request = null;
      Exception error = null;

      var xd = new XmlDocument();
      // Parsing happens before the try block, so unreadable content throws out of Accept instead
      // of becoming an error response.
      xd.LoadBinary(content);
      var xn = xd.DocumentElement;
      var ns = xn.NamespaceURI;

      try
        {
        if (ns != "quasadex:service:topup-4959") throw new NotSupportedException($"E4959-03: document type {ns.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not accepted.");

        // An element name that does not parse as a QuotaAction fails here with E4960-01, so the
        // E4959-04 default is reached only for names that do parse but have no case below.
        request = QuotaRequestFromXml(fcc, xn);

        switch (xn.LocalName)
          {
          case "VoucherInquiry": result = Inquiry  (fcc, request); break;
          case "VoucherPush"   : result = Transact (fcc, request); break;
          case "VoucherSetup"  : result = Setup    (fcc, request); break;
          default              : throw new NotSupportedException($"E4959-04: request {xn.LocalName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not accepted.");
          }
        }
      catch (Exception x)
        {
        error = x.PruneToSignificant();
        result = new QuotaResponse { ErrorMessage = error.ToSummaryString() };
        }
      finally
        {
        Log
          .Create(error is null ? LogSeverity.information : LogSeverity.warning)
          .WithHeader($"E5026-07: CUBE repository SVTP request" + (error is null ? " successful" : $" error: {error.Message}"))
          .WithExceptionData(error)
          .WithData(xd.OuterXml)
          .WithFormattedData(request)
          .WithFormattedData(result)
          .Submit();
        }
        
      return EncodeResponse(result);
      }

    /// <summary>
    /// Function: accept an SVTP "VoucherSetup" request.  The caller must hold full access.
    /// </summary>
    static QuotaResponse Setup(IFunctionCallContext fcc, QuotaRequest qq)
      {
      CUBEFunctionDriver.CheckAccess(fcc, PermissionLevel.All);
      // Setup uses an accessor obtained from the dispatcher with a null argument, not the caller's
      // own accessor.
      var db = fcc.Dispatcher.GetDatabaseAccessor(null);
      return db.Quota(qq);
      }

    /// <summary>
    /// Function: accept an SVTP "VoucherPush" request.  The affected user is the caller, whose cached
    /// access is invalidated after the transfer.
    /// </summary>
    static QuotaResponse Transact(IFunctionCallContext fcc, QuotaRequest qq)
      {
      var qr = fcc.DA.Quota(qq);
      var dp = (ICubeRepositoryDispatcher)fcc.Dispatcher;
      // The cast requires the dispatcher to implement ICubeRepositoryDispatcher; if it does not,
      // the InvalidCastException is caught in Accept and returned as an error response.
      dp.InvalidateAccess(new[] { qq.AffectedUserName });
      return qr;
      }

    /// <summary>
    /// Function: accept an SVTP "VoucherInquiry" request.
    /// </summary>
    static QuotaResponse Inquiry(IFunctionCallContext fcc, QuotaRequest qq)
      {
      return fcc.DA.Quota(qq);
      }

    static byte[] EncodeResponse(QuotaResponse qr)
      {
      var xd = new XmlDocument();
      var xr = xd.CreateElement("VoucherStatus");
      xd.AppendChild(xr);
      // Attributes are written only for values that are present: the error message when set, the
      // six figures from the first VoucherStatus item, and VoucherID only when it is non-zero.
      if (qr.ErrorMessage is string em) xr.SetAttribute("ErrorMessage", em);
      if (qr.Items is not null)
        {
        var vs = qr.Items.OfType<VoucherStatus>().FirstOrDefault();
        if (vs is not null)
          {
          xr.WriteAttributeInt64("CapacityLimit", vs.CapacityLimit);
          xr.WriteAttributeInt64("CapacityPurchased", vs.CapacityPurchased);
          xr.WriteAttributeInt64("CapacityUsed", vs.CapacityUsed);
          xr.WriteAttributeInt64("QuotaLimit", vs.QuotaLimit);
          xr.WriteAttributeInt64("QuotaPurchased", vs.QuotaPurchased);
          xr.WriteAttributeInt64("QuotaUsed", vs.QuotaUsed);
          if (vs.VoucherID != 0) xr.WriteAttributeInt32("VoucherID", vs.VoucherID);
          }
        }

      return xd.OuterXml.ToUTF8();
      }

    static QuotaRequest QuotaRequestFromXml(IFunctionCallContext fcc, XmlElement q)
      {
      var qr = new QuotaRequest();
      // The local name, for example "VoucherPush", becomes the action; AffectedUserName always
      // comes from the caller's ticket, never from the document.
      if (!Enum.TryParse<QuotaAction>(q.LocalName, out qr.Action)) throw new ArgumentException($"E4960-01: CUBE voucher action unsupported.");
      qr.AffectedUserName = fcc.Ticket.UserName;
      qr.VoucherCode   = q.ReadAttributeString("VoucherCode", true);
      if (q.ReadAttributeString("Quota", true) is string a) qr.QuotaRequested = CapacityConverter.ParseQuota(a);
      if (q.ReadAttributeString("UserNameRestriction", true) is string b) qr.UserNameRestriction = ConvertToSQLWildcard(b);
      if (q.ReadAttributeString("Capacity", true) is string c) qr.CapacityRequested = CapacityConverter.ParseCapacity(c);
      return qr;
      }

    static string ConvertToSQLWildcard(string argument)
      {
      // A restriction of "ab*" becomes "ab%"; no other characters are changed.
      return argument.Replace('*', '%');
      }
    }
  }
