CREATE PROCEDURE CUBE_P_RW_Signature
	@AttachmentKey VARBINARY(32) = NULL,
	@AttachTime DATETIME = NULL,
	@SignatureTime DATETIME = NULL,
	@SignatureMethod INT = NULL,
	@SignatureData VARBINARY(MAX) = NULL,
	@KeyIdentifier VARCHAR(128) = NULL,
	@AlgorithmOID VARCHAR(64) = NULL,
	@PublicKeyInfo VARBINARY(MAX) = NULL,
	@KeyBitSize INT = NULL,
	@CertificateID INT = NULL
AS
BEGIN
	-- Writes the replicated signature of an attachment, by the certificate registered for it.
	DECLARE @AttachmentID INT
	SELECT @AttachmentID = AttachmentID FROM CUBE_ATTACHMENT WHERE AttachmentKey = @AttachmentKey
	IF @AttachmentID IS NULL
	BEGIN
		SELECT 900 AS RecordType, 'E5211-26: replicated signature without attachment.' AS ErrorMessage, 1 AS StatusCode
		RETURN 1
	END
	DELETE FROM CUBE_SIGNATURE WHERE AttachmentID = @AttachmentID
	INSERT INTO CUBE_SIGNATURE (AttachmentID, CertificateID, SignatureMethod, SignatureTime, AttachTime, SignatureData)
		VALUES (@AttachmentID, @CertificateID, COALESCE(@SignatureMethod, 0), @SignatureTime, @AttachTime, @SignatureData)
	RETURN 0
END
