/*
 * Describes the database schema for the collection store as a SqlSchemaTemplate, giving its
 * application name, its version string and the SQL resources embedded in this assembly.
 */
using System;
using Common.Data;
using Common;

namespace DORLERIA.Database
{
    using Common.Data;
    using System.Reflection;

    public class DORLERIADatabaseSchema : SqlSchemaTemplate
    {
        public DORLERIADatabaseSchema() 
        {
            // Identify this schema to the SqlSchemaTemplate base; the version is kept as a string.
            this.ApplicationName = "DORLERIADatabaseSchema";
            this.Version = "1.0.5053.6";
            // Names of resource files embedded in this assembly, passed in the order listed; they
            // include the procedures the reader prepares, such as DORLERIA_P_CollectionRead,
            // DORLERIA_P_CollectionBindings and DORLERIA_P_CollectionTraverse. The lookup uses
            // GetType().Assembly, so a subclass declared in another assembly would search that
            // assembly instead.
            this.AddResourceFiles(GetType().Assembly, 
                new string[] { 
                      "DORLERIA_USER"
                    , "DORLERIA_REPOSITORY"
                    , "DORLERIA_CONTENT"
                    , "DORLERIA_COLLECTION"
                    , "DORLERIA_CHANGE_SET"
                    , "DORLERIA_NAME"
                    , "DORLERIA_CHANGE"
                    , "DORLERIA_REPLICATION"
                    , "DORLERIA_STREAM_REPOSITORY"
                    , "DORLERIA_STREAM_LOCATOR"
                    , "DORLERIA_STREAM_BINDING"
                    , "DORLERIA_P_UserRegister"
                    , "DORLERIA_P_RepositoryRegister"
                    , "DORLERIA_P_CollectionRegister"
                    , "DORLERIA_P_CollectionTraverse"
                    , "DORLERIA_P_ContentRegister"
                    , "DORLERIA_P_StreamRegister"
                    , "DORLERIA_P_StreamBinding"
                    , "DORLERIA_P_ChangeSetWrite"
                    , "DORLERIA_P_ChangeSetRead"
                    , "DORLERIA_P_ChangeWrite"
                    , "DORLERIA_P_ChangeSetAggregate"
                    , "DORLERIA_P_CollectionDelete"
                    , "DORLERIA_P_CollectionRead"
                    , "DORLERIA_P_CollectionBindings"
                    , "DORLERIA_P_Repository_PUT"
                    , "DORLERIA_P_Repository_GET"
                    , "DORLERIA_P_StreamWrite"
                    , "DORLERIA_P_Replication_PULL"
                    , "DORLERIA_P_ReplicationQuery"
                    , "DORLERIA_P_ReplicationSetup"
                    , "DORLERIA_P_ReplicationReport"
                    , "DORLERIA_P_ReplicationControl"
                }
            );
        }
    }
}
