/* DORLERIA_STREAM_BINDING: the outcome of uploading a stream (by stream key) to a repository
   (ReplicationStatus: 0 uploaded, 1 failed). */
CREATE TABLE DORLERIA_STREAM_BINDING
(
	BindingID INT IDENTITY NOT NULL,
	StreamKey VARBINARY(64) NOT NULL,
	RepositoryID INT NOT NULL,
	ReplicationStatus INT NOT NULL,
	ErrorMessage VARCHAR(256) NULL,
	BindingTime DATETIME2 NOT NULL,
	CONSTRAINT DORLERIA_STREAM_BINDING_PK PRIMARY KEY (BindingID)
)
