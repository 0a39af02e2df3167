/* DORLERIA_P_StreamWrite: registers a stream written by a change set (ContentClass 0 the content
   of a file, 1 the change set) in the repository that holds it (Tag 4, StreamID, Disposition 1
   inserted or 0 found). */
CREATE PROCEDURE DORLERIA_P_StreamWrite
	@Timestamp DATETIME2,
	@CollectionID INT,
	@RepositoryURI VARCHAR(1024),
	@ContentKey VARBINARY(32),
	@ContentLength BIGINT = NULL,
	@StreamLocator VARBINARY(8000),
	@LocatorDigest VARBINARY(32),
	@ChangeSet INT,
	@ContentClass INT = 0,
	@IsAggregated INT = 0
AS
BEGIN
	DECLARE @ContentID INT, @LocatorID INT, @RepositoryID INT, @StreamID INT

	EXECUTE @ContentID = DORLERIA_P_ContentRegister @ContentKey, @ContentLength, @Timestamp
	EXECUTE @LocatorID = DORLERIA_P_StreamRegister @ContentID, @StreamLocator, @LocatorDigest, @Timestamp
	EXECUTE @RepositoryID = DORLERIA_P_RepositoryRegister @RepositoryURI, @Timestamp

	SELECT @StreamID = StreamID FROM DORLERIA_STREAM_REPOSITORY
	WHERE ChangeSetID = @ChangeSet AND LocatorID = @LocatorID AND RepositoryID = @RepositoryID AND ContentClass = @ContentClass
	IF @StreamID IS NULL
	BEGIN
		INSERT INTO DORLERIA_STREAM_REPOSITORY (CollectionID, ChangeSetID, ContentID, LocatorID, RepositoryID, ContentClass, IsAggregated, RTS)
			VALUES (@CollectionID, @ChangeSet, @ContentID, @LocatorID, @RepositoryID, COALESCE(@ContentClass, 0), COALESCE(@IsAggregated, 0), @Timestamp)
		SET @StreamID = @@IDENTITY
		SELECT 4, @StreamID, 1
	END
	ELSE
		SELECT 4, @StreamID, 0
END
