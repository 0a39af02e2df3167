/* DORLERIA_P_ChangeSetRead: the change set of a collection with the given key, if it was written
   or pulled before (ChangeSetID, ChangeSetIdentifier, ChangeSetTime, Author). */
CREATE PROCEDURE DORLERIA_P_ChangeSetRead
	@CollectionURI VARCHAR(1024),
	@ChangeSetKey VARBINARY(32)
AS
BEGIN
	SELECT cs.ChangeSetID, cs.ChangeSetIdentifier, cs.ChangeSetTime, u.UserName
	FROM DORLERIA_CHANGE_SET cs
		JOIN DORLERIA_COLLECTION c ON c.CollectionID = cs.CollectionID
		JOIN DORLERIA_USER u ON u.UserID = cs.UserID
	WHERE c.CollectionURI = @CollectionURI AND cs.ChangeSetKey = @ChangeSetKey
END
