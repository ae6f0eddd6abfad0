-- Test data: application tables, the IDOs over them, their procedures and event handlers.

CREATE TABLE Orders (
  OrderNum int NOT NULL,
  Customer nvarchar(30) COLLATE NOCASE,
  Qty decimal(18,4) NOT NULL DEFAULT 0,
  Status nvarchar(10) COLLATE NOCASE DEFAULT 'Open',
  Reference nvarchar(20) COLLATE NOCASE,
  InWorkflow tinyint NOT NULL DEFAULT 0,
  RecordDate datetime NOT NULL DEFAULT (getdate()),
  RowPointer uniqueidentifier COLLATE NOCASE NOT NULL DEFAULT (newid()),
  CONSTRAINT PK_Orders PRIMARY KEY (OrderNum),
  CONSTRAINT UQ_Orders_Reference UNIQUE (Reference));
CREATE TRIGGER Orders_RecordDate AFTER UPDATE ON Orders WHEN NEW.RecordDate = OLD.RecordDate
  BEGIN UPDATE Orders SET RecordDate = getdate() WHERE rowid = NEW.rowid; END;

CREATE TABLE OrderNotes (
  OrderNum int NOT NULL PRIMARY KEY,
  Note nvarchar(80) COLLATE NOCASE,
  RecordDate datetime NOT NULL DEFAULT (getdate()),
  RowPointer uniqueidentifier COLLATE NOCASE NOT NULL DEFAULT (newid()));

CREATE TABLE OrderLines (
  OrderNum int NOT NULL,
  Line smallint NOT NULL,
  Item nvarchar(30) COLLATE NOCASE NOT NULL,
  Price decimal(18,4),
  RecordDate datetime NOT NULL DEFAULT (getdate()),
  RowPointer uniqueidentifier COLLATE NOCASE NOT NULL DEFAULT (newid()),
  CONSTRAINT PK_OrderLines PRIMARY KEY (OrderNum, Line),
  CONSTRAINT FK_OrderLines_Orders FOREIGN KEY (OrderNum) REFERENCES Orders (OrderNum));

INSERT INTO Orders (OrderNum, Customer, Qty, Status, RecordDate, RowPointer) VALUES
 (1, 'Ames', 10, 'Open', '2026-01-01 00:00:00.000', 'A0000000-0000-0000-0000-000000000001'),
 (2, 'Baker', 20, 'Open', '2026-01-01 00:00:00.000', 'A0000000-0000-0000-0000-000000000002'),
 (3, 'Cole', 30, 'Closed', '2026-01-01 00:00:00.000', 'A0000000-0000-0000-0000-000000000003'),
 (4, 'Dunn', 40, 'Open', '2026-01-01 00:00:00.000', 'A0000000-0000-0000-0000-000000000004'),
 (5, 'Ames', 50, 'Open', '2026-01-01 00:00:00.000', 'A0000000-0000-0000-0000-000000000005');
INSERT INTO OrderNotes (OrderNum, Note, RecordDate, RowPointer)
  SELECT OrderNum, 'Note ' || OrderNum, '2026-01-01 00:00:00.000', 'B0000000-0000-0000-0000-00000000000' || OrderNum FROM Orders;
-- A new order gets its row in the base table OrderNotes.
CREATE TRIGGER Orders_Notes AFTER INSERT ON Orders
  BEGIN INSERT INTO OrderNotes (OrderNum) VALUES (NEW.OrderNum); END;
INSERT INTO OrderLines (OrderNum, Line, Item, Price, RecordDate, RowPointer) VALUES
 (1, 1, 'Bolt', 1.5, '2026-01-01 00:00:00.000', 'C0000000-0000-0000-0000-000000000011'),
 (1, 2, 'Nut', 0.5, '2026-01-01 00:00:00.000', 'C0000000-0000-0000-0000-000000000012'),
 (2, 1, 'Gear', 7, '2026-01-01 00:00:00.000', 'C0000000-0000-0000-0000-000000000021');

INSERT INTO ido_PropertyClasses (ClassName, ParentClassName, DataType, DataLength, LabelStringID, IsRequired) VALUES
 ('NameClass', NULL, 'String', 30, 'sName', 0),
 ('CustomerClass', 'NameClass', NULL, NULL, 'sCustomer', NULL);

INSERT INTO ido_Collections (CollectionName, ServerName, CollectionDesc, Extends) VALUES
 ('Orders', 'Sales', 'Sales orders', NULL),
 ('OrderLines', 'Sales', 'Sales order lines', NULL),
 ('SpecialOrders', 'Sales', 'Orders with priority', 'Orders');

INSERT INTO ido_Tables (CollectionName, TableName, TableAlias, TableType) VALUES
 ('Orders', 'Orders', 'o', 3),
 ('Orders', 'OrderNotes', 'n', 1),
 ('OrderLines', 'OrderLines', 'l', 3);

INSERT INTO ido_Properties (CollectionName, PropertyName, PropertyClass, PropertyType, ColumnName, ColumnTableAlias, KeySequence, PropertyValue, SubCollectionName, DataType, DataLength, DataDecimalPos, IsReadOnly) VALUES
 ('Orders', 'OrderNum', NULL, 0, 'OrderNum', 'o', 1, NULL, NULL, 'Long Integer', NULL, NULL, 0),
 ('Orders', 'Customer', 'CustomerClass', 0, 'Customer', 'o', NULL, NULL, NULL, NULL, NULL, NULL, 0),
 ('Orders', 'Qty', NULL, 0, 'Qty', 'o', NULL, NULL, NULL, 'Decimal', NULL, 4, 0),
 ('Orders', 'Status', NULL, 0, 'Status', 'o', NULL, NULL, NULL, 'String', 10, NULL, 0),
 ('Orders', 'Reference', NULL, 0, 'Reference', 'o', NULL, NULL, NULL, 'String', 20, NULL, 0),
 ('Orders', 'InWorkflow', NULL, 0, 'InWorkflow', 'o', NULL, NULL, NULL, 'Byte', NULL, NULL, 0),
 ('Orders', 'RecordDate', NULL, 0, 'RecordDate', 'o', NULL, NULL, NULL, 'Date', NULL, NULL, 1),
 ('Orders', 'RowPointer', NULL, 0, 'RowPointer', 'o', NULL, NULL, NULL, 'GUID', NULL, NULL, 1),
 ('Orders', 'Note', NULL, 0, 'Note', 'n', NULL, NULL, NULL, 'String', 80, NULL, 0),
 ('Orders', 'NoteRecordDate', NULL, 0, 'RecordDate', 'n', NULL, NULL, NULL, 'Date', NULL, NULL, 1),
 ('Orders', 'NoteRowPointer', NULL, 0, 'RowPointer', 'n', NULL, NULL, NULL, 'GUID', NULL, NULL, 1),
 ('Orders', 'Total', NULL, 1, NULL, NULL, NULL, 'Qty * 2', NULL, 'Decimal', NULL, 4, 1),
 ('Orders', 'Lines', NULL, 3, NULL, NULL, NULL, 'OrderNum=OrderNum', 'OrderLines', 'Object', NULL, NULL, 1),
 ('OrderLines', 'OrderNum', NULL, 0, 'OrderNum', 'l', 1, NULL, NULL, 'Long Integer', NULL, NULL, 0),
 ('OrderLines', 'Line', NULL, 0, 'Line', 'l', 2, NULL, NULL, 'Short Integer', NULL, NULL, 0),
 ('OrderLines', 'Item', NULL, 0, 'Item', 'l', NULL, NULL, NULL, 'String', 30, NULL, 0),
 ('OrderLines', 'Price', NULL, 0, 'Price', 'l', NULL, NULL, NULL, 'Decimal', NULL, 4, 0),
 ('OrderLines', 'RecordDate', NULL, 0, 'RecordDate', 'l', NULL, NULL, NULL, 'Date', NULL, NULL, 1),
 ('OrderLines', 'RowPointer', NULL, 0, 'RowPointer', 'l', NULL, NULL, NULL, 'GUID', NULL, NULL, 1),
 ('SpecialOrders', 'Priority', NULL, 1, NULL, NULL, NULL, 'Qty / 10', NULL, 'Decimal', NULL, NULL, 1);

INSERT INTO ido_Methods (CollectionName, MethodName, StoredProcName, MethodType, TxnFlag) VALUES
 ('Orders', 'CalcTotal', 'OrdersCalcTotalSp', 0, 1),
 ('Orders', 'LoadOpen', 'OrdersLoadOpenSp', 1, 0),
 ('SpecialOrders', 'Approve', 'OrdersApproveSp', 0, 1);
INSERT INTO ido_MethodParameters (CollectionName, MethodName, ParameterName, Sequence, DataType, InputFlag, OutputFlag) VALUES
 ('Orders', 'CalcTotal', 'OrderNum', 1, 'Long Integer', 1, 0),
 ('Orders', 'CalcTotal', 'Total', 2, 'Decimal', 0, 1),
 ('Orders', 'CalcTotal', 'Infobar', 3, 'String', 0, 1);
INSERT INTO ido_MethodResultSets (CollectionName, MethodName, PropertyName, Sequence) VALUES
 ('Orders', 'LoadOpen', 'OrderNum', 1),
 ('Orders', 'LoadOpen', 'Customer', 2);

INSERT INTO StandInRoutines VALUES ('OrdersCalcTotalSp', 'P', '@OrderNum int, @Total decimal(18,4) OUTPUT, @Infobar nvarchar(2800) OUTPUT', NULL,
 'SELECT (SELECT Qty * 2 FROM Orders WHERE OrderNum = @OrderNum) AS Total,
    CASE WHEN EXISTS (SELECT 1 FROM Orders WHERE OrderNum = @OrderNum) THEN 0 ELSE 16 END AS RETURN_VALUE,
    CASE WHEN EXISTS (SELECT 1 FROM Orders WHERE OrderNum = @OrderNum) THEN NULL ELSE ''Order '' || @OrderNum || '' does not exist.'' END AS Infobar');
INSERT INTO StandInRoutines VALUES ('OrdersLoadOpenSp', 'P', '@Customer nvarchar(30) = NULL', NULL,
 'SELECT OrderNum, Customer FROM Orders WHERE Status = ''Open'' AND Customer = IFNULL(@Customer, Customer) ORDER BY OrderNum');

-- Saves: a custom save method that checks the quantity, and the message of the unique reference.
INSERT INTO ido_Methods (CollectionName, MethodName, StoredProcName, MethodType, TxnFlag) VALUES
 ('Orders', 'CheckQty', 'OrdersCheckQtySp', 0, 0);
INSERT INTO StandInRoutines VALUES ('OrdersCheckQtySp', 'P', '@OrderNum int, @Qty decimal(18,4), @Infobar nvarchar(2800) OUTPUT', NULL,
 'SELECT CASE WHEN @Qty > 1000 THEN 16 ELSE 0 END AS RETURN_VALUE,
    CASE WHEN @Qty > 1000 THEN ''Quantity '' || CAST(@Qty AS int) || '' is over the limit.'' END AS Infobar');
INSERT INTO ObjectErrorMessages (ObjectName, MessageType, MessageText) VALUES
 ('UQ_Orders_Reference', 17, 'Another order has this reference.');

-- Invokes: Approve writes before its result code says whether the order may be approved; the
-- extension class of Orders (tests/OrdersExtension), entered as a production install has it.
INSERT INTO StandInRoutines VALUES ('OrdersApproveSp', 'P', '@OrderNum int, @Infobar nvarchar(2800) OUTPUT', NULL,
 'UPDATE Orders SET Status = ''Approved'' WHERE OrderNum = @OrderNum;
  SELECT CASE WHEN Qty > 100 THEN 16 ELSE 0 END AS RETURN_VALUE,
    CASE WHEN Qty > 100 THEN ''Orders over 100 need an approver.'' END AS Infobar FROM Orders WHERE OrderNum = @OrderNum');
UPDATE ido_Collections SET CustomAssemblyName = 'OrdersExtension', ExtClassNamespace = 'OrdersExtension', ExtClassName = 'OrdersExtension'
  WHERE CollectionName = 'Orders';
INSERT INTO ido_Methods (CollectionName, MethodName, MethodType, TxnFlag) VALUES
 ('Orders', 'ScaleQty', 2, 0),
 ('Orders', 'LoadLarge', 3, 0);
INSERT INTO ido_MethodResultSets (CollectionName, MethodName, PropertyName, Sequence) VALUES
 ('Orders', 'LoadLarge', 'OrderNum', 1),
 ('Orders', 'LoadLarge', 'Customer', 2);
