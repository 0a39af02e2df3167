/* DORLERIA_COLLECTION: the collections kept in this database; InstanceKey tells this copy of a
   collection from the copies in other databases. */
CREATE TABLE DORLERIA_COLLECTION
(
	CollectionID INT IDENTITY NOT NULL,
	CollectionURI VARCHAR(1024) NOT NULL,
	DisplayName VARCHAR(256) NULL,
	UserID INT NOT NULL,
	IncarnationTime DATETIME2 NOT NULL,
	InstanceKey VARBINARY(32) NOT NULL,
	CONSTRAINT DORLERIA_COLLECTION_PK PRIMARY KEY (CollectionID)
)
