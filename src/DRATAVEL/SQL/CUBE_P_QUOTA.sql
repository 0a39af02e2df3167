CREATE PROCEDURE CUBE_P_QUOTA
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@Action VARCHAR(32) = NULL,
	@AffectedUserName VARCHAR(256) = NULL,
	@UserNameRestriction VARCHAR(256) = NULL,
	@CapacityRequested BIGINT = NULL,
	@QuotaRequested BIGINT = NULL,
	@VoucherCode VARCHAR(64) = NULL
AS
BEGIN
	-- Quota (bytes) and capacity (byte-seconds) of a user, and the vouchers that hand them out.
	-- Assign sets and Upgrade raises them; VoucherSetup defines what one voucher code gives (to
	-- the users matching its restriction), VoucherPush redeems it once per user, who is also
	-- given read and write permissions. The result is the voucher status of the affected user:
	-- the limits of the voucher, and what the user purchased and uses.
	DECLARE @UserID INT, @VoucherID INT, @Restriction VARCHAR(256), @CapacityLimit BIGINT, @QuotaLimit BIGINT, @ActiveQuota BIGINT, @AffectedName VARCHAR(256)
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	SET @AffectedUserName = COALESCE(@AffectedUserName, @UserName)
	IF NOT (@Action = 'Inquire' OR @Action = 'Upgrade' OR @Action = 'Assign' OR @Action = 'VoucherSetup' OR @Action = 'VoucherPush' OR @Action = 'VoucherInquiry')
	BEGIN
		SELECT 900 AS RecordType, 'E5211-14: quota action ' + COALESCE(@Action, 'NULL') + ' was not supported.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	IF NOT @VoucherCode IS NULL
		SELECT @VoucherID = VoucherID, @Restriction = UserNameRestriction, @CapacityLimit = CapacityLimit, @QuotaLimit = QuotaLimit
			FROM CUBE_VOUCHER_STATUS WHERE VoucherCode = @VoucherCode
	IF (@Action = 'VoucherSetup' OR @Action = 'VoucherPush') AND @VoucherCode IS NULL
	BEGIN
		SELECT 900 AS RecordType, 'E5211-15: voucher code required.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	IF @Action = 'VoucherSetup'
	BEGIN
		SET @CapacityLimit = COALESCE(@CapacityRequested, 0)
		SET @QuotaLimit = COALESCE(@QuotaRequested, 0)
		IF @VoucherID IS NULL
		BEGIN
			EXECUTE @UserID = CUBE_P_UserEstablish @UserName, @Timestamp
			INSERT INTO CUBE_VOUCHER_STATUS (VoucherCode, UserNameRestriction, CapacityLimit, QuotaLimit, CapacityPurchased, QuotaPurchased, CreatorID, CreatedTime, ModifiedTime)
				VALUES (@VoucherCode, @UserNameRestriction, @CapacityLimit, @QuotaLimit, 0, 0, @UserID, @Timestamp, @Timestamp)
			SET @VoucherID = @@IDENTITY
		END
		ELSE
			UPDATE CUBE_VOUCHER_STATUS SET UserNameRestriction = @UserNameRestriction, CapacityLimit = @CapacityLimit, QuotaLimit = @QuotaLimit, ModifiedTime = @Timestamp
				WHERE VoucherID = @VoucherID
	END
	IF @Action = 'VoucherPush'
	BEGIN
		IF @VoucherID IS NULL
		BEGIN
			SELECT 900 AS RecordType, 'E5211-16: voucher ' + @VoucherCode + ' was not found.' AS ErrorMessage, 1 AS StatusCode
			RETURN 1
		END
		IF NOT @Restriction IS NULL AND NOT @AffectedUserName LIKE @Restriction
		BEGIN
			SELECT 900 AS RecordType, 'E5211-17: voucher ' + @VoucherCode + ' is not for this user.' AS ErrorMessage, 5 AS StatusCode
			RETURN 1
		END
		EXECUTE @UserID = CUBE_P_UserEstablish @AffectedUserName, @Timestamp
		IF NOT EXISTS (SELECT * FROM CUBE_USER_VOUCHER WHERE UserID = @UserID AND VoucherID = @VoucherID)
		BEGIN
			INSERT INTO CUBE_USER_VOUCHER (UserID, VoucherID, CreatedTime) VALUES (@UserID, @VoucherID, @Timestamp)
			UPDATE CUBE_USER SET AssertedQuota = AssertedQuota + @QuotaLimit, BSPurchased = BSPurchased + @CapacityLimit, ModifiedTime = @Timestamp
				WHERE UserID = @UserID
			UPDATE CUBE_VOUCHER_STATUS SET QuotaPurchased = QuotaPurchased + @QuotaLimit, CapacityPurchased = CapacityPurchased + @CapacityLimit, ModifiedTime = @Timestamp
				WHERE VoucherID = @VoucherID
			-- Read and write permissions: content read 1, content write 2, attachment read 17,
			-- attachment write 18.
			IF NOT EXISTS (SELECT * FROM CUBE_USER_PRIVILEGE WHERE UserID = @UserID AND PermissionLevel = 1)
				INSERT INTO CUBE_USER_PRIVILEGE (UserID, PermissionLevel, CreatedTime) VALUES (@UserID, 1, @Timestamp)
			IF NOT EXISTS (SELECT * FROM CUBE_USER_PRIVILEGE WHERE UserID = @UserID AND PermissionLevel = 2)
				INSERT INTO CUBE_USER_PRIVILEGE (UserID, PermissionLevel, CreatedTime) VALUES (@UserID, 2, @Timestamp)
			IF NOT EXISTS (SELECT * FROM CUBE_USER_PRIVILEGE WHERE UserID = @UserID AND PermissionLevel = 17)
				INSERT INTO CUBE_USER_PRIVILEGE (UserID, PermissionLevel, CreatedTime) VALUES (@UserID, 17, @Timestamp)
			IF NOT EXISTS (SELECT * FROM CUBE_USER_PRIVILEGE WHERE UserID = @UserID AND PermissionLevel = 18)
				INSERT INTO CUBE_USER_PRIVILEGE (UserID, PermissionLevel, CreatedTime) VALUES (@UserID, 18, @Timestamp)
		END
	END
	IF @Action = 'Assign'
	BEGIN
		EXECUTE @UserID = CUBE_P_UserEstablish @AffectedUserName, @Timestamp
		UPDATE CUBE_USER SET AssertedQuota = COALESCE(@QuotaRequested, AssertedQuota), BSPurchased = COALESCE(@CapacityRequested, BSPurchased), ModifiedTime = @Timestamp
			WHERE UserID = @UserID
	END
	IF @Action = 'Upgrade'
	BEGIN
		EXECUTE @UserID = CUBE_P_UserEstablish @AffectedUserName, @Timestamp
		UPDATE CUBE_USER SET AssertedQuota = AssertedQuota + COALESCE(@QuotaRequested, 0), BSPurchased = BSPurchased + COALESCE(@CapacityRequested, 0), ModifiedTime = @Timestamp
			WHERE UserID = @UserID
	END
	SELECT @ActiveQuota = SUM(c.ContentLength)
		FROM CUBE_RETENTION r
			JOIN CUBE_POLICY p ON p.PolicyID = r.PolicyID
			JOIN CUBE_CONTENT c ON c.ContentID = r.ContentID
		WHERE p.PolicyOwner = @AffectedUserName AND r.EndTime IS NULL
	SELECT @UserID = UserID FROM CUBE_USER WHERE UserName = @AffectedUserName
	IF @UserID IS NULL
		SELECT 130 AS RecordType, COALESCE(@CapacityLimit, 0) AS CapacityLimit, CONVERT(BIGINT, 0) AS CapacityPurchased, CONVERT(BIGINT, 0) AS CapacityUsed,
			COALESCE(@QuotaLimit, 0) AS QuotaLimit, CONVERT(BIGINT, 0) AS QuotaPurchased, CONVERT(BIGINT, 0) AS QuotaUsed, COALESCE(@VoucherID, 0) AS VoucherID
	ELSE
		SELECT 130 AS RecordType, COALESCE(@CapacityLimit, 0) AS CapacityLimit, BSPurchased AS CapacityPurchased, BSUsed AS CapacityUsed,
				COALESCE(@QuotaLimit, 0) AS QuotaLimit, AssertedQuota AS QuotaPurchased, COALESCE(@ActiveQuota, 0) AS QuotaUsed, COALESCE(@VoucherID, 0) AS VoucherID
			FROM CUBE_USER WHERE UserID = @UserID
	RETURN 0
END
