/*
 * Builds a small XML document for the chosen action, encodes it as UTF-8 and registers it through
 * the repository's subscription service, authorised by the shell's security context. The reply is
 * read back as XML, and a non-empty ErrorMessage attribute on its root element becomes an
 * exception. Create makes a fresh document per call.
 */
using System;
using System.Threading.Tasks;
using System.Xml;

namespace DORLERIA.Shell.Model
{
    using Common;
    using Common.Xml;

    using DORLERIA.Security;
    using DORLERIA.Security.Data;
    using DORLERIA.Shell.Abstract;

    /// <summary>
    /// A repository control instruction model: the repository's administrator sets up the default
    /// voucher ("voucher-setup") or grants an access group read access ("public-access"), each sent
    /// as a manifest registration to the repository, acting as the shell's security context.
    /// </summary>
    public class RepositoryControlInstruction : InstructionModelAsync
    {
        /// <summary>Gets or sets the action, "voucher-setup" or "public-access".</summary>
        public string Action { get; set; }

        /// <summary>Gets or sets the repository; the shell's current repository when null.</summary>
        public IRepositoryLocator Repository { get; set; }

        public string VoucherCode { get; set; }

        public string CapacityRequested { get; set; }

        public string QuotaRequested { get; set; }

        public string AccessGroup { get; set; }

        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            // A Repository set on the instruction takes precedence over the one the context holds.
            var repository = Repository ?? ic.GetRepository(required: true);

            var args = new SubscriptionParameters();
            args.Action = "register";

            switch (Action)
            {
                case "voucher-setup":
                    args.ContentType = "cube/topup-4959";
                    var voucher = Create("VoucherSetup", "quasadex:service:topup-4959", out var xv);
                    voucher.SetAttribute("VoucherCode", VoucherCode);
                    // Capacity and Quota are written only when given, so the repository sees them
                    // absent rather than empty.
                    if (CapacityRequested != null) voucher.SetAttribute("Capacity", CapacityRequested);
                    if (QuotaRequested != null) voucher.SetAttribute("Quota", QuotaRequested);
                    args.Content = xv.OuterXml.ToUTF8();
                    break;
                case "public-access":
                    args.ContentType = "cube/acl-4937-05";
                    // AppendChild returns the node it appended, so the cast yields the new grant
                    // element; grant and its AccessControl root carry no namespace.
                    var grant = (XmlElement)Create("AccessControl", null, out var xa).AppendChild(xa.CreateElement("grant"));
                    grant.SetAttribute("name", AccessGroup);
                    grant.SetAttribute("access", "read");
                    args.Content = xa.OuterXml.ToUTF8();
                    break;
                default:
                    // Any other action stops here, before the repository is contacted.
                    throw new ArgumentException("E4937-23: repository control action " + Action.Quote() + " was not supported.");
            }

            repository.GetRepositoryService(out ISubscriptionService service, ic.GetSecurity(required: true));
            var result = await service.RegisterManifest(args);

            var xd = new XmlDocument();
            xd.LoadBinary(result.Content);
            // GetAttribute gives an empty string for a missing attribute, so only a non-empty
            // message counts as failure.
            if (xd.DocumentElement.GetAttribute("ErrorMessage") is string error && error.Length > 0)
            {
                throw new ApplicationException("E4937-24: repository control " + Action.Quote() + " at " + repository.Location.Quote() + " failed: " + error);
            }

            // With Verbose set, the whole reply document is logged with the message.
            Trace(Verbose, "M4937-25: repository control " + Action.Quote() + " done:", xd.OuterXml);
        }

        /// <summary>
        /// Each call returns the root of its own new document, so OuterXml serializes just that
        /// root and its children.
        /// </summary>
        private static XmlElement Create(string name, string ns, out XmlDocument xd)
        {
            xd = new XmlDocument();
            return (XmlElement)xd.AppendChild(xd.CreateElement(name, ns));
        }
    }
}
