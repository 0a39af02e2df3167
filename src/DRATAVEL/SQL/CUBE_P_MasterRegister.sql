CREATE PROCEDURE CUBE_P_MasterRegister
	@ConsensusKey VARBINARY(32) = NULL,
	@DigestedText VARCHAR(128) = NULL,
	@Sequence BIGINT = NULL,
	@MasterTimestamp DATETIME = NULL,
	@ContentDigest VARBINARY(32) = NULL,
	@ContentEncoded VARBINARY(MAX) = NULL,
	@NumberOfAttachments INT = NULL,
	@SAddressList VARCHAR(MAX) = NULL,
	@CaptureTimestamp DATETIME = NULL
AS
BEGIN
	-- Returns the ID of the master list of this content, adding it when it is new.
	DECLARE @MasterID INT
	SELECT @MasterID = MasterID FROM CUBE_MASTER WHERE ContentDigest = @ContentDigest
	IF @MasterID IS NULL
	BEGIN
		INSERT INTO CUBE_MASTER (ConsensusKey, DigestedText, Sequence, MasterTimestamp, ContentDigest, ContentEncoded, NumberOfAttachments, SAddressList, CaptureTimestamp)
			VALUES (@ConsensusKey, @DigestedText, @Sequence, @MasterTimestamp, @ContentDigest, @ContentEncoded, COALESCE(@NumberOfAttachments, 0), @SAddressList,
				COALESCE(@CaptureTimestamp, GETUTCDATE()))
		SET @MasterID = @@IDENTITY
	END
	RETURN @MasterID
END
