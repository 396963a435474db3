/*
 * Builds the mail store's whole SQLite schema in one step and can remove it again. Up first
 * creates the tables without foreign keys. It then creates each remaining table after the tables
 * its keys point to, and adds the indexes last, once every table exists. Accounts are the root:
 * folders, threads, sync states, messages and drafts hang off them through cascading keys, and
 * messages in turn own classifications, summaries, attachments and recipient rows. Down drops the
 * same tables in reverse dependency order, leaf tables first and MailAccounts last. Every Id is an
 * AUTOINCREMENT integer, dates are stored as TEXT and booleans as INTEGER 0 or 1.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SmartMail.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Records one row per AI call, with token counts, cost and duration. The
            // Sqlite:Autoincrement annotation makes Id an AUTOINCREMENT rowid, so SQLite never
            // hands out the id of a deleted row again; every table below uses the same annotation.
            // MessageId, DraftId and AccountId here are plain nullable integers without a foreign
            // key, so the database does not check that they exist and leaves them unchanged when
            // the rows they name are deleted.
            migrationBuilder.CreateTable(
                name: "AiRequests",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TaskType = table.Column<int>(type: "INTEGER", nullable: false),
                    AiProvider = table.Column<string>(type: "TEXT", nullable: false),
                    AiModel = table.Column<string>(type: "TEXT", nullable: false),
                    MessageId = table.Column<int>(type: "INTEGER", nullable: true),
                    DraftId = table.Column<int>(type: "INTEGER", nullable: true),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: true),
                    InputTokens = table.Column<int>(type: "INTEGER", nullable: true),
                    OutputTokens = table.Column<int>(type: "INTEGER", nullable: true),
                    EstimatedCostCents = table.Column<double>(type: "REAL", nullable: true),
                    DurationMs = table.Column<long>(type: "INTEGER", nullable: false),
                    Success = table.Column<bool>(type: "INTEGER", nullable: false),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Names the primary key constraint PK_AiRequests over Id; every other table
                    // follows the same PK_ plus table name pattern on its own Id column.
                    table.PrimaryKey("PK_AiRequests", x => x.Id);
                });

            // Holds key and value settings grouped by Category. Uniqueness of Key comes from
            // IX_ApplicationSettings_Key at the end of Up, not from the primary key, so a second
            // insert with an existing Key fails on that index and changes must update the row
            // found by Key. Value is required, so even an empty setting must store some text.
            migrationBuilder.CreateTable(
                name: "ApplicationSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApplicationSettings", x => x.Id);
                });

            // Each row records an Action together with Actor, Result and RiskLevel as integer
            // codes; the schema puts no range or check on these integers. ObjectType is free text
            // and ObjectId has no foreign key, so the pair is not checked against any table and
            // survives deletion of the object it describes. Timestamp is required but not indexed,
            // so time-range queries scan the whole table.
            migrationBuilder.CreateTable(
                name: "AuditLog",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Timestamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Actor = table.Column<int>(type: "INTEGER", nullable: false),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    Result = table.Column<int>(type: "INTEGER", nullable: false),
                    RiskLevel = table.Column<int>(type: "INTEGER", nullable: false),
                    ObjectType = table.Column<string>(type: "TEXT", nullable: true),
                    ObjectId = table.Column<int>(type: "INTEGER", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditLog", x => x.Id);
                });

            // Parent row of a batch whose per-message rows live in BatchOperationItems and go away
            // with it. TotalItems is a stored count, not derived from the items, so code that adds
            // or removes items has to keep it in step. Parameters is optional free text, and
            // CompletedAt is nullable while CreatedAt is required.
            migrationBuilder.CreateTable(
                name: "BatchOperations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OperationType = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Parameters = table.Column<string>(type: "TEXT", nullable: true),
                    RequestedBy = table.Column<string>(type: "TEXT", nullable: false),
                    TotalItems = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CompletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BatchOperations", x => x.Id);
                });

            // Root table of the schema: folders, threads, sync states, messages and drafts
            // reference it with cascading deletes, while rules, blocked senders and trusted
            // senders reference it with no delete action. ImapUseSsl is a 0 or 1 flag, whereas
            // SmtpSecurity is an integer code and can hold more than two modes. IsDeleted and
            // DeletedAt let an account be marked removed while the row stays, which fires none of
            // the cascades; only a real DELETE removes dependents.
            migrationBuilder.CreateTable(
                name: "MailAccounts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    EmailAddress = table.Column<string>(type: "TEXT", nullable: false),
                    ImapHost = table.Column<string>(type: "TEXT", nullable: false),
                    ImapPort = table.Column<int>(type: "INTEGER", nullable: false),
                    ImapUseSsl = table.Column<bool>(type: "INTEGER", nullable: false),
                    ImapUsername = table.Column<string>(type: "TEXT", nullable: false),
                    SmtpHost = table.Column<string>(type: "TEXT", nullable: false),
                    SmtpPort = table.Column<int>(type: "INTEGER", nullable: false),
                    SmtpSecurity = table.Column<int>(type: "INTEGER", nullable: false),
                    SmtpUsername = table.Column<string>(type: "TEXT", nullable: false),
                    DefaultSignature = table.Column<string>(type: "TEXT", nullable: true),
                    ActiveAiProvider = table.Column<string>(type: "TEXT", nullable: true),
                    ActiveAiModel = table.Column<string>(type: "TEXT", nullable: true),
                    DraftAiModel = table.Column<string>(type: "TEXT", nullable: true),
                    HandledFolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    SpamFolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    DraftsFolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    SentFolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    TrashFolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    SyncLimit = table.Column<int>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MailAccounts", x => x.Id);
                });

            // Shared address rows that MessageRecipients points at. Address and Domain are both
            // required and stored separately, so writers fill both. IX_MailAddresses_Address is
            // not unique, so the same address can appear in several rows and lookups must allow
            // for more than one match.
            migrationBuilder.CreateTable(
                name: "MailAddresses",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Address = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    Domain = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MailAddresses", x => x.Id);
                });

            // Stands alone with no foreign keys; Type is an integer code and IsRead a 0 or 1 flag.
            // No index is created on IsRead, so finding unread notifications scans the table.
            migrationBuilder.CreateTable(
                name: "Notifications",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: false),
                    IsRead = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Notifications", x => x.Id);
                });

            // RiskLevel is an integer like the one in AuditLog, but the two tables are not linked.
            // RespondedAt is nullable, so a request that has not been answered carries no response
            // time while RequestedAt is always required.
            migrationBuilder.CreateTable(
                name: "PermissionRequests",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    RiskLevel = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    RequestedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RespondedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PermissionRequests", x => x.Id);
                });

            // Header row of a style profile; its content is kept only in StyleProfileVersions,
            // which cascade away with it. FileName has no unique index, so two profile rows may
            // share a name.
            migrationBuilder.CreateTable(
                name: "StyleProfileFiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StyleProfileFiles", x => x.Id);
                });

            // Holds DisplayName and Language with no link to accounts or any other table; nothing
            // in the schema limits it to a single row.
            migrationBuilder.CreateTable(
                name: "UserProfiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    Language = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserProfiles", x => x.Id);
                });

            // One row per message in a batch, each with its own Status and optional ErrorMessage.
            // MessageId is a required integer without a foreign key to MailMessages, so it is not
            // checked on insert and keeps its value after the message is deleted.
            migrationBuilder.CreateTable(
                name: "BatchOperationItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BatchOperationId = table.Column<int>(type: "INTEGER", nullable: false),
                    MessageId = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BatchOperationItems", x => x.Id);
                    // Cascade means deleting a BatchOperations row removes all its items in the
                    // same statement; for example deleting batch 5 removes every item whose
                    // BatchOperationId is 5.
                    table.ForeignKey(
                        name: "FK_BatchOperationItems_BatchOperations_BatchOperationId",
                        column: x => x.BatchOperationId,
                        principalTable: "BatchOperations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Value holds either a single sender or a whole domain, told apart by IsDomain.
            // AccountId is nullable, and a row with null AccountId is tied to no account; SQLite
            // does not check a null foreign key value. AddedBy is required free text.
            migrationBuilder.CreateTable(
                name: "BlockedSenders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    IsDomain = table.Column<bool>(type: "INTEGER", nullable: false),
                    AddedBy = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BlockedSenders", x => x.Id);
                    // No onDelete is given, so the key uses NoAction: when foreign keys are
                    // enforced, deleting an account that still has blocked-sender rows fails
                    // instead of cascading, unlike its folders or messages.
                    table.ForeignKey(
                        name: "FK_BlockedSenders_MailAccounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "MailAccounts",
                        principalColumn: "Id");
                });

            // Per-account folder with its own sync cursor. UidValidity and LastSeenUid are long
            // because IMAP UIDs and UIDVALIDITY are unsigned 32-bit numbers: 4294967295 overflows
            // an int but fits a long. MessageCount and UnreadCount are stored counters, not
            // computed from MailMessages, so they only change when code writes them.
            migrationBuilder.CreateTable(
                name: "MailFolders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    FolderType = table.Column<int>(type: "INTEGER", nullable: false),
                    UidValidity = table.Column<long>(type: "INTEGER", nullable: false),
                    LastSeenUid = table.Column<long>(type: "INTEGER", nullable: false),
                    MessageCount = table.Column<int>(type: "INTEGER", nullable: false),
                    UnreadCount = table.Column<int>(type: "INTEGER", nullable: false),
                    IsSubscribed = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsSyncEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSyncAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MailFolders", x => x.Id);
                    // Deleting an account removes its folders, and through their own cascades the
                    // messages and sync states inside them.
                    table.ForeignKey(
                        name: "FK_MailFolders_MailAccounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "MailAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ConditionType, ConditionValue and Action are free text rather than integer codes, so
            // the schema accepts any string in them. Priority has no index or uniqueness, so two
            // rules of one account may share a priority and any tie order is up to the reading
            // code.
            migrationBuilder.CreateTable(
                name: "MailRules",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    ConditionType = table.Column<string>(type: "TEXT", nullable: false),
                    ConditionValue = table.Column<string>(type: "TEXT", nullable: false),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    ActionValue = table.Column<string>(type: "TEXT", nullable: true),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MailRules", x => x.Id);
                    // As with BlockedSenders there is no delete action: when foreign keys are
                    // enforced an account cannot be deleted while rules still point at it, and
                    // rules with null AccountId are not affected.
                    table.ForeignKey(
                        name: "FK_MailRules_MailAccounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "MailAccounts",
                        principalColumn: "Id");
                });

            // Groups messages of one account. LastMessageAt is stored in the row and nullable, so
            // it changes only when code updates it as messages arrive.
            migrationBuilder.CreateTable(
                name: "MailThreads",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    Subject = table.Column<string>(type: "TEXT", nullable: true),
                    LastMessageAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MailThreads", x => x.Id);
                    // Threads cascade away with their account; deleting a thread itself does not
                    // delete messages or drafts but sets their ThreadId to null through the
                    // SetNull keys on those tables.
                    table.ForeignKey(
                        name: "FK_MailThreads_MailAccounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "MailAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same shape as BlockedSenders, with Value and IsDomain naming a sender or domain. The
            // schema does not stop the same Value from being listed in both tables, so any
            // precedence between them is left to code.
            migrationBuilder.CreateTable(
                name: "TrustedSenders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    IsDomain = table.Column<bool>(type: "INTEGER", nullable: false),
                    AddedBy = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TrustedSenders", x => x.Id);
                    // No delete action, as with BlockedSenders, so when foreign keys are enforced
                    // trusted-sender rows block deleting their account.
                    table.ForeignKey(
                        name: "FK_TrustedSenders_MailAccounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "MailAccounts",
                        principalColumn: "Id");
                });

            // Each row is one saved copy of a profile's Content. No unique index covers
            // StyleProfileFileId with VersionNumber, so the writer chooses the number and
            // duplicate numbers for one file are not rejected.
            migrationBuilder.CreateTable(
                name: "StyleProfileVersions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StyleProfileFileId = table.Column<int>(type: "INTEGER", nullable: false),
                    VersionNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    Content = table.Column<string>(type: "TEXT", nullable: false),
                    ChangeReason = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StyleProfileVersions", x => x.Id);
                    // Deleting a StyleProfileFiles row removes all its versions.
                    table.ForeignKey(
                        name: "FK_StyleProfileVersions_StyleProfileFiles_StyleProfileFileId",
                        column: x => x.StyleProfileFileId,
                        principalTable: "StyleProfileFiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sync cursor per account and folder. HighestModSeq is a nullable long, so a row can
            // exist without a mod-sequence; an IMAP CONDSTORE mod-sequence is an unsigned 63-bit
            // value and fits a long. This LastSeenUid is separate from MailFolders.LastSeenUid, so
            // the two can differ unless code writes both. No unique index covers FolderId, so one
            // folder may have several rows.
            migrationBuilder.CreateTable(
                name: "SyncStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    FolderId = table.Column<int>(type: "INTEGER", nullable: false),
                    LastSeenUid = table.Column<long>(type: "INTEGER", nullable: false),
                    HighestModSeq = table.Column<long>(type: "INTEGER", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    LastSyncAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncStates", x => x.Id);
                    // A sync state goes away when its account is deleted, either through this key
                    // directly or through the folder cascade below; SQLite accepts the two cascade
                    // paths reaching the same row.
                    table.ForeignKey(
                        name: "FK_SyncStates_MailAccounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "MailAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a single folder also removes its sync states, even when the account
                    // stays.
                    table.ForeignKey(
                        name: "FK_SyncStates_MailFolders_FolderId",
                        column: x => x.FolderId,
                        principalTable: "MailFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per message in a folder, located on the server by ImapUid within
            // UidValidity. MessageId, InReplyTo and References are TEXT header values, unlike the
            // integer MessageId columns in the AI, attachment and recipient tables, which hold
            // this table's Id. BodyText and BodyHtml are both nullable, so a message can be stored
            // without a body. IsDeleted and DeletedAt allow a soft delete that leaves every
            // dependent row in place.
            migrationBuilder.CreateTable(
                name: "MailMessages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    FolderId = table.Column<int>(type: "INTEGER", nullable: false),
                    ThreadId = table.Column<int>(type: "INTEGER", nullable: true),
                    ImapUid = table.Column<long>(type: "INTEGER", nullable: false),
                    UidValidity = table.Column<long>(type: "INTEGER", nullable: false),
                    MessageId = table.Column<string>(type: "TEXT", nullable: true),
                    InReplyTo = table.Column<string>(type: "TEXT", nullable: true),
                    References = table.Column<string>(type: "TEXT", nullable: true),
                    Subject = table.Column<string>(type: "TEXT", nullable: true),
                    SenderAddress = table.Column<string>(type: "TEXT", nullable: true),
                    SenderDisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    DateSent = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DateReceived = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsRead = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsFlagged = table.Column<bool>(type: "INTEGER", nullable: false),
                    HasAttachments = table.Column<bool>(type: "INTEGER", nullable: false),
                    BodyText = table.Column<string>(type: "TEXT", nullable: true),
                    BodyHtml = table.Column<string>(type: "TEXT", nullable: true),
                    RawSize = table.Column<long>(type: "INTEGER", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MailMessages", x => x.Id);
                    // Deleting an account deletes its messages directly, in addition to the path
                    // through its folders.
                    table.ForeignKey(
                        name: "FK_MailMessages_MailAccounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "MailAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a folder deletes its messages, which in turn removes their
                    // classifications, summaries, attachments and recipient rows and clears
                    // OriginalMessageId on drafts. When foreign keys are enforced, an AiJobs row
                    // pointing at one of those messages makes the whole delete fail.
                    table.ForeignKey(
                        name: "FK_MailMessages_MailFolders_FolderId",
                        column: x => x.FolderId,
                        principalTable: "MailFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a thread keeps its messages and sets ThreadId to null; SetNull
                    // works here because ThreadId is nullable.
                    table.ForeignKey(
                        name: "FK_MailMessages_MailThreads_ThreadId",
                        column: x => x.ThreadId,
                        principalTable: "MailThreads",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // At most one row per message through the unique index IX_AiClassifications_MessageId,
            // so storing a second classification for a message fails and the existing row must be
            // updated or removed first. ConfidenceScore is REAL, and NeedsReply is an integer code
            // rather than a 0 or 1 flag. SecurityWarningsJson is plain text to the database and is
            // not parsed or checked.
            migrationBuilder.CreateTable(
                name: "AiClassifications",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MessageId = table.Column<int>(type: "INTEGER", nullable: false),
                    PrimaryClassification = table.Column<int>(type: "INTEGER", nullable: false),
                    SecondaryClassification = table.Column<int>(type: "INTEGER", nullable: true),
                    ConfidenceScore = table.Column<double>(type: "REAL", nullable: false),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    NeedsReply = table.Column<int>(type: "INTEGER", nullable: false),
                    Reasoning = table.Column<string>(type: "TEXT", nullable: true),
                    SecurityWarningsJson = table.Column<string>(type: "TEXT", nullable: true),
                    IsPromptInjectionRisk = table.Column<bool>(type: "INTEGER", nullable: false),
                    AiProvider = table.Column<string>(type: "TEXT", nullable: false),
                    AiModel = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AiClassifications", x => x.Id);
                    // Deleting a message removes its classification.
                    table.ForeignKey(
                        name: "FK_AiClassifications_MailMessages_MessageId",
                        column: x => x.MessageId,
                        principalTable: "MailMessages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Work items with Status and ScheduledAt, read through IX_AiJobs_Status_ScheduledAt.
            // RetryCount and MaxRetries are both stored per row, so each job carries its own retry
            // limit. MessageId has a foreign key, while DraftId is a plain nullable integer that
            // is not checked against Drafts.
            migrationBuilder.CreateTable(
                name: "AiJobs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MessageId = table.Column<int>(type: "INTEGER", nullable: true),
                    DraftId = table.Column<int>(type: "INTEGER", nullable: true),
                    JobType = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    CustomInstructions = table.Column<string>(type: "TEXT", nullable: true),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    MaxRetries = table.Column<int>(type: "INTEGER", nullable: false),
                    LastErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    ScheduledAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StartedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AiJobs", x => x.Id);
                    // No delete action: when foreign keys are enforced, deleting a message that
                    // still has jobs fails. Because messages cascade from folders and accounts,
                    // such a job also blocks deleting its folder or account.
                    table.ForeignKey(
                        name: "FK_AiJobs_MailMessages_MessageId",
                        column: x => x.MessageId,
                        principalTable: "MailMessages",
                        principalColumn: "Id");
                });

            // At most one summary per message through the unique index IX_AiSummaries_MessageId;
            // SummaryType is free text, so summaries of different types for one message cannot
            // coexist.
            migrationBuilder.CreateTable(
                name: "AiSummaries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MessageId = table.Column<int>(type: "INTEGER", nullable: false),
                    SummaryText = table.Column<string>(type: "TEXT", nullable: false),
                    SummaryType = table.Column<string>(type: "TEXT", nullable: false),
                    AiProvider = table.Column<string>(type: "TEXT", nullable: false),
                    AiModel = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AiSummaries", x => x.Id);
                    // Deleting a message removes its summary.
                    table.ForeignKey(
                        name: "FK_AiSummaries_MailMessages_MessageId",
                        column: x => x.MessageId,
                        principalTable: "MailMessages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Composed message for an account. ToAddressesJson, CcAddressesJson and
            // BccAddressesJson are required TEXT, so a draft with no Cc still stores some text in
            // that column. ImapUid and ImapUidValidity are nullable, so a draft can have neither;
            // when set they pair the same way as ImapUid and UidValidity on MailMessages. BodyText
            // is required, while BodyHtml and every AI column are optional.
            migrationBuilder.CreateTable(
                name: "Drafts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    OriginalMessageId = table.Column<int>(type: "INTEGER", nullable: true),
                    ThreadId = table.Column<int>(type: "INTEGER", nullable: true),
                    Subject = table.Column<string>(type: "TEXT", nullable: true),
                    ToAddressesJson = table.Column<string>(type: "TEXT", nullable: false),
                    CcAddressesJson = table.Column<string>(type: "TEXT", nullable: false),
                    BccAddressesJson = table.Column<string>(type: "TEXT", nullable: false),
                    BodyText = table.Column<string>(type: "TEXT", nullable: false),
                    BodyHtml = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    AiProvider = table.Column<string>(type: "TEXT", nullable: true),
                    AiModel = table.Column<string>(type: "TEXT", nullable: true),
                    ConfidenceScore = table.Column<double>(type: "REAL", nullable: true),
                    AiNotes = table.Column<string>(type: "TEXT", nullable: true),
                    ImapUid = table.Column<long>(type: "INTEGER", nullable: true),
                    ImapUidValidity = table.Column<long>(type: "INTEGER", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Drafts", x => x.Id);
                    // Deleting an account deletes its drafts, and with them their corrections and
                    // versions.
                    table.ForeignKey(
                        name: "FK_Drafts_MailAccounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "MailAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting the original message keeps the draft and sets OriginalMessageId to
                    // null.
                    table.ForeignKey(
                        name: "FK_Drafts_MailMessages_OriginalMessageId",
                        column: x => x.OriginalMessageId,
                        principalTable: "MailMessages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Deleting a thread keeps its drafts and sets their ThreadId to null.
                    table.ForeignKey(
                        name: "FK_Drafts_MailThreads_ThreadId",
                        column: x => x.ThreadId,
                        principalTable: "MailThreads",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Metadata for one attachment; FileSize is a long byte count. LocalPath is only a
            // stored string, so when a row is removed by cascade the database drops the path, not
            // any file it names. AnalysisResult and AnalyzedAt are nullable together with
            // ContentId, and IsInline is a 0 or 1 flag.
            migrationBuilder.CreateTable(
                name: "MessageAttachments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MessageId = table.Column<int>(type: "INTEGER", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    ContentType = table.Column<string>(type: "TEXT", nullable: false),
                    FileSize = table.Column<long>(type: "INTEGER", nullable: false),
                    ContentId = table.Column<string>(type: "TEXT", nullable: true),
                    IsInline = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalPath = table.Column<string>(type: "TEXT", nullable: true),
                    AnalysisResult = table.Column<string>(type: "TEXT", nullable: true),
                    AnalyzedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MessageAttachments", x => x.Id);
                    // Deleting a message removes its attachment rows.
                    table.ForeignKey(
                        name: "FK_MessageAttachments_MailMessages_MessageId",
                        column: x => x.MessageId,
                        principalTable: "MailMessages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links messages to addresses; a message with two To recipients and one Cc recipient
            // has three rows here, each pointing at a MailAddresses row and carrying its
            // RecipientType code.
            migrationBuilder.CreateTable(
                name: "MessageRecipients",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MessageId = table.Column<int>(type: "INTEGER", nullable: false),
                    AddressId = table.Column<int>(type: "INTEGER", nullable: false),
                    RecipientType = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MessageRecipients", x => x.Id);
                    // Deleting a MailAddresses row removes every recipient row that uses it,
                    // across all messages.
                    table.ForeignKey(
                        name: "FK_MessageRecipients_MailAddresses_AddressId",
                        column: x => x.AddressId,
                        principalTable: "MailAddresses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a message removes its recipient rows but leaves the MailAddresses
                    // rows they pointed at.
                    table.ForeignKey(
                        name: "FK_MessageRecipients_MailMessages_MessageId",
                        column: x => x.MessageId,
                        principalTable: "MailMessages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // AccountId is required but has no foreign key, so it is neither checked nor cascaded;
            // the rows still go away with their draft through DraftId. OriginalText and
            // CorrectedText are both nullable, and ChangeType is an integer code.
            migrationBuilder.CreateTable(
                name: "DraftCorrections",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DraftId = table.Column<int>(type: "INTEGER", nullable: false),
                    AccountId = table.Column<int>(type: "INTEGER", nullable: false),
                    ChangeType = table.Column<int>(type: "INTEGER", nullable: false),
                    OriginalText = table.Column<string>(type: "TEXT", nullable: true),
                    CorrectedText = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DraftCorrections", x => x.Id);
                    // Deleting a draft removes its corrections.
                    table.ForeignKey(
                        name: "FK_DraftCorrections_Drafts_DraftId",
                        column: x => x.DraftId,
                        principalTable: "Drafts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // As with StyleProfileVersions, no uniqueness covers DraftId with VersionNumber, so
            // the writer picks the number and duplicates are accepted. BodyText is required and
            // BodyHtml optional.
            migrationBuilder.CreateTable(
                name: "DraftVersions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DraftId = table.Column<int>(type: "INTEGER", nullable: false),
                    VersionNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    BodyText = table.Column<string>(type: "TEXT", nullable: false),
                    BodyHtml = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DraftVersions", x => x.Id);
                    // Deleting a draft removes all its versions.
                    table.ForeignKey(
                        name: "FK_DraftVersions_Drafts_DraftId",
                        column: x => x.DraftId,
                        principalTable: "Drafts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique on MessageId, which enforces the one-classification-per-message rule and also
            // serves lookups of a message's classification.
            migrationBuilder.CreateIndex(
                name: "IX_AiClassifications_MessageId",
                table: "AiClassifications",
                column: "MessageId",
                unique: true);

            // Lets jobs of one message be found without a scan, and lets SQLite check the NoAction
            // key on a message delete through this index.
            migrationBuilder.CreateIndex(
                name: "IX_AiJobs_MessageId",
                table: "AiJobs",
                column: "MessageId");

            // Column order matters: a query with Status equal to one value and a range or ordering
            // on ScheduledAt can use this index, for example jobs with a given Status scheduled up
            // to now in time order, but a query on ScheduledAt alone cannot seek on it.
            // ScheduledAt is TEXT, so its comparisons are string comparisons.
            migrationBuilder.CreateIndex(
                name: "IX_AiJobs_Status_ScheduledAt",
                table: "AiJobs",
                columns: new[] { "Status", "ScheduledAt" });

            // Unique on MessageId, so each message has at most one summary.
            migrationBuilder.CreateIndex(
                name: "IX_AiSummaries_MessageId",
                table: "AiSummaries",
                column: "MessageId",
                unique: true);

            // Unique on Key; an insert with a Key that already exists fails here, which is what
            // makes Key the real lookup key of settings.
            migrationBuilder.CreateIndex(
                name: "IX_ApplicationSettings_Key",
                table: "ApplicationSettings",
                column: "Key",
                unique: true);

            // Lets the cascade from BatchOperations and item lookups by batch find rows by
            // BatchOperationId without scanning.
            migrationBuilder.CreateIndex(
                name: "IX_BatchOperationItems_BatchOperationId",
                table: "BatchOperationItems",
                column: "BatchOperationId");

            // AccountId is nullable; SQLite also stores null keys in the index, so rows without an
            // account are covered too.
            migrationBuilder.CreateIndex(
                name: "IX_BlockedSenders_AccountId",
                table: "BlockedSenders",
                column: "AccountId");

            // Serves the cascade from Drafts and lookups of a draft's corrections.
            migrationBuilder.CreateIndex(
                name: "IX_DraftCorrections_DraftId",
                table: "DraftCorrections",
                column: "DraftId");

            // Serves the account cascade and listing drafts per account.
            migrationBuilder.CreateIndex(
                name: "IX_Drafts_AccountId",
                table: "Drafts",
                column: "AccountId");

            // Also speeds the SetNull update that runs when an original message is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Drafts_OriginalMessageId",
                table: "Drafts",
                column: "OriginalMessageId");

            // Also speeds the SetNull update that runs when a thread is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Drafts_ThreadId",
                table: "Drafts",
                column: "ThreadId");

            // Serves the cascade from Drafts and lookups of a draft's versions.
            migrationBuilder.CreateIndex(
                name: "IX_DraftVersions_DraftId",
                table: "DraftVersions",
                column: "DraftId");

            // Not unique, so it speeds lookups by Address but does not stop the same address being
            // inserted twice.
            migrationBuilder.CreateIndex(
                name: "IX_MailAddresses_Address",
                table: "MailAddresses",
                column: "Address");

            // Not unique, so two folders with the same Name in one account are accepted. The
            // leading AccountId column also serves the account foreign key, and no separate
            // AccountId index is created for MailFolders.
            migrationBuilder.CreateIndex(
                name: "IX_MailFolders_AccountId_Name",
                table: "MailFolders",
                columns: new[] { "AccountId", "Name" });

            // Serves the account cascade and queries of all messages in an account.
            migrationBuilder.CreateIndex(
                name: "IX_MailMessages_AccountId",
                table: "MailMessages",
                column: "AccountId");

            // Finds a message by folder, UID and UIDVALIDITY together, for example FolderId 10,
            // ImapUid 4521 and UidValidity 1. It is not unique, so a repeated fetch can insert a
            // duplicate row unless code checks first. The leading FolderId also serves the folder
            // foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_MailMessages_FolderId_ImapUid_UidValidity",
                table: "MailMessages",
                columns: new[] { "FolderId", "ImapUid", "UidValidity" });

            // Serves listing a thread's messages and the SetNull update when a thread is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_MailMessages_ThreadId",
                table: "MailMessages",
                column: "ThreadId");

            // Serves listing rules per account and the NoAction check when an account is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_MailRules_AccountId",
                table: "MailRules",
                column: "AccountId");

            // Serves the account cascade and listing threads per account.
            migrationBuilder.CreateIndex(
                name: "IX_MailThreads_AccountId",
                table: "MailThreads",
                column: "AccountId");

            // Serves the message cascade and listing a message's attachments.
            migrationBuilder.CreateIndex(
                name: "IX_MessageAttachments_MessageId",
                table: "MessageAttachments",
                column: "MessageId");

            // Serves the cascade from MailAddresses and finding messages that include a given
            // address.
            migrationBuilder.CreateIndex(
                name: "IX_MessageRecipients_AddressId",
                table: "MessageRecipients",
                column: "AddressId");

            // Serves the message cascade and listing a message's recipients.
            migrationBuilder.CreateIndex(
                name: "IX_MessageRecipients_MessageId",
                table: "MessageRecipients",
                column: "MessageId");

            // Serves the cascade from StyleProfileFiles and reading a profile's versions.
            migrationBuilder.CreateIndex(
                name: "IX_StyleProfileVersions_StyleProfileFileId",
                table: "StyleProfileVersions",
                column: "StyleProfileFileId");

            // Serves the account cascade into SyncStates.
            migrationBuilder.CreateIndex(
                name: "IX_SyncStates_AccountId",
                table: "SyncStates",
                column: "AccountId");

            // Serves the folder cascade into SyncStates and finding the sync state of a folder.
            migrationBuilder.CreateIndex(
                name: "IX_SyncStates_FolderId",
                table: "SyncStates",
                column: "FolderId");

            // Serves listing trusted senders per account and the NoAction check on account delete.
            migrationBuilder.CreateIndex(
                name: "IX_TrustedSenders_AccountId",
                table: "TrustedSenders",
                column: "AccountId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops leaf tables first, those that no other table references; dropping a table
            // also removes its indexes, so no index is dropped separately.
            migrationBuilder.DropTable(
                name: "AiClassifications");

            migrationBuilder.DropTable(
                name: "AiJobs");

            migrationBuilder.DropTable(
                name: "AiRequests");

            migrationBuilder.DropTable(
                name: "AiSummaries");

            migrationBuilder.DropTable(
                name: "ApplicationSettings");

            migrationBuilder.DropTable(
                name: "AuditLog");

            migrationBuilder.DropTable(
                name: "BatchOperationItems");

            migrationBuilder.DropTable(
                name: "BlockedSenders");

            migrationBuilder.DropTable(
                name: "DraftCorrections");

            migrationBuilder.DropTable(
                name: "DraftVersions");

            migrationBuilder.DropTable(
                name: "MailRules");

            migrationBuilder.DropTable(
                name: "MessageAttachments");

            migrationBuilder.DropTable(
                name: "MessageRecipients");

            migrationBuilder.DropTable(
                name: "Notifications");

            migrationBuilder.DropTable(
                name: "PermissionRequests");

            migrationBuilder.DropTable(
                name: "StyleProfileVersions");

            migrationBuilder.DropTable(
                name: "SyncStates");

            migrationBuilder.DropTable(
                name: "TrustedSenders");

            migrationBuilder.DropTable(
                name: "UserProfiles");

            // Parents follow once their children are gone: BatchOperations after its items, then
            // Drafts after its corrections and versions.
            migrationBuilder.DropTable(
                name: "BatchOperations");

            migrationBuilder.DropTable(
                name: "Drafts");

            // MailAddresses only after MessageRecipients, its sole referencing table, has been
            // dropped.
            migrationBuilder.DropTable(
                name: "MailAddresses");

            // StyleProfileFiles only after StyleProfileVersions has been dropped.
            migrationBuilder.DropTable(
                name: "StyleProfileFiles");

            // MailMessages only after every table that references it, including Drafts, has been
            // dropped.
            migrationBuilder.DropTable(
                name: "MailMessages");

            // MailFolders after MailMessages and SyncStates, both of which reference it.
            migrationBuilder.DropTable(
                name: "MailFolders");

            // MailThreads after MailMessages and Drafts, the two tables that point at it with
            // SetNull keys.
            migrationBuilder.DropTable(
                name: "MailThreads");

            // MailAccounts last, since folders, threads, messages, drafts, rules, sync states and
            // sender lists all reference it.
            migrationBuilder.DropTable(
                name: "MailAccounts");
        }
    }
}
