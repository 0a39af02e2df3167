/* DORLERIA_USER: the authors of the change sets kept in this database, one row per user name. */
CREATE TABLE DORLERIA_USER
(
	UserID INT IDENTITY NOT NULL,
	UserName VARCHAR(256) NOT NULL,
	RegistrationTime DATETIME2 NOT NULL,
	CONSTRAINT DORLERIA_USER_PK PRIMARY KEY (UserID)
)
