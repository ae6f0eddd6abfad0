-- The event system's tables and procedures.

-- Handlers of IDO framework events (IDOName set) and application events (IDOName NULL): each
-- runs stored procedure ProcedureName, in Sequence order, for the initiator it applies to (any
-- when NULL). A suspending handler holds the event for a workflow instead of letting it happen.
CREATE TABLE EventHandlers (
  HandlerID integer PRIMARY KEY,
  EventName nvarchar(80) COLLATE NOCASE NOT NULL,
  IDOName nvarchar(80) COLLATE NOCASE,
  Initiator nvarchar(255) COLLATE NOCASE,
  Sequence int NOT NULL DEFAULT 0,
  Suspends tinyint NOT NULL DEFAULT 0,
  ProcedureName nvarchar(128) COLLATE NOCASE NOT NULL);

-- Item events held for a workflow.
CREATE TABLE SuspendedEvents (
  SuspendedEventID integer PRIMARY KEY,
  EventName nvarchar(80) COLLATE NOCASE NOT NULL,
  IDOName nvarchar(80) COLLATE NOCASE NOT NULL,
  Initiator nvarchar(255) COLLATE NOCASE,
  RowPointer uniqueidentifier COLLATE NOCASE,
  UserName nvarchar(80) COLLATE NOCASE,
  ConfigName nvarchar(80) COLLATE NOCASE,
  SessionID uniqueidentifier COLLATE NOCASE,
  SuspendDate datetime);

-- Application events fired asynchronously, waiting to run.
CREATE TABLE QueuedEvents (
  QueuedEventID integer PRIMARY KEY,
  EventName nvarchar(80) COLLATE NOCASE NOT NULL,
  Initiator nvarchar(255) COLLATE NOCASE,
  EventParmId uniqueidentifier COLLATE NOCASE,
  UserName nvarchar(80) COLLATE NOCASE,
  ConfigName nvarchar(80) COLLATE NOCASE,
  SessionID uniqueidentifier COLLATE NOCASE,
  QueueDate datetime);

-- The parameter sets of application events.
CREATE TABLE EventParameters (
  EventParmId uniqueidentifier COLLATE NOCASE NOT NULL,
  Name nvarchar(80) COLLATE NOCASE NOT NULL,
  Value nvarchar(4000),
  IsOutput tinyint NOT NULL DEFAULT 0,
  CONSTRAINT PK_EventParameters PRIMARY KEY (EventParmId, Name));

INSERT INTO StandInRoutines VALUES ('InsertEventInputParameterSp', 'P',
 '@EventParmId uniqueidentifier, @Name nvarchar(80), @Value nvarchar(4000), @IsOutput bit', NULL,
 'INSERT OR REPLACE INTO EventParameters (EventParmId, Name, Value, IsOutput) VALUES (@EventParmId, @Name, @Value, IFNULL(@IsOutput, 0))');

INSERT INTO StandInRoutines VALUES ('EventGetOutputParametersSp', 'P', '@EventParmId uniqueidentifier', NULL,
 'SELECT Name, IFNULL(Value, '''') AS Value FROM EventParameters WHERE EventParmId = @EventParmId AND IsOutput = 1 ORDER BY Name');

-- The initiators that suspending insert handlers of an IDO apply to; a NULL row means any.
INSERT INTO StandInRoutines VALUES ('IDOSuspendingInsertAppliesToInitiators', 'TF', '@IDOName nvarchar(80)', 'Initiator nvarchar(255)',
 'SELECT DISTINCT Initiator FROM EventHandlers WHERE EventName = ''IdoOnItemInsert'' AND IDOName = @IDOName AND Suspends = 1');
