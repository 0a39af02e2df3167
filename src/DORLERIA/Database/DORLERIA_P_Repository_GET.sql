/* DORLERIA_P_Repository_GET: the bytes of a content kept in the database store (ContentKey,
   Content); no row when the store does not hold it. */
CREATE PROCEDURE DORLERIA_P_Repository_GET
	@ContentKey VARBINARY(32)
AS
BEGIN
	SELECT ContentKey, Content FROM DORLERIA_CONTENT WHERE ContentKey = @ContentKey AND NOT (Content IS NULL)
END
