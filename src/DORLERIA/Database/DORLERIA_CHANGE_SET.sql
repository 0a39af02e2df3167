/* DORLERIA_CHANGE_SET: the change sets written to a collection, locally or pulled from a
   repository (OriginalRepositoryID); AggregatedBy names the aggregate change set that replaces
   one for replication. */
CREATE TABLE DORLERIA_CHANGE_SET
(
	ChangeSetID INT IDENTITY NOT NULL,
	CollectionID INT NOT NULL,
	UserID INT NOT NULL,
	ChangeSetIdentifier VARCHAR(128) NULL,
	ChangeSetTime DATETIME2 NULL,
	ChangeSetKey VARBINARY(32) NOT NULL,
	OriginalRepositoryID INT NULL,
	IsAggregate INT NOT NULL,
	AggregatedBy INT NULL,
	RTS DATETIME2 NOT NULL,
	CONSTRAINT DORLERIA_CHANGE_SET_PK PRIMARY KEY (ChangeSetID)
)
