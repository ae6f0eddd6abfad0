-- The IDO runtime's stored procedures and functions, as definitions for the SQL Server stand-in:
-- a body's last result set gives the OUTPUT parameters (same-named columns) and the return value
-- (column RETURN_VALUE). @@SPID is the calling connection's server process id.

-- Session variables belong to the session that InitSession2SubSp bound to the connection.
INSERT INTO StandInRoutines VALUES ('InitSession2SubSp', 'P',
 '@SessionID uniqueidentifier, @UserName nvarchar(80), @ConfigName nvarchar(80), @FrameworkSession tinyint = 0', NULL,
 'INSERT OR REPLACE INTO SessionContextNames (ProcessID, SessionID, ContextName)
    VALUES (@@SPID, @SessionID, (SELECT ContextName FROM SessionContextNames WHERE ProcessID = @@SPID));
  DELETE FROM ProcessVariables WHERE ProcessID = @@SPID;
  INSERT INTO ConnectionInformation (ConnectionID, UserName, ConfigName, FrameworkSession, CreateDate)
    VALUES (@SessionID, @UserName, @ConfigName, IFNULL(@FrameworkSession, 0), getdate())
    ON CONFLICT (ConnectionID) DO UPDATE SET UserName = IFNULL(excluded.UserName, UserName), ConfigName = IFNULL(excluded.ConfigName, ConfigName)');

INSERT INTO StandInRoutines VALUES ('SetSessionContextNameSp', 'P', '@ContextName nvarchar(128)', NULL,
 'UPDATE SessionContextNames SET ContextName = @ContextName WHERE ProcessID = @@SPID');

INSERT INTO StandInRoutines VALUES ('CloseSessionSp', 'P', '@SessionID uniqueidentifier', NULL,
 'DELETE FROM SessionVariables WHERE SessionID = @SessionID;
  DELETE FROM SessionContextNames WHERE SessionID = @SessionID;
  DELETE FROM ConnectionInformation WHERE ConnectionID = @SessionID');

INSERT INTO StandInRoutines VALUES ('DefineVariableSp', 'P',
 '@VariableName nvarchar(80), @VariableValue nvarchar(4000), @Infobar nvarchar(2800) OUTPUT', NULL,
 'INSERT OR REPLACE INTO SessionVariables (SessionID, VariableName, VariableValue)
    SELECT SessionID, @VariableName, @VariableValue FROM SessionContextNames
    WHERE ProcessID = @@SPID AND SessionID IS NOT NULL AND IFNULL(@VariableName, '''') <> '''';
  SELECT CASE WHEN IFNULL(@VariableName, '''') = '''' OR changes() = 0 THEN 16 ELSE 0 END AS RETURN_VALUE,
    CASE WHEN IFNULL(@VariableName, '''') = '''' THEN ''A session variable needs a name.''
         WHEN changes() = 0 THEN ''No session is open on this connection.'' ELSE @Infobar END AS Infobar');

INSERT INTO StandInRoutines VALUES ('GetSessionVariableSp', 'P',
 '@VariableName nvarchar(80), @DefaultValue nvarchar(4000), @DeleteVariable tinyint = 0, @VariableValue nvarchar(4000) OUTPUT', NULL,
 'SELECT IFNULL((SELECT v.VariableValue FROM SessionVariables v JOIN SessionContextNames s ON s.SessionID = v.SessionID
    WHERE s.ProcessID = @@SPID AND v.VariableName = @VariableName), @DefaultValue) AS VariableValue;
  DELETE FROM SessionVariables WHERE IFNULL(@DeleteVariable, 0) = 1 AND VariableName = @VariableName
    AND SessionID = (SELECT SessionID FROM SessionContextNames WHERE ProcessID = @@SPID)');

INSERT INTO StandInRoutines VALUES ('UndefineVariableSp', 'P', '@VariableName nvarchar(80), @Infobar nvarchar(2800) OUTPUT', NULL,
 'DELETE FROM SessionVariables WHERE VariableName = @VariableName
    AND SessionID = (SELECT SessionID FROM SessionContextNames WHERE ProcessID = @@SPID)');

-- Process variables belong to the connection (server process) that set them.
INSERT INTO StandInRoutines VALUES ('DefineProcessVariableSp', 'P',
 '@VariableName nvarchar(80), @VariableValue nvarchar(4000), @Infobar nvarchar(2800) OUTPUT', NULL,
 'INSERT OR REPLACE INTO ProcessVariables (ProcessID, VariableName, VariableValue)
    SELECT @@SPID, @VariableName, @VariableValue WHERE IFNULL(@VariableName, '''') <> '''';
  SELECT CASE WHEN IFNULL(@VariableName, '''') = '''' THEN 16 ELSE 0 END AS RETURN_VALUE,
    CASE WHEN IFNULL(@VariableName, '''') = '''' THEN ''A process variable needs a name.'' ELSE @Infobar END AS Infobar');

INSERT INTO StandInRoutines VALUES ('GetProcessVariableSp', 'P',
 '@VariableName nvarchar(80), @DefaultValue nvarchar(4000), @DeleteVariable tinyint = 0, @VariableValue nvarchar(4000) OUTPUT, @Infobar nvarchar(2800) OUTPUT', NULL,
 'SELECT IFNULL((SELECT VariableValue FROM ProcessVariables WHERE ProcessID = @@SPID AND VariableName = @VariableName), @DefaultValue) AS VariableValue,
    @Infobar AS Infobar;
  DELETE FROM ProcessVariables WHERE IFNULL(@DeleteVariable, 0) = 1 AND ProcessID = @@SPID AND VariableName = @VariableName');

INSERT INTO StandInRoutines VALUES ('UndefineProcessVariableSp', 'P', '@VariableName nvarchar(80), @Infobar nvarchar(2800) OUTPUT', NULL,
 'DELETE FROM ProcessVariables WHERE ProcessID = @@SPID AND VariableName = @VariableName');

-- The text of message @BaseMsg with %1 to %9 replaced by the arguments, appended on a new line to
-- @Infobar; an argument written @Name stands for the text MessageStrings holds under Name. NULL
-- when there is no such message.
INSERT INTO StandInRoutines VALUES ('MsgAppSp', 'P',
 '@Infobar nvarchar(2800) OUTPUT, @BaseMsg nvarchar(80), @Parm1 nvarchar(2800) = NULL, @Parm2 nvarchar(2800) = NULL, @Parm3 nvarchar(2800) = NULL, @Parm4 nvarchar(2800) = NULL, @Parm5 nvarchar(2800) = NULL, @Parm6 nvarchar(2800) = NULL, @Parm7 nvarchar(2800) = NULL, @Parm8 nvarchar(2800) = NULL, @Parm9 nvarchar(2800) = NULL', NULL,
 'SELECT CASE WHEN m.MessageText IS NULL THEN NULL ELSE
      CASE WHEN IFNULL(@Infobar, '''') = '''' THEN '''' ELSE @Infobar || char(13, 10) END ||
      replace(replace(replace(replace(replace(replace(replace(replace(replace(m.MessageText,
        ''%1'', IFNULL((SELECT Text FROM MessageStrings WHERE ''@'' || Name = @Parm1), IFNULL(@Parm1, ''''))),
        ''%2'', IFNULL((SELECT Text FROM MessageStrings WHERE ''@'' || Name = @Parm2), IFNULL(@Parm2, ''''))),
        ''%3'', IFNULL((SELECT Text FROM MessageStrings WHERE ''@'' || Name = @Parm3), IFNULL(@Parm3, ''''))),
        ''%4'', IFNULL((SELECT Text FROM MessageStrings WHERE ''@'' || Name = @Parm4), IFNULL(@Parm4, ''''))),
        ''%5'', IFNULL((SELECT Text FROM MessageStrings WHERE ''@'' || Name = @Parm5), IFNULL(@Parm5, ''''))),
        ''%6'', IFNULL((SELECT Text FROM MessageStrings WHERE ''@'' || Name = @Parm6), IFNULL(@Parm6, ''''))),
        ''%7'', IFNULL((SELECT Text FROM MessageStrings WHERE ''@'' || Name = @Parm7), IFNULL(@Parm7, ''''))),
        ''%8'', IFNULL((SELECT Text FROM MessageStrings WHERE ''@'' || Name = @Parm8), IFNULL(@Parm8, ''''))),
        ''%9'', IFNULL((SELECT Text FROM MessageStrings WHERE ''@'' || Name = @Parm9), IFNULL(@Parm9, '''')))
    END AS Infobar
  FROM (SELECT (SELECT MessageText FROM ApplicationMessages WHERE MessageID = @BaseMsg) AS MessageText) m');

-- The error message of a database object (a constraint) for a message type; NULL when none.
INSERT INTO StandInRoutines VALUES ('GetErrorMessageSp', 'P',
 '@ObjectName nvarchar(128), @MessageType int, @Infobar nvarchar(2800) OUTPUT', NULL,
 'SELECT (SELECT MessageText FROM ObjectErrorMessages WHERE ObjectName = @ObjectName AND MessageType = @MessageType) AS Infobar');

-- As GetErrorMessageSp, with %1 to %3 replaced by the parts of @Arguments ("a:b:c").
INSERT INTO StandInRoutines VALUES ('GetErrorMessageTextSp', 'P',
 '@ObjectName nvarchar(128), @MessageType int, @Arguments nvarchar(2800), @Infobar nvarchar(2800) OUTPUT', NULL,
 'WITH a (s) AS (SELECT IFNULL(@Arguments, '''') || '':::''),
    b (p1, r) AS (SELECT substr(s, 1, instr(s, '':'') - 1), substr(s, instr(s, '':'') + 1) FROM a),
    c (p1, p2, r) AS (SELECT p1, substr(r, 1, instr(r, '':'') - 1), substr(r, instr(r, '':'') + 1) FROM b),
    d (p1, p2, p3) AS (SELECT p1, p2, substr(r, 1, instr(r, '':'') - 1) FROM c)
  SELECT replace(replace(replace(
      (SELECT MessageText FROM ObjectErrorMessages WHERE ObjectName = @ObjectName AND MessageType = @MessageType),
      ''%1'', p1), ''%2'', p2), ''%3'', p3) AS Infobar
  FROM d');

-- Attachments of a row whose change waits in a workflow are held back.
INSERT INTO StandInRoutines VALUES ('EventSuspendAttachmentsSp', 'P',
 '@PrimaryBaseTableName nvarchar(128), @PrimaryBaseTableRowPointer uniqueidentifier', NULL,
 'INSERT OR REPLACE INTO SuspendedAttachments (TableName, RowPointer, SuspendDate)
    VALUES (@PrimaryBaseTableName, @PrimaryBaseTableRowPointer, getdate())');

-- Properties users added to a table.
INSERT INTO StandInRoutines VALUES ('UETIDOProperties', 'TF', '@table nvarchar(128), @alias nvarchar(128)',
 'Property nvarchar(80), [Column] nvarchar(80), PropertyClass nvarchar(80), DataType nvarchar(30), Precision smallint, Scale tinyint, Implementation nvarchar(2000), IsActive tinyint',
 'SELECT PropertyName, ColumnName, PropertyClass, DataType, Precision, Scale, Implementation, IsActive
  FROM UETProperties WHERE TableName = @table AND IsActive = 1 ORDER BY PropertyName');

-- The user of the connection's session, else the login.
INSERT INTO StandInRoutines VALUES ('UserNameSp', 'FN', NULL, 'nvarchar(80)',
 'SELECT IFNULL((SELECT c.UserName FROM ConnectionInformation c JOIN SessionContextNames s ON s.SessionID = c.ConnectionID
    WHERE s.ProcessID = @@SPID), suser_sname())');

-- 1 when the class of records stored in the table has notes, else 0.
INSERT INTO StandInRoutines VALUES ('GetClassNotesFlagSp', 'P', '@TableName nvarchar(128), @NotesFlag tinyint OUTPUT', NULL,
 'SELECT CASE WHEN EXISTS (SELECT 1 FROM ClassNotes WHERE TableName = @TableName) THEN 1 ELSE 0 END AS NotesFlag');
