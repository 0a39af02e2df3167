/* DORLERIA_P_ChangeSetWrite: registers a change set of a collection before its changes; a change
   set whose key is known already (written or pulled before) keeps its ID (Tag 2, ID,
   Disposition 1 inserted or 0 found). */
CREATE PROCEDURE DORLERIA_P_ChangeSetWrite
	@UserName VARCHAR(256),
	@Timestamp DATETIME2,
	@CollectionID INT,
	@ChangeSetIdentifier VARCHAR(128) = NULL,
	@ChangeSetTime DATETIME2 = NULL,
	@ChangeSetKey VARBINARY(32),
	@OriginalRepositoryURI VARCHAR(1024) = NULL,
	@IsAggregate INT = 0
AS
BEGIN
	DECLARE @ChangeSetID INT, @UserID INT, @RepositoryID INT

	SELECT @ChangeSetID = ChangeSetID FROM DORLERIA_CHANGE_SET WHERE CollectionID = @CollectionID AND ChangeSetKey = @ChangeSetKey
	IF @ChangeSetID IS NULL
	BEGIN
		EXECUTE @UserID = DORLERIA_P_UserRegister @UserName, @Timestamp
		IF NOT (@OriginalRepositoryURI IS NULL)
			EXECUTE @RepositoryID = DORLERIA_P_RepositoryRegister @OriginalRepositoryURI, @Timestamp
		INSERT INTO DORLERIA_CHANGE_SET (CollectionID, UserID, ChangeSetIdentifier, ChangeSetTime, ChangeSetKey, OriginalRepositoryID, IsAggregate, RTS)
			VALUES (@CollectionID, @UserID, @ChangeSetIdentifier, @ChangeSetTime, @ChangeSetKey, @RepositoryID, COALESCE(@IsAggregate, 0), @Timestamp)
		SET @ChangeSetID = @@IDENTITY
		SELECT 2, @ChangeSetID, 1
	END
	ELSE
		SELECT 2, @ChangeSetID, 0
END
