/* DORLERIA_REPLICATION: the repositories a collection replicates with: the collection manifest
   received at binding, the time of the last stream pushed (LastReplicatedRTS) and of the last
   publication pulled (LastReceivedAT). */
CREATE TABLE DORLERIA_REPLICATION
(
	ReplicationID INT IDENTITY NOT NULL,
	CollectionID INT NOT NULL,
	RepositoryID INT NOT NULL,
	CollectionManifest IMAGE NULL,
	ManifestKey VARBINARY(32) NULL,
	IsDisabled INT NOT NULL,
	LastReplicatedRTS DATETIME2 NULL,
	LastReceivedAT DATETIME2 NULL,
	ErrorMessage VARCHAR(256) NULL,
	SetupTime DATETIME2 NOT NULL,
	ReportTime DATETIME2 NULL,
	CONSTRAINT DORLERIA_REPLICATION_PK PRIMARY KEY (ReplicationID)
)
