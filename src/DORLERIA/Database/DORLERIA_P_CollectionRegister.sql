/* DORLERIA_P_CollectionRegister: registers a collection on its first mount; answers its ID
   (Tag 1, ID, Disposition 1 inserted or 0 found, IncarnationTime, ChangeTime). */
CREATE PROCEDURE DORLERIA_P_CollectionRegister
	@UserName VARCHAR(256),
	@CollectionURI VARCHAR(1024),
	@DisplayName VARCHAR(256) = NULL,
	@IncarnationTime DATETIME2,
	@InstanceKey VARBINARY(32)
AS
BEGIN
	DECLARE @CollectionID INT, @UserID INT, @Incarnation DATETIME2

	SELECT @CollectionID = CollectionID, @Incarnation = IncarnationTime FROM DORLERIA_COLLECTION WHERE CollectionURI = @CollectionURI
	IF @CollectionID IS NULL
	BEGIN
		EXECUTE @UserID = DORLERIA_P_UserRegister @UserName, @IncarnationTime
		INSERT INTO DORLERIA_COLLECTION (CollectionURI, DisplayName, UserID, IncarnationTime, InstanceKey) VALUES (@CollectionURI, @DisplayName, @UserID, @IncarnationTime, @InstanceKey)
		SET @CollectionID = @@IDENTITY
		SELECT 1, @CollectionID, 1, @IncarnationTime, @IncarnationTime
	END
	ELSE
		SELECT 1, @CollectionID, 0, @Incarnation, @Incarnation
END
