/* DORLERIA_P_Repository_PUT: keeps the bytes of a content in the database store, by digest
   (Tag 5, ContentKey). */
CREATE PROCEDURE DORLERIA_P_Repository_PUT
	@ContentKey VARBINARY(32),
	@Content IMAGE
AS
BEGIN
	DECLARE @ContentID INT

	EXECUTE @ContentID = DORLERIA_P_ContentRegister @ContentKey, NULL, NULL
	UPDATE DORLERIA_CONTENT SET Content = @Content, ContentLength = DATALENGTH(@Content) WHERE ContentID = @ContentID
	SELECT 5, ContentKey FROM DORLERIA_CONTENT WHERE ContentID = @ContentID
END
