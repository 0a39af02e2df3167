/* DORLERIA_STREAM_REPOSITORY: the streams a change set wrote, with the repository that holds
   them (ContentClass: 0 the content of a file, 1 the change set itself); replication pushes them
   in the order of RTS. */
CREATE TABLE DORLERIA_STREAM_REPOSITORY
(
	StreamID INT IDENTITY NOT NULL,
	CollectionID INT NOT NULL,
	ChangeSetID INT NOT NULL,
	ContentID INT NOT NULL,
	LocatorID INT NOT NULL,
	RepositoryID INT NOT NULL,
	ContentClass INT NOT NULL,
	IsAggregated INT NOT NULL,
	RTS DATETIME2 NOT NULL,
	CONSTRAINT DORLERIA_STREAM_REPOSITORY_PK PRIMARY KEY (StreamID)
)
