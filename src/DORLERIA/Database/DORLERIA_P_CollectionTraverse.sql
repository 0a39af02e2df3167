/* DORLERIA_P_CollectionTraverse: the incarnation of the item at a path of a collection, when it
   is there and belongs to the given incarnation of its container (none given for the first
   level); no row otherwise. */
CREATE PROCEDURE DORLERIA_P_CollectionTraverse
	@CollectionURI VARCHAR(1024),
	@ContainerTime DATETIME2 = NULL,
	@ItemPath VARCHAR(4000)
AS
BEGIN
	SELECT ch.IncarnationTime, ch.Kind
	FROM DORLERIA_NAME n
		JOIN DORLERIA_COLLECTION c ON c.CollectionID = n.CollectionID
		JOIN DORLERIA_CHANGE ch ON ch.ChangeID = n.CurrentChangeID
	WHERE c.CollectionURI = @CollectionURI AND n.ItemPath = @ItemPath AND ch.Kind <> 3
		AND (@ContainerTime IS NULL OR ch.ContainerTime = @ContainerTime)
END
