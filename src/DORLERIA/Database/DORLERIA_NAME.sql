/* DORLERIA_NAME: the item paths of a collection, one row per path ever written. SortKey is the
   names of the path as bytes, each ended by 0x00, so that ordering by it lists every container
   before its items; CurrentChangeID is the change that gives the item its present state. */
CREATE TABLE DORLERIA_NAME
(
	NameID INT IDENTITY NOT NULL,
	CollectionID INT NOT NULL,
	ParentID INT NULL,
	ItemName VARCHAR(256) NOT NULL,
	ItemPath VARCHAR(4000) NOT NULL,
	Depth INT NOT NULL,
	SortKey VARBINARY(8000) NOT NULL,
	CurrentChangeID INT NULL,
	CONSTRAINT DORLERIA_NAME_PK PRIMARY KEY (NameID)
)
