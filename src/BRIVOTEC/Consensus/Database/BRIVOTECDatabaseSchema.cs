/*
 * Defines the application's SQL schema template. It sets the application name and schema version,
 * then registers table and stored-procedure resource files by name.
 */
using System;
using System.Reflection;

namespace BRIVOTEC.Consensus.Database
{
    using Common.Data;
    using BRIVOTEC.Consensus.Abstract;

    internal class BRIVOTECDatabaseSchema  : SqlSchemaTemplate
    {
        public BRIVOTECDatabaseSchema()
        {
            this.ApplicationName = "BRIVOTEC";
            this.Version         = "1.5.4061.1";

            // Resources are looked up in the assembly of the runtime type via GetType().Assembly.
            // A subclass declared in another assembly would therefore search that assembly.
            this.AddResourceFiles(this.GetType().Assembly,
                // tables
                "CUBE_U_NETWORK_NODE",
                "CUBE_U_CONSENSUS_KEY",
                "CUBE_U_MASTER",
                "CUBE_U_MASTER_ACTIVE",
                "CUBE_U_ATTACHMENT",

                // procedures
                "CUBE_P_NetworkNodeRegister",
                "CUBE_P_NodeOpen",
                "CUBE_P_NodeLoad",
                "CUBE_P_NodeSynchronize",

                "CUBE_P_MasterLoad",
                "CUBE_P_MasterRegister",
                "CUBE_P_MasterCapture",

                "CUBE_P_AttachmentCapture",
                "CUBE_P_AttachmentRead"
            );
        }
    }
}
