/* DORLERIA_STREAM_LOCATOR: the stream locators (the serialized form that finds the bytes of a
   content), by the SHA-256 digest of the locator. */
CREATE TABLE DORLERIA_STREAM_LOCATOR
(
	LocatorID INT IDENTITY NOT NULL,
	ContentID INT NOT NULL,
	LocatorDigest VARBINARY(32) NOT NULL,
	StreamLocator VARBINARY(8000) NOT NULL,
	RegistrationTime DATETIME2 NOT NULL,
	CONSTRAINT DORLERIA_STREAM_LOCATOR_PK PRIMARY KEY (LocatorID)
)
