using System;
using System.Threading.Tasks;
using System.Xml;
using Common;
using DORLERIA.Shell.Abstract;
using DRATAVEL;
using DRATAVEL.Data;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Controls a repository the way its setup does, through manifest registrations of the
    /// repository: "public-access" grants the access group read access, "voucher-setup" sets up the
    /// default voucher with its capacity and quota. It has no command name; the setup creates it.
    /// </summary>
    public class RepositoryControlInstruction
    {
        public string Action { get; set; }
        public string AccessGroup { get; set; }
        public string VoucherCode { get; set; }
        public string CapacityRequested { get; set; }
        public string QuotaRequested { get; set; }
        public IRepositoryLocator Repository { get; set; }

        public async Task ExecuteAsync(IInstructionContext ic)
        {
            var repository = Repository ?? ic.GetRepository(required: true);
            repository.GetRepositoryService(out IBRIRORIOClient client, ic.GetSecurity(required: true));

            var xd = new XmlDocument();
            string contenttype;
            switch (Action)
            {
                case "public-access":
                    var grant = (XmlElement)xd.AppendChild(xd.CreateElement("AccessControl")).AppendChild(xd.CreateElement("grant"));
                    grant.SetAttribute("name", AccessGroup ?? throw new ArgumentException("E4937-13: access group required."));
                    grant.SetAttribute("permissions", PermissionLevel.ContentRead + " " + PermissionLevel.AttachmentRead);
                    contenttype = "cube/acl-4937-05";
                    break;
                case "voucher-setup":
                    var setup = (XmlElement)xd.AppendChild(xd.CreateElement("VoucherSetup", "quasadex:service:topup-4959"));
                    setup.SetAttribute("VoucherCode", VoucherCode ?? throw new ArgumentException("E4995-20: voucher code required."));
                    if (CapacityRequested != null) setup.SetAttribute("Capacity", CapacityRequested);
                    if (QuotaRequested != null) setup.SetAttribute("Quota", QuotaRequested);
                    contenttype = "cube/topup-4959";
                    break;
                default:
                    throw new ArgumentException("E4937-14: repository control action " + Action.Quote() + " was not supported.");
            }

            var response = await client.Manifest(new ManifestRequest { Action = "register", ContentType = contenttype, Content = xd.OuterXml.ToUTF8() });

            // the voucher function answers its failure in the response.
            if (Action == "voucher-setup")
            {
                var status = new XmlDocument();
                status.LoadXml(System.Text.Encoding.UTF8.GetString(response.Content));
                if (status.DocumentElement.GetAttribute("ErrorMessage") is string error && error.Length > 0)
                {
                    throw new ApplicationException("E4995-21: voucher setup at " + repository.Location.Quote() + " failed: " + error);
                }
            }
        }
    }
}
