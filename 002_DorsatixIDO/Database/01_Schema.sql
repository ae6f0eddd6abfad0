-- The IDO runtime's own tables and views, in SQLite SQL for the SQL Server stand-in
-- (stubs/SqlServer). Text columns compare without case, as SQL Server's do. Schema ido's tables
-- are named ido_<Table>; the stand-in reads [ido].[Table] as [ido_Table].

-- The stand-in's own table: stored procedures (P), table-valued functions (TF) and scalar
-- functions (FN), with their parameter list, result columns and body of SQLite statements.
CREATE TABLE StandInRoutines (
  Name nvarchar(128) COLLATE NOCASE NOT NULL PRIMARY KEY,
  Kind nvarchar(2) NOT NULL,
  Parameters nvarchar(4000),
  Returns nvarchar(4000),
  Body nvarchar(4000) NOT NULL);

-- IDO metadata: DevelopmentFlag 0 is the production row, 1 a development row checked out by LockBy.
CREATE TABLE ido_Collections (
  CollectionName nvarchar(80) COLLATE NOCASE NOT NULL,
  ServerName nvarchar(80) COLLATE NOCASE NOT NULL,
  CollectionDesc nvarchar(255) COLLATE NOCASE,
  RevisionNo int NOT NULL DEFAULT 1,
  RevisionDate datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  CreateDate datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  DevelopmentFlag int NOT NULL DEFAULT 0,
  LockBy nvarchar(80) COLLATE NOCASE,
  CustomAssemblyName nvarchar(80) COLLATE NOCASE,
  ExtClassNamespace nvarchar(80) COLLATE NOCASE,
  ExtClassName nvarchar(80) COLLATE NOCASE,
  Extends nvarchar(80) COLLATE NOCASE,
  ReplaceFlag tinyint,
  CONSTRAINT PK_ido_Collections PRIMARY KEY (CollectionName, DevelopmentFlag, LockBy));

CREATE TABLE ido_Tables (
  CollectionName nvarchar(80) COLLATE NOCASE NOT NULL,
  DevelopmentFlag int NOT NULL DEFAULT 0,
  TableName nvarchar(128) COLLATE NOCASE NOT NULL,
  TableAlias nvarchar(80) COLLATE NOCASE NOT NULL,
  TableType smallint NOT NULL,  -- 0 secondary, 1 base, 3 primary
  JoinType smallint NOT NULL DEFAULT -1,  -- -1 none, 0 inner, 1 outer
  JoinText nvarchar(2000) COLLATE NOCASE,
  CONSTRAINT PK_ido_Tables PRIMARY KEY (CollectionName, DevelopmentFlag, TableAlias));

CREATE TABLE ido_Properties (
  CollectionName nvarchar(80) COLLATE NOCASE NOT NULL,
  DevelopmentFlag int NOT NULL DEFAULT 0,
  PropertyName nvarchar(80) COLLATE NOCASE NOT NULL,
  PropertyDesc nvarchar(255) COLLATE NOCASE,
  PropertyClass nvarchar(80) COLLATE NOCASE,
  PropertyType smallint NOT NULL DEFAULT 0,  -- 0 bound, 1 derived, 2 unbound, 3 subcollection
  ColumnName nvarchar(80) COLLATE NOCASE,
  ColumnTableAlias nvarchar(80) COLLATE NOCASE,
  KeySequence smallint,
  SubCollectionName nvarchar(80) COLLATE NOCASE,
  PropertyValue nvarchar(2000) COLLATE NOCASE,  -- derived expression, link-by or unbound value
  PseudoKeyFlag smallint,
  DataType nvarchar(30) COLLATE NOCASE,
  DataLength int,
  DataDecimalPos int,
  DefaultValue nvarchar(255) COLLATE NOCASE,
  ColumnDataType nvarchar(80) COLLATE NOCASE,
  IsRequired smallint,
  IsRORecordFlag smallint,
  DomainIDOName nvarchar(80) COLLATE NOCASE,
  DomainProperty nvarchar(80) COLLATE NOCASE,
  DomainListProperties nvarchar(2000) COLLATE NOCASE,
  BoolTrueValue nvarchar(30) COLLATE NOCASE,
  BoolFalseValue nvarchar(30) COLLATE NOCASE,
  LabelStringID nvarchar(80) COLLATE NOCASE,
  InputMask nvarchar(80) COLLATE NOCASE,
  InputMaskPrompt nvarchar(10) COLLATE NOCASE,
  JustifyFormat nvarchar(10) COLLATE NOCASE,
  DateFormat nvarchar(30) COLLATE NOCASE,
  BinaryDataFormat nvarchar(30) COLLATE NOCASE,
  DefaultIMECharset nvarchar(30) COLLATE NOCASE,
  IsReadOnly smallint,
  CaseFormat nvarchar(10) COLLATE NOCASE,
  IsHTML smallint,
  DisplayDecimalPos int,
  RecordDate datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  RowPointer uniqueidentifier COLLATE NOCASE,
  CONSTRAINT PK_ido_Properties PRIMARY KEY (CollectionName, DevelopmentFlag, PropertyName));

CREATE TABLE ido_Methods (
  CollectionName nvarchar(80) COLLATE NOCASE NOT NULL,
  MethodName nvarchar(80) COLLATE NOCASE NOT NULL,
  MethodDesc nvarchar(255) COLLATE NOCASE,
  StoredProcName nvarchar(80) COLLATE NOCASE,
  MethodType int NOT NULL DEFAULT 0,  -- 0 procedure, 1 procedure custom load, 2 extension, 3 extension custom load
  TxnFlag smallint NOT NULL DEFAULT 0,
  DevelopmentFlag int NOT NULL DEFAULT 0,
  CONSTRAINT PK_ido_Methods PRIMARY KEY (CollectionName, MethodName, DevelopmentFlag));

CREATE TABLE ido_MethodParameters (
  CollectionName nvarchar(80) COLLATE NOCASE NOT NULL,
  MethodName nvarchar(80) COLLATE NOCASE NOT NULL,
  ParameterName nvarchar(80) COLLATE NOCASE NOT NULL,
  Sequence smallint NOT NULL,
  DataType nvarchar(30) COLLATE NOCASE NOT NULL,
  SpDataType nvarchar(30) COLLATE NOCASE,
  SpDataLength int,
  SpDataScale int,
  InputFlag smallint NOT NULL DEFAULT 1,
  OutputFlag smallint NOT NULL DEFAULT 0,
  DevelopmentFlag int NOT NULL DEFAULT 0,
  CONSTRAINT PK_ido_MethodParameters PRIMARY KEY (CollectionName, MethodName, Sequence, DevelopmentFlag));

CREATE TABLE ido_MethodResultSets (
  CollectionName nvarchar(80) COLLATE NOCASE NOT NULL,
  MethodName nvarchar(80) COLLATE NOCASE NOT NULL,
  PropertyName nvarchar(80) COLLATE NOCASE NOT NULL,
  Sequence smallint NOT NULL,
  DevelopmentFlag int NOT NULL DEFAULT 0,
  CONSTRAINT PK_ido_MethodResultSets PRIMARY KEY (CollectionName, MethodName, Sequence, DevelopmentFlag));

CREATE TABLE ido_PropertyClasses (
  ClassName nvarchar(80) COLLATE NOCASE NOT NULL PRIMARY KEY,
  ParentClassName nvarchar(80) COLLATE NOCASE,
  Description nvarchar(255) COLLATE NOCASE,
  DevelopmentFlag int NOT NULL DEFAULT 0,
  DataType nvarchar(30) COLLATE NOCASE,
  DataLength int,
  DataDecimalPos int,
  DefaultValue nvarchar(255) COLLATE NOCASE,
  ColumnDataType nvarchar(80) COLLATE NOCASE,
  IsRequired smallint,
  IsRORecordFlag smallint,
  DomainIDOName nvarchar(80) COLLATE NOCASE,
  DomainProperty nvarchar(80) COLLATE NOCASE,
  DomainListProperties nvarchar(2000) COLLATE NOCASE,
  BoolTrueValue nvarchar(30) COLLATE NOCASE,
  BoolFalseValue nvarchar(30) COLLATE NOCASE,
  LabelStringID nvarchar(80) COLLATE NOCASE,
  InputMask nvarchar(80) COLLATE NOCASE,
  InputMaskPrompt nvarchar(10) COLLATE NOCASE,
  JustifyFormat nvarchar(10) COLLATE NOCASE,
  DateFormat nvarchar(30) COLLATE NOCASE,
  BinaryDataFormat nvarchar(30) COLLATE NOCASE,
  DefaultIMECharset nvarchar(30) COLLATE NOCASE,
  IsReadOnly smallint,
  CaseFormat nvarchar(10) COLLATE NOCASE,
  IsHTML smallint,
  DisplayDecimalPos int,
  RecordDate datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
  RowPointer uniqueidentifier COLLATE NOCASE);

CREATE VIEW IdoPropertyClassesView AS
  SELECT ClassName, ParentClassName, Description, DevelopmentFlag, DataType, DataLength, DataDecimalPos,
    DefaultValue, ColumnDataType, IsRequired, IsRORecordFlag, DomainIDOName, DomainProperty,
    DomainListProperties, BoolTrueValue, BoolFalseValue, LabelStringID, InputMask, InputMaskPrompt,
    JustifyFormat, DateFormat, BinaryDataFormat, DefaultIMECharset, IsReadOnly, CaseFormat, IsHTML,
    DisplayDecimalPos, RecordDate, RowPointer
  FROM ido_PropertyClasses;

-- Extension-class assembly images.
CREATE TABLE ido_CustomAssembly (
  AssemblyName nvarchar(80) COLLATE NOCASE NOT NULL,
  FileName nvarchar(80) COLLATE NOCASE NOT NULL,
  LockBy nvarchar(80) COLLATE NOCASE,
  DevelopmentFlag int NOT NULL DEFAULT 0,
  AssemblyImage image,
  AssemblySymbols image,
  FullName nvarchar(200) COLLATE NOCASE NOT NULL,
  CONSTRAINT PK_ido_CustomAssembly PRIMARY KEY (AssemblyName, DevelopmentFlag, LockBy));

-- Per-user row filters of an IDO: FilterText is a filter in the IDO's property names.
CREATE TABLE IDOFilter (
  CollectionName nvarchar(80) COLLATE NOCASE NOT NULL,
  UserOrGroupName nvarchar(80) COLLATE NOCASE NOT NULL,
  FilterText nvarchar(2000) COLLATE NOCASE NOT NULL,
  CONSTRAINT PK_IDOFilter PRIMARY KEY (CollectionName, UserOrGroupName));

-- Properties that users add to a table (user extended tables), listed by UETIDOProperties.
CREATE TABLE UETProperties (
  TableName nvarchar(128) COLLATE NOCASE NOT NULL,
  PropertyName nvarchar(80) COLLATE NOCASE NOT NULL,
  ColumnName nvarchar(80) COLLATE NOCASE,
  PropertyClass nvarchar(80) COLLATE NOCASE,
  DataType nvarchar(30) COLLATE NOCASE NOT NULL,
  Precision smallint,
  Scale tinyint,
  Implementation nvarchar(2000) COLLATE NOCASE,
  IsActive tinyint NOT NULL DEFAULT 1,
  CONSTRAINT PK_UETProperties PRIMARY KEY (TableName, PropertyName));

CREATE TABLE SystemProcessDefaults (
  DefaultType int NOT NULL PRIMARY KEY,
  DefaultValue nvarchar(255) COLLATE NOCASE);

-- Sessions: one row per session, and the session of each server process (connection).
CREATE TABLE ConnectionInformation (
  ConnectionID uniqueidentifier COLLATE NOCASE NOT NULL PRIMARY KEY,
  UserName nvarchar(80) COLLATE NOCASE,
  ConfigName nvarchar(80) COLLATE NOCASE,
  FrameworkSession tinyint NOT NULL DEFAULT 0,
  CreationContext nvarchar(255) COLLATE NOCASE,
  SessionType int,
  SessionSpec nvarchar(255) COLLATE NOCASE,
  CreateDate datetime);

CREATE TABLE SessionContextNames (
  ProcessID int NOT NULL DEFAULT (spid()) PRIMARY KEY,
  SessionID uniqueidentifier COLLATE NOCASE,
  ContextName nvarchar(128) COLLATE NOCASE);

CREATE TABLE SessionVariables (
  SessionID uniqueidentifier COLLATE NOCASE NOT NULL,
  VariableName nvarchar(80) COLLATE NOCASE NOT NULL,
  VariableValue nvarchar(4000),
  CONSTRAINT PK_SessionVariables PRIMARY KEY (SessionID, VariableName));

CREATE TABLE ProcessVariables (
  ProcessID int NOT NULL,
  VariableName nvarchar(80) COLLATE NOCASE NOT NULL,
  VariableValue nvarchar(4000),
  CONSTRAINT PK_ProcessVariables PRIMARY KEY (ProcessID, VariableName));

-- Messages: application messages by id (%1 to %9 are their arguments), the texts that arguments
-- written @Name stand for, and error messages of database objects (constraints) by message type.
CREATE TABLE ApplicationMessages (
  MessageID nvarchar(80) COLLATE NOCASE NOT NULL PRIMARY KEY,
  MessageText nvarchar(2800) NOT NULL);

CREATE TABLE MessageStrings (
  Name nvarchar(128) COLLATE NOCASE NOT NULL PRIMARY KEY,
  Text nvarchar(255) NOT NULL);

CREATE TABLE ObjectErrorMessages (
  ObjectName nvarchar(128) COLLATE NOCASE NOT NULL,
  MessageType int NOT NULL,
  MessageText nvarchar(2800) NOT NULL,
  CONSTRAINT PK_ObjectErrorMessages PRIMARY KEY (ObjectName, MessageType));

-- Attachments of rows whose change waits in a workflow.
CREATE TABLE SuspendedAttachments (
  TableName nvarchar(128) COLLATE NOCASE NOT NULL,
  RowPointer uniqueidentifier COLLATE NOCASE NOT NULL,
  SuspendDate datetime,
  CONSTRAINT PK_SuspendedAttachments PRIMARY KEY (TableName, RowPointer));

-- User-defined field values of any row, by table name and the row's RowPointer.
CREATE TABLE UserDefinedFields (
  TableName nvarchar(128) COLLATE NOCASE NOT NULL,
  RowId uniqueidentifier COLLATE NOCASE NOT NULL,
  UDFVCSD1 nvarchar(35), UDFVCSD2 nvarchar(35), UDFVCSD3 nvarchar(35), UDFVCSD4 nvarchar(35),
  UDFVCSD5 nvarchar(35), UDFVCSD6 nvarchar(35), UDFVCSD7 nvarchar(35),
  UDFVCMD1 nvarchar(80), UDFVCMD2 nvarchar(80), UDFVCMD3 nvarchar(80), UDFVCMD4 nvarchar(80),
  UDFVCMD5 nvarchar(80), UDFVCMD6 nvarchar(80),
  UDFVCLD1 nvarchar(255), UDFVCLD2 nvarchar(255),
  UDFDT1 datetime, UDFDT2 datetime, UDFDT3 datetime, UDFDT4 datetime, UDFDT5 datetime, UDFDT6 datetime,
  UDFINT1 int, UDFINT2 int, UDFINT3 int, UDFINT4 int, UDFINT5 int, UDFINT6 int,
  UDFNUM1 float, UDFNUM2 float, UDFNUM3 float, UDFNUM4 float, UDFNUM5 float, UDFNUM6 float,
  RecordDate datetime NOT NULL DEFAULT (getdate()),
  RowPointer uniqueidentifier COLLATE NOCASE NOT NULL DEFAULT (newid()),
  CONSTRAINT PK_UserDefinedFields PRIMARY KEY (TableName, RowId));

CREATE TRIGGER UserDefinedFields_RecordDate AFTER UPDATE ON UserDefinedFields
  WHEN NEW.RecordDate = OLD.RecordDate
  BEGIN UPDATE UserDefinedFields SET RecordDate = getdate() WHERE rowid = NEW.rowid; END;

-- Notes kept about a class of records, named by its primary base table.
CREATE TABLE ClassNotes (
  TableName nvarchar(128) COLLATE NOCASE NOT NULL,
  NoteSeq int NOT NULL,
  NoteText nvarchar(2000) COLLATE NOCASE,
  RecordDate datetime NOT NULL DEFAULT (getdate()),
  RowPointer uniqueidentifier COLLATE NOCASE NOT NULL DEFAULT (newid()),
  CONSTRAINT PK_ClassNotes PRIMARY KEY (TableName, NoteSeq));
