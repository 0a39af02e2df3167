/* DORLERIA_P_StreamRegister: the ID of a stream locator of a content, by the digest of the
   locator, registered on first use (returned). */
CREATE PROCEDURE DORLERIA_P_StreamRegister
	@ContentID INT,
	@StreamLocator VARBINARY(8000),
	@LocatorDigest VARBINARY(32),
	@Timestamp DATETIME2 = NULL
AS
BEGIN
	DECLARE @LocatorID INT

	SELECT @LocatorID = LocatorID FROM DORLERIA_STREAM_LOCATOR WHERE LocatorDigest = @LocatorDigest AND ContentID = @ContentID
	IF @LocatorID IS NULL
	BEGIN
		INSERT INTO DORLERIA_STREAM_LOCATOR (ContentID, LocatorDigest, StreamLocator, RegistrationTime) VALUES (@ContentID, @LocatorDigest, @StreamLocator, COALESCE(@Timestamp, GETUTCDATE()))
		SET @LocatorID = @@IDENTITY
	END
	RETURN @LocatorID
END
