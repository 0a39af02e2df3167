/* DORLERIA_P_ChangeWrite: writes one change of a change set (containers before their items) and
   answers the times the item has now (Tag 3, ChangeID, Disposition, IncarnationTime, ChangeTime).
   A container on the path of a change (Kind 1 any) keeps the item that is there, or becomes a new
   directory; a directory that is there stays as it is; a change that is there already is not
   written again; a delete keeps the incarnation of the item it ends. The change with the latest
   ChangeTime gives the item its present state. */
CREATE PROCEDURE DORLERIA_P_ChangeWrite
	@UserName VARCHAR(256),
	@Timestamp DATETIME2,
	@CollectionID INT,
	@ChangeSet INT,
	@ContainerTime DATETIME2 = NULL,
	@ContainerPath VARCHAR(4000),
	@ItemName VARCHAR(256),
	@Depth INT,
	@Kind INT,
	@IncarnationTime DATETIME2 = NULL,
	@ChangeTime DATETIME2 = NULL,
	@ContentKey VARBINARY(32) = NULL,
	@FileSize BIGINT = NULL
AS
BEGIN
	DECLARE @ItemPath VARCHAR(4000), @NameID INT, @ParentID INT, @SortKey VARBINARY(8000)
	DECLARE @CurrentID INT, @CurrentKind INT, @CurrentContainer DATETIME2, @CurrentIncarnation DATETIME2, @CurrentTime DATETIME2, @CurrentContentID INT
	DECLARE @IsLive INT, @UserID INT, @ContentID INT, @ChangeID INT

	SET @IncarnationTime = COALESCE(@IncarnationTime, @Timestamp)
	SET @ChangeTime = COALESCE(@ChangeTime, @Timestamp)

	-- the root of the collection is not kept
	IF @Kind = 2
	BEGIN
		SELECT 3, 0, 0, @IncarnationTime, @ChangeTime
		RETURN 0
	END

	IF @Depth = 0
		SET @ItemPath = @ItemName
	ELSE
		SET @ItemPath = @ContainerPath + '/' + @ItemName

	SELECT @NameID = NameID, @CurrentID = CurrentChangeID FROM DORLERIA_NAME WHERE CollectionID = @CollectionID AND ItemPath = @ItemPath
	IF @NameID IS NULL
	BEGIN
		IF @Depth > 0
		BEGIN
			SELECT @ParentID = NameID, @SortKey = SortKey, @ContainerPath = ItemPath FROM DORLERIA_NAME WHERE CollectionID = @CollectionID AND ItemPath = @ContainerPath
			IF @ParentID IS NULL
			BEGIN
				RAISERROR('E4186-11: DORLERIA change container was not found.', 16, 1)
				RETURN 1
			END
			-- the path as its container has it, where the database compares names without case
			SET @ItemPath = @ContainerPath + '/' + @ItemName
		END
		INSERT INTO DORLERIA_NAME (CollectionID, ParentID, ItemName, ItemPath, Depth, SortKey)
			VALUES (@CollectionID, @ParentID, @ItemName, @ItemPath, @Depth, COALESCE(@SortKey, CONVERT(VARBINARY(1), '')) + CONVERT(VARBINARY(1024), @ItemName) + 0x00)
		SET @NameID = @@IDENTITY
	END

	SET @IsLive = 0
	IF NOT (@CurrentID IS NULL)
	BEGIN
		SELECT @CurrentKind = Kind, @CurrentContainer = ContainerTime, @CurrentIncarnation = IncarnationTime, @CurrentTime = ChangeTime, @CurrentContentID = ContentID
		FROM DORLERIA_CHANGE WHERE ChangeID = @CurrentID
		-- a deleted item, or one of an earlier incarnation of its container, is not there
		IF @CurrentKind <> 3 AND ((@CurrentContainer IS NULL AND @ContainerTime IS NULL) OR @CurrentContainer = @ContainerTime)
			SET @IsLive = 1
	END

	IF NOT (@ContentKey IS NULL)
		EXECUTE @ContentID = DORLERIA_P_ContentRegister @ContentKey, @FileSize, @Timestamp

	IF @Kind = 1 OR @Kind = 0
	BEGIN
		IF @IsLive = 1
		BEGIN
			SELECT 3, @CurrentID, 0, @CurrentIncarnation, @CurrentTime
			RETURN 0
		END
		SET @Kind = 5
	END
	ELSE IF @IsLive = 1 AND @Kind = 5 AND @CurrentKind = 5
	BEGIN
		SELECT 3, @CurrentID, 0, @CurrentIncarnation, @CurrentTime
		RETURN 0
	END
	ELSE IF @IsLive = 1 AND @Kind = @CurrentKind AND @IncarnationTime = @CurrentIncarnation AND @ChangeTime = @CurrentTime
		AND ((@ContentID IS NULL AND @CurrentContentID IS NULL) OR @ContentID = @CurrentContentID)
	BEGIN
		SELECT 3, @CurrentID, 0, @CurrentIncarnation, @CurrentTime
		RETURN 0
	END
	ELSE IF @Kind = 3
	BEGIN
		IF @IsLive = 1
			SET @IncarnationTime = @CurrentIncarnation
		ELSE IF @CurrentKind = 3
		BEGIN
			SELECT 3, @CurrentID, 0, @CurrentIncarnation, @CurrentTime
			RETURN 0
		END
	END

	EXECUTE @UserID = DORLERIA_P_UserRegister @UserName, @Timestamp
	INSERT INTO DORLERIA_CHANGE (ChangeSetID, NameID, UserID, Kind, ContainerTime, IncarnationTime, ChangeTime, ContentID, FileSize, RTS)
		VALUES (@ChangeSet, @NameID, @UserID, @Kind, @ContainerTime, @IncarnationTime, @ChangeTime, @ContentID, @FileSize, @Timestamp)
	SET @ChangeID = @@IDENTITY

	IF @CurrentID IS NULL OR @CurrentTime <= @ChangeTime OR NOT ((@CurrentContainer IS NULL AND @ContainerTime IS NULL) OR @CurrentContainer = @ContainerTime)
		UPDATE DORLERIA_NAME SET CurrentChangeID = @ChangeID WHERE NameID = @NameID

	SELECT 3, @ChangeID, 1, @IncarnationTime, @ChangeTime
END
