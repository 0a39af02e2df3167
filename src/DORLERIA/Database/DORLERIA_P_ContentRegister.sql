/* DORLERIA_P_ContentRegister: the ID of a content by its digest, registered on first use
   (returned); a length given later completes one registered without. */
CREATE PROCEDURE DORLERIA_P_ContentRegister
	@ContentKey VARBINARY(32),
	@ContentLength BIGINT = NULL,
	@Timestamp DATETIME2 = NULL
AS
BEGIN
	DECLARE @ContentID INT, @Length BIGINT

	SELECT @ContentID = ContentID, @Length = ContentLength FROM DORLERIA_CONTENT WHERE ContentKey = @ContentKey
	IF @ContentID IS NULL
	BEGIN
		INSERT INTO DORLERIA_CONTENT (ContentKey, ContentLength, RegistrationTime) VALUES (@ContentKey, @ContentLength, COALESCE(@Timestamp, GETUTCDATE()))
		SET @ContentID = @@IDENTITY
	END
	ELSE IF @Length IS NULL AND NOT (@ContentLength IS NULL)
		UPDATE DORLERIA_CONTENT SET ContentLength = @ContentLength WHERE ContentID = @ContentID
	RETURN @ContentID
END
