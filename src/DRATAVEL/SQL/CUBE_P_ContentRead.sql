CREATE PROCEDURE CUBE_P_ContentRead
	@ContentKey VARBINARY(32) = NULL
AS
BEGIN
	-- The content's length and, when the catalog keeps them, its bytes.
	SELECT 103 AS RecordType, ContentKey, ContentLength, Content
		FROM CUBE_CONTENT WHERE ContentKey = @ContentKey
END
