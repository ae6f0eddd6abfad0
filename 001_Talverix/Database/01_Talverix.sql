-- Talverix: the jobs its procedures read, the procedures, and the IDO that the Talverix
-- extension class extends (run after the runtime's scripts).

-- A retread job, by job number and suffix: the tyre, its customer and its stencil markings.
CREATE TABLE TalverixJobs (
  Job nvarchar(20) COLLATE NOCASE NOT NULL,
  Suffix smallint NOT NULL DEFAULT 0,
  RetreadStage int,
  RetreadLevel nvarchar(3) COLLATE NOCASE,
  PartNumber nvarchar(30) COLLATE NOCASE,
  FullorPart nvarchar(2) COLLATE NOCASE,
  RouteCard nvarchar(50) COLLATE NOCASE,
  Customer nvarchar(60) COLLATE NOCASE,
  CustomerShortName nvarchar(17) COLLATE NOCASE,
  TyreSize nvarchar(20) COLLATE NOCASE,
  SerialNumber nvarchar(15) COLLATE NOCASE,
  Manufacturer nvarchar(2) COLLATE NOCASE,
  Vacuum int,
  PlyRating nvarchar(4) COLLATE NOCASE,
  PatternType nvarchar(3) COLLATE NOCASE,
  PlantNumber nvarchar(2) COLLATE NOCASE,
  LoadRating nvarchar(17) COLLATE NOCASE,
  SkidDepth nvarchar(9) COLLATE NOCASE,
  SpeedRating nvarchar(7) COLLATE NOCASE,
  TSOC62 nvarchar(7) COLLATE NOCASE,
  ETSOC62 nvarchar(8) COLLATE NOCASE,
  RecordDate datetime NOT NULL DEFAULT (getdate()),
  RowPointer uniqueidentifier COLLATE NOCASE NOT NULL DEFAULT (newid()),
  CONSTRAINT PK_TalverixJobs PRIMARY KEY (Job, Suffix));

-- The job's tyre before shearing, from its first suffix; no outputs for a job that is not there.
INSERT INTO StandInRoutines VALUES ('BELLANO_QCS_PreShearoSp', 'P',
 '@Job nvarchar(20), @RetreadLevel int, @PartNumber nvarchar(30) OUTPUT, @RetreadStage int OUTPUT, @FullorPart nvarchar(2) OUTPUT,
  @RouteCard nvarchar(50) OUTPUT, @Customer nvarchar(60) OUTPUT, @TyreSize nvarchar(20) OUTPUT, @SerialNumber nvarchar(15) OUTPUT,
  @Manufacturer nvarchar(2) OUTPUT, @Vacuum int OUTPUT', NULL,
 'SELECT PartNumber, RetreadStage, FullorPart, RouteCard, Customer, TyreSize, SerialNumber, Manufacturer, Vacuum
  FROM TalverixJobs WHERE Job = @Job ORDER BY Suffix LIMIT 1');

-- The stencil markings of the job and suffix, dated today (day/month).
INSERT INTO StandInRoutines VALUES ('BELLANO_QCS_StencilPrintSp', 'P',
 '@Job nvarchar(20), @Suffix int, @CustomerShortName nvarchar(17) OUTPUT, @PartNumber nvarchar(12) OUTPUT, @PlyRating nvarchar(4) OUTPUT,
  @SerialNumber nvarchar(17) OUTPUT, @PatternType nvarchar(3) OUTPUT, @OutgoingRetreadLevel nvarchar(3) OUTPUT, @CurrentDateStr nvarchar(5) OUTPUT,
  @PlantNumber nvarchar(2) OUTPUT, @LoadRating nvarchar(17) OUTPUT, @SkidDepth nvarchar(9) OUTPUT, @SpeedRating nvarchar(7) OUTPUT,
  @TSOC62 nvarchar(7) OUTPUT, @ETSOC62 nvarchar(8) OUTPUT', NULL,
 'SELECT CustomerShortName, PartNumber, PlyRating, SerialNumber, PatternType, RetreadLevel AS OutgoingRetreadLevel,
    strftime(''%d/%m'', getdate()) AS CurrentDateStr, PlantNumber, LoadRating, SkidDepth, SpeedRating, TSOC62, ETSOC62
  FROM TalverixJobs WHERE Job = @Job AND Suffix = @Suffix');

-- IDO TalverixJobs over the jobs, extended by the Talverix class of assembly Talverix.
INSERT INTO ido_Collections (CollectionName, ServerName, CollectionDesc, CustomAssemblyName, ExtClassNamespace, ExtClassName) VALUES
 ('TalverixJobs', 'Talverix', 'Retread jobs', 'Talverix', 'Talverix', 'Talverix');
INSERT INTO ido_Tables (CollectionName, TableName, TableAlias, TableType) VALUES
 ('TalverixJobs', 'TalverixJobs', 'tj', 3);
INSERT INTO ido_Properties (CollectionName, PropertyName, ColumnName, ColumnTableAlias, KeySequence, DataType, DataLength, IsReadOnly) VALUES
 ('TalverixJobs', 'Job', 'Job', 'tj', 1, 'String', 20, 0),
 ('TalverixJobs', 'Suffix', 'Suffix', 'tj', 2, 'Short Integer', NULL, 0),
 ('TalverixJobs', 'RetreadStage', 'RetreadStage', 'tj', NULL, 'Long Integer', NULL, 0),
 ('TalverixJobs', 'RetreadLevel', 'RetreadLevel', 'tj', NULL, 'String', 3, 0),
 ('TalverixJobs', 'PartNumber', 'PartNumber', 'tj', NULL, 'String', 30, 0),
 ('TalverixJobs', 'FullorPart', 'FullorPart', 'tj', NULL, 'String', 2, 0),
 ('TalverixJobs', 'RouteCard', 'RouteCard', 'tj', NULL, 'String', 50, 0),
 ('TalverixJobs', 'Customer', 'Customer', 'tj', NULL, 'String', 60, 0),
 ('TalverixJobs', 'CustomerShortName', 'CustomerShortName', 'tj', NULL, 'String', 17, 0),
 ('TalverixJobs', 'TyreSize', 'TyreSize', 'tj', NULL, 'String', 20, 0),
 ('TalverixJobs', 'SerialNumber', 'SerialNumber', 'tj', NULL, 'String', 15, 0),
 ('TalverixJobs', 'Manufacturer', 'Manufacturer', 'tj', NULL, 'String', 2, 0),
 ('TalverixJobs', 'Vacuum', 'Vacuum', 'tj', NULL, 'Long Integer', NULL, 0),
 ('TalverixJobs', 'PlyRating', 'PlyRating', 'tj', NULL, 'String', 4, 0),
 ('TalverixJobs', 'PatternType', 'PatternType', 'tj', NULL, 'String', 3, 0),
 ('TalverixJobs', 'PlantNumber', 'PlantNumber', 'tj', NULL, 'String', 2, 0),
 ('TalverixJobs', 'LoadRating', 'LoadRating', 'tj', NULL, 'String', 17, 0),
 ('TalverixJobs', 'SkidDepth', 'SkidDepth', 'tj', NULL, 'String', 9, 0),
 ('TalverixJobs', 'SpeedRating', 'SpeedRating', 'tj', NULL, 'String', 7, 0),
 ('TalverixJobs', 'TSOC62', 'TSOC62', 'tj', NULL, 'String', 7, 0),
 ('TalverixJobs', 'ETSOC62', 'ETSOC62', 'tj', NULL, 'String', 8, 0),
 ('TalverixJobs', 'RecordDate', 'RecordDate', 'tj', NULL, 'Date', NULL, 1),
 ('TalverixJobs', 'RowPointer', 'RowPointer', 'tj', NULL, 'GUID', NULL, 1);
INSERT INTO ido_Methods (CollectionName, MethodName, MethodType, TxnFlag) VALUES
 ('TalverixJobs', 'WriteResultToTextFile', 2, 0),
 ('TalverixJobs', 'RunTransferBatchFile', 2, 0),
 ('TalverixJobs', 'WriteStencilToTextFile', 2, 0),
 ('TalverixJobs', 'WriteStencilToCOMPort', 2, 0),
 ('TalverixJobs', 'WriteStencilContentToTextFile', 2, 0);
