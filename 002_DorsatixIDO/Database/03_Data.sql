-- Data the IDO runtime refers to by value: process defaults, messages, and the metadata of its
-- own IDOs UserDefinedFields and ClassNotes.

INSERT INTO SystemProcessDefaults (DefaultType, DefaultValue) VALUES (30, 'COMMITTED');

INSERT INTO ApplicationMessages (MessageID, MessageText) VALUES
 ('E=FRM_OPTIMISTIC_LOCK_FAIL_UPDATE', 'The record was changed by another user after it was read. Refresh it and make the change again.'),
 ('E=FRM_OPTIMISTIC_LOCK_FAIL_DELETE', 'The record was changed or deleted by another user after it was read. Refresh it and delete it again.'),
 ('E_FRM_INSERT_FAILED', 'The record could not be inserted.'),
 ('E_FRM_BASE_TABLE_UPDATE_FAILED', 'A base table row of the record could not be updated.'),
 ('E=FRM_INVALID_IDO_SAVE_MULTIPLE_RECS', 'Saving one item of %1 changed more than one record.'),
 ('E=FRM_REFRESH_MULTIPLE_RECORDS', 'Refreshing the item found more than one record.'),
 ('E_FRM_CUSTOM_SAVE_FAILED', 'The custom save method %1 failed.'),
 ('E=NoExistIs2', 'The %1 %7 used to %3 (%2) does not exist in %4 %5.');

INSERT INTO MessageStrings (Name, Text) VALUES
 ('ido.Property', 'property'),
 ('UpdateCollection.ActionType', 'save action'),
 (':UpdateCollection.ActionType:Insert', 'insert'),
 (':UpdateCollection.ActionType:Update', 'update'),
 (':UpdateCollection.ActionType:Delete', 'delete'),
 ('IDOCollection.CollectionName', 'IDO'),
 ('ido.Properties.PropertyName', 'property name');

-- Message type 17 is a constraint violation.
INSERT INTO ObjectErrorMessages (ObjectName, MessageType, MessageText) VALUES
 ('NULL_COLUMN', 17, 'A value is required for %1 of %2 (%3).');

-- IDO UserDefinedFields saves the user-defined field values of other IDOs' rows; its properties
-- are named after the columns.
INSERT INTO ido_Collections (CollectionName, ServerName, CollectionDesc) VALUES
 ('UserDefinedFields', 'Core', 'User-defined field values');
INSERT INTO ido_Tables (CollectionName, TableName, TableAlias, TableType) VALUES
 ('UserDefinedFields', 'UserDefinedFields', 'udf', 3);
INSERT INTO ido_Properties (CollectionName, PropertyName, ColumnName, ColumnTableAlias, KeySequence, DataType, DataLength, IsReadOnly) VALUES
 ('UserDefinedFields', 'TableName', 'TableName', 'udf', 1, 'String', 128, 0),
 ('UserDefinedFields', 'RowId', 'RowId', 'udf', 2, 'GUID', NULL, 0),
 ('UserDefinedFields', 'UDFVCSD1', 'UDFVCSD1', 'udf', NULL, 'String', 35, 0),
 ('UserDefinedFields', 'UDFVCSD2', 'UDFVCSD2', 'udf', NULL, 'String', 35, 0),
 ('UserDefinedFields', 'UDFVCSD3', 'UDFVCSD3', 'udf', NULL, 'String', 35, 0),
 ('UserDefinedFields', 'UDFVCSD4', 'UDFVCSD4', 'udf', NULL, 'String', 35, 0),
 ('UserDefinedFields', 'UDFVCSD5', 'UDFVCSD5', 'udf', NULL, 'String', 35, 0),
 ('UserDefinedFields', 'UDFVCSD6', 'UDFVCSD6', 'udf', NULL, 'String', 35, 0),
 ('UserDefinedFields', 'UDFVCSD7', 'UDFVCSD7', 'udf', NULL, 'String', 35, 0),
 ('UserDefinedFields', 'UDFVCMD1', 'UDFVCMD1', 'udf', NULL, 'String', 80, 0),
 ('UserDefinedFields', 'UDFVCMD2', 'UDFVCMD2', 'udf', NULL, 'String', 80, 0),
 ('UserDefinedFields', 'UDFVCMD3', 'UDFVCMD3', 'udf', NULL, 'String', 80, 0),
 ('UserDefinedFields', 'UDFVCMD4', 'UDFVCMD4', 'udf', NULL, 'String', 80, 0),
 ('UserDefinedFields', 'UDFVCMD5', 'UDFVCMD5', 'udf', NULL, 'String', 80, 0),
 ('UserDefinedFields', 'UDFVCMD6', 'UDFVCMD6', 'udf', NULL, 'String', 80, 0),
 ('UserDefinedFields', 'UDFVCLD1', 'UDFVCLD1', 'udf', NULL, 'String', 255, 0),
 ('UserDefinedFields', 'UDFVCLD2', 'UDFVCLD2', 'udf', NULL, 'String', 255, 0),
 ('UserDefinedFields', 'UDFDT1', 'UDFDT1', 'udf', NULL, 'Date', NULL, 0),
 ('UserDefinedFields', 'UDFDT2', 'UDFDT2', 'udf', NULL, 'Date', NULL, 0),
 ('UserDefinedFields', 'UDFDT3', 'UDFDT3', 'udf', NULL, 'Date', NULL, 0),
 ('UserDefinedFields', 'UDFDT4', 'UDFDT4', 'udf', NULL, 'Date', NULL, 0),
 ('UserDefinedFields', 'UDFDT5', 'UDFDT5', 'udf', NULL, 'Date', NULL, 0),
 ('UserDefinedFields', 'UDFDT6', 'UDFDT6', 'udf', NULL, 'Date', NULL, 0),
 ('UserDefinedFields', 'UDFINT1', 'UDFINT1', 'udf', NULL, 'Long Integer', NULL, 0),
 ('UserDefinedFields', 'UDFINT2', 'UDFINT2', 'udf', NULL, 'Long Integer', NULL, 0),
 ('UserDefinedFields', 'UDFINT3', 'UDFINT3', 'udf', NULL, 'Long Integer', NULL, 0),
 ('UserDefinedFields', 'UDFINT4', 'UDFINT4', 'udf', NULL, 'Long Integer', NULL, 0),
 ('UserDefinedFields', 'UDFINT5', 'UDFINT5', 'udf', NULL, 'Long Integer', NULL, 0),
 ('UserDefinedFields', 'UDFINT6', 'UDFINT6', 'udf', NULL, 'Long Integer', NULL, 0),
 ('UserDefinedFields', 'UDFNUM1', 'UDFNUM1', 'udf', NULL, 'Float', NULL, 0),
 ('UserDefinedFields', 'UDFNUM2', 'UDFNUM2', 'udf', NULL, 'Float', NULL, 0),
 ('UserDefinedFields', 'UDFNUM3', 'UDFNUM3', 'udf', NULL, 'Float', NULL, 0),
 ('UserDefinedFields', 'UDFNUM4', 'UDFNUM4', 'udf', NULL, 'Float', NULL, 0),
 ('UserDefinedFields', 'UDFNUM5', 'UDFNUM5', 'udf', NULL, 'Float', NULL, 0),
 ('UserDefinedFields', 'UDFNUM6', 'UDFNUM6', 'udf', NULL, 'Float', NULL, 0),
 ('UserDefinedFields', 'RecordDate', 'RecordDate', 'udf', NULL, 'Date', NULL, 1),
 ('UserDefinedFields', 'RowPointer', 'RowPointer', 'udf', NULL, 'GUID', NULL, 1);

-- IDO ClassNotes holds the notes of a class of records; GetPropertyInfo asks its GetClassNotesFlag.
INSERT INTO ido_Collections (CollectionName, ServerName, CollectionDesc) VALUES
 ('ClassNotes', 'Core', 'Notes about a class of records');
INSERT INTO ido_Tables (CollectionName, TableName, TableAlias, TableType) VALUES
 ('ClassNotes', 'ClassNotes', 'cn', 3);
INSERT INTO ido_Properties (CollectionName, PropertyName, ColumnName, ColumnTableAlias, KeySequence, DataType, DataLength, IsReadOnly) VALUES
 ('ClassNotes', 'TableName', 'TableName', 'cn', 1, 'String', 128, 0),
 ('ClassNotes', 'NoteSeq', 'NoteSeq', 'cn', 2, 'Long Integer', NULL, 0),
 ('ClassNotes', 'NoteText', 'NoteText', 'cn', NULL, 'String', 2000, 0),
 ('ClassNotes', 'RecordDate', 'RecordDate', 'cn', NULL, 'Date', NULL, 1),
 ('ClassNotes', 'RowPointer', 'RowPointer', 'cn', NULL, 'GUID', NULL, 1);
INSERT INTO ido_Methods (CollectionName, MethodName, StoredProcName, MethodType, TxnFlag) VALUES
 ('ClassNotes', 'GetClassNotesFlag', 'GetClassNotesFlagSp', 0, 0);
