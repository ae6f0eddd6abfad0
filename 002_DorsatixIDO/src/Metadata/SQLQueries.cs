/*
 * Builds parameterized SqlCommands that read IDO metadata, namely collections, their tables,
 * properties, methods, method parameters and result sets, property classes, custom assemblies, key
 * columns, and UET property data. Each class has only static members behind a private constructor.
 * Its CreateCommand returns a text command with no connection attached, so the caller must attach
 * one and execute it. The integer constants alongside each command give the ordinal position of
 * every column in that SELECT, so a reader can index results by position. Reordering a SELECT list
 * without renumbering its constants silently shifts every later value.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using Dorsatix.Core.Common;

using Dorsatix.IDO;
using Dorsatix.IDO.Protocol;


namespace Dorsatix.IDO.Metadata
{
	internal class IDOQuery
	{
        /// <summary>
        /// Each constant is the previous one plus 1, so NameIx through ReplaceFlagIx run from 0 to
        /// 12, matching the 13 selected columns in order.
        /// </summary>
        public const int NameIx = 0;
        public const int ServerNameIx = NameIx + 1;
        public const int DescriptionIx = ServerNameIx + 1;
        public const int RevisionNoIx = DescriptionIx + 1;
        public const int RevisionDateIx = RevisionNoIx + 1;
        public const int CreateDateIx = RevisionDateIx + 1;
        public const int DevelopmentFlagIx = CreateDateIx + 1;
        public const int LockByIx = DevelopmentFlagIx + 1;
        public const int CustomAssemblyNameIx = LockByIx + 1;
        public const int ExtClassNamespaceIx = CustomAssemblyNameIx + 1;
        public const int ExtClassNameIx = ExtClassNamespaceIx + 1;
        public const int ExtendsIx = ExtClassNameIx + 1;
        public const int ReplaceFlagIx = ExtendsIx + 1;

        private IDOQuery()
        {}

        public static SqlCommand CreateCommand(
            string userID, string projectFilter, string idoFilter)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;

            // The self-join finds, for each collection name, a development row locked by @userID.
            // Suppose collection X has a production row (flag 0) and a development row locked by
            // this user. The production row joins to the development row, so the WHERE compares 0
            // with 1 and drops it, while the development row passes with 1 = 1. When no such
            // locked row exists, ISNULL yields 0 and only production rows pass. The user's own
            // development copy therefore replaces the production row, and copies locked by others
            // are hidden.
            cmd.CommandText =
                "SELECT " +
                "  [col].[CollectionName] , " +
                "  [col].[ServerName] , " +
                "  [col].[CollectionDesc] , " +
                "  [col].[RevisionNo] , " +
                "  [col].[RevisionDate] , " +
                "  [col].[CreateDate] , " +
                "  [col].[DevelopmentFlag] , " +
                "  [col].[LockBy] , " +
                "  [col].[CustomAssemblyName] , " +
                "  [col].[ExtClassNamespace] , " +
                "  [col].[ExtClassName] , " +
                "  [col].[Extends] , " +
                "  [col].[ReplaceFlag] " +
                "FROM [ido].[Collections] [col] " +
                "LEFT OUTER JOIN [ido].[Collections] [devcol] " +
                "             ON [col].[CollectionName] = [devcol].[CollectionName] " +
                "            AND [devcol].[DevelopmentFlag] = 1 " +
                "            AND [devcol].[LockBy] = @userID " +
                "WHERE [col].[DevelopmentFlag] = ISNULL([devcol].[DevelopmentFlag], 0) " +
                "  AND [col].[ServerName] LIKE ISNULL(@projFilter,'%') " +
                "  AND [col].[CollectionName] LIKE ISNULL(@idoFilter,'%') " +
                "ORDER BY [col].[CollectionName]";

            // The user name is sent as a VarChar sized to DBColumnLength.UserName.
            SqlParameter parm = cmd.Parameters.Add("@userID", SqlDbType.VarChar, DBColumnLength.UserName);
            parm.Value = userID;

            parm = cmd.Parameters.Add("@projFilter", SqlDbType.VarChar, DBColumnLength.ProjectName);
            // An empty filter is sent as DBNull so that ISNULL(@projFilter,'%') becomes '%' and
            // matches every server name. Non-empty filters are LIKE patterns, so wildcards in them
            // are honoured.
            if (TextUtil.IsEmpty(projectFilter))
                parm.Value = DBNull.Value;
            else
                parm.Value = projectFilter;

            // The collection-name filter is sized to a literal 80 characters, the same size the
            // other commands use for collection names.
            parm = cmd.Parameters.Add("@idoFilter", SqlDbType.VarChar, 80);
            if (TextUtil.IsEmpty(idoFilter))
                parm.Value = DBNull.Value;
            else
                parm.Value = idoFilter;

            return cmd;
        }
	}

    /// <summary>
    /// Unlike IDOQuery, this command does no development-row substitution. It returns every row for
    /// the matching servers, production and development alike, with DevelopmentFlag and LockBy
    /// included so the caller can tell them apart. It has no ORDER BY, so the row order is not
    /// defined.
    /// </summary>
    internal class IDOListQuery
    {
        public const int NameIx = 0;
        public const int DevelopmentFlagIx = 1;
        public const int LockByIx = 2;
        public const int ExtendsIx = 3;
        public const int ReplaceFlagIx = 4;

        private IDOListQuery()
        {}

        /// <summary>
        /// An empty or missing projectFilter is sent as DBNull, which the ISNULL in the query turns
        /// into '%', so every collection is listed.
        /// </summary>
        public static SqlCommand CreateCommand(string projectFilter)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;

            cmd.CommandText =
                "SELECT " +
                "  [col].[CollectionName] , " +
                "  [col].[DevelopmentFlag] , " +
                "  [col].[LockBy] , " +
                "  [col].[Extends] , " +
                "  [col].[ReplaceFlag] " +
                "FROM [ido].[Collections] [col] " +
                "WHERE [col].[ServerName] LIKE ISNULL(@projFilter,'%') ";

            SqlParameter parm = cmd.Parameters.Add("@projFilter", SqlDbType.VarChar, DBColumnLength.ProjectName);
            if (TextUtil.IsEmpty(projectFilter))
                parm.Value = DBNull.Value;
            else
                parm.Value = projectFilter;

            return cmd;
        }
    }
    
    /// <summary>
    /// Lists the tables behind one IDO version. The constants cover the five selected columns, 0 to
    /// 4; the last one lacks the Ix suffix but is used the same way.
    /// </summary>
    internal class IDOTableQuery
	{
        public const int NameIx = 0;
        public const int AliasIx = NameIx + 1;
        public const int TableTypeIx = AliasIx + 1;
        public const int JoinTypeIx = TableTypeIx + 1;
        public const int CustomJoin = JoinTypeIx + 1;

		private IDOTableQuery()
		{}

        public static SqlCommand CreateCommand(string idoName, int developmentFlag)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;

            // The collection name is compared with LIKE, so any wildcard characters in idoName act
            // as a pattern. Rows are ordered by TableType descending.
            cmd.CommandText =
                "SELECT " +
                "  [TableName] , " +
                "  [TableAlias] , " +
                "  [TableType] , " +
                "  [JoinType] , " +
                "  [JoinText] AS CustomJoin " +
                "FROM [ido].[Tables] " +
                "WHERE [CollectionName] LIKE @CollectionName" +
                "  AND [DevelopmentFlag] = @DevelopmentFlag " +
                "ORDER BY [TableType] DESC";

            SqlParameter parm;

            parm = cmd.Parameters.Add("@CollectionName", SqlDbType.VarChar, 80);
            parm.Value = idoName;

            // developmentFlag picks which copy's rows are returned. The Collections query uses 0
            // for production and 1 for the development copy.
            parm = cmd.Parameters.Add("@DevelopmentFlag", SqlDbType.Int);
            parm.Value = developmentFlag;

            return cmd;
        }
	}

	internal class IDOPropertiesQuery
	{
        public const int NameIx = 0;
        public const int PropertyDescIx = NameIx + 1;
        public const int PropertyClassIx = PropertyDescIx + 1;
        public const int PropertyTypeIx = PropertyClassIx + 1;
        public const int ColumnNameIx = PropertyTypeIx + 1;
        /// <summary>
        /// ColumnNameIx is 4 and the SELECT puts an unnamed NULL column at 5, so the alias lands at
        /// 6. From here on every constant is one more than its position in the property list would
        /// suggest, ending with RowPointerIx at 36 for the 37th column.
        /// </summary>
        public const int TableAliasIx = ColumnNameIx + 2;   // one for server utility
        public const int KeySequenceIx = TableAliasIx + 1;
        public const int SubcollectionNameIx = KeySequenceIx + 1;
        public const int PropertyValueIx = SubcollectionNameIx + 1;
        public const int PseudoKeyIx = PropertyValueIx + 1;
        public const int DevelopmentFlagIx = PseudoKeyIx + 1;
        public const int DataTypeIx = DevelopmentFlagIx + 1;
        public const int DataLengthIx = DataTypeIx + 1;
        public const int DataDecimalPosIx = DataLengthIx + 1;
        public const int DefaultValueIx = DataDecimalPosIx + 1;
        public const int ColumnDataTypeIx = DefaultValueIx + 1;
        public const int IsRequiredIx = ColumnDataTypeIx + 1;
        public const int IsRORecordFlagIx = IsRequiredIx + 1;
        public const int DomainIDONameIx = IsRORecordFlagIx + 1;
        public const int DomainPropertyIx = DomainIDONameIx + 1;
        public const int DomainListPropertiesIx = DomainPropertyIx + 1;
        public const int BoolTrueValueIx = DomainListPropertiesIx + 1;
        public const int BoolFalseValueIx = BoolTrueValueIx + 1;
        public const int LabelStringIDIx = BoolFalseValueIx + 1;
        public const int InputMaskIx = LabelStringIDIx + 1;
        public const int InputMaskPromptIx = InputMaskIx + 1;
        public const int JustifyFormatIx = InputMaskPromptIx + 1;
        public const int DateFormatIx = JustifyFormatIx + 1;
        public const int BinaryDataFormatIx = DateFormatIx + 1;
        public const int DefaultIMECharsetIx = BinaryDataFormatIx + 1;
        public const int IsReadOnlyIx = DefaultIMECharsetIx + 1;
        public const int CaseFormatIx = IsReadOnlyIx + 1;
        public const int IsHTMLIx = CaseFormatIx + 1;
        public const int DisplayDecimalPosIx = IsHTMLIx + 1;
        public const int RecordDateIx = DisplayDecimalPosIx + 1;
        public const int RowPointerIx = RecordDateIx + 1;


		private IDOPropertiesQuery()
		{}

        public static SqlCommand CreateCommand(string idoName, int developmentFlag)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;

            // The NULL after ColumnName only holds ordinal 5 open; removing it without changing
            // TableAliasIx would misread every later column.
            cmd.CommandText =
                "SELECT " +
                "  [prp].[PropertyName] , " +
                "  [prp].[PropertyDesc] , " +
                "  [prp].[PropertyClass] , " +
                "  [prp].[PropertyType] , " +
                "  [prp].[ColumnName] , " +
                "  NULL  , " +
                "  [prp].[ColumnTableAlias]  , " +  

                "  [prp].[KeySequence] , " +
                "  [prp].[SubCollectionName] , " +
                "  [prp].[PropertyValue] , " +
                "  [prp].[PseudoKeyFlag] , " +
                "  [prp].[DevelopmentFlag] , " +
                "  [prp].[DataType] , " +
                "  [prp].[DataLength] , " +
                "  [prp].[DataDecimalPos] , " +
                "  [prp].[DefaultValue] , " +
                "  [prp].[ColumnDataType] , " +
                "  [prp].[IsRequired] , " +
                "  [prp].[IsRORecordFlag] , " +
                "  [prp].[DomainIDOName] , " +
                "  [prp].[DomainProperty] , " +
                "  [prp].[DomainListProperties] , " +
                "  [prp].[BoolTrueValue] , " +
                "  [prp].[BoolFalseValue] , " +
                "  [prp].[LabelStringID] , " +
                "  [prp].[InputMask] , " +
                "  [prp].[InputMaskPrompt] , " +
                "  [prp].[JustifyFormat] , " +
                "  [prp].[DateFormat] , " +
                "  [prp].[BinaryDataFormat] , " +
                "  [prp].[DefaultIMECharset] , " +
                "  [prp].[IsReadOnly] , " +
                "  [prp].[CaseFormat] , " +
                "  [prp].[IsHTML] , " +
                "  [prp].[DisplayDecimalPos] , " +
                "  [prp].[RecordDate] , " +
                "  [prp].[RowPointer] " +
                "FROM [ido].[Properties] [prp] " +
                " WHERE [prp].[CollectionName] = @CollectionName  " +
                "  AND [prp].[DevelopmentFlag] = @DevelopmentFlag " +
                " ORDER BY [prp].[KeySequence] DESC, [prp].[PropertyName] ";

            SqlParameter parm;

            // Unlike IDOTableQuery, the collection name is matched with =, so wildcards are not
            // expanded.
            parm = cmd.Parameters.Add("@CollectionName", SqlDbType.VarChar, 80);
            parm.Value = idoName;

            parm = cmd.Parameters.Add("@DevelopmentFlag", SqlDbType.Int);
            parm.Value = developmentFlag;

            return cmd;
        }
    }

	/// <summary>
	/// Reads the methods of one IDO version. The six constants follow the SELECT order, 0 to 5. The
	/// query has no ORDER BY, so the method order is not defined.
	/// </summary>
	internal class IDOMethodQuery
	{
        public const int NameIx = 0;
        public const int DescriptionIx = NameIx + 1;
        public const int StoredProcNameIx = DescriptionIx + 1;
        public const int MethodTypeIx = StoredProcNameIx + 1;
        public const int TransactionFlagIx = MethodTypeIx + 1;
        public const int DevelopmentFlagIx = TransactionFlagIx + 1;

		private IDOMethodQuery()
		{}

        public static SqlCommand CreateCommand(string idoName, int developmentFlag)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;

            cmd.CommandText =
                "SELECT " +
                "   MethodName , " +
                "   MethodDesc , " +
                "   StoredProcName , " +
                "   MethodType , " +
                "   TxnFlag , " +
                "   DevelopmentFlag " +
                "FROM [ido].[Methods] " +
                "WHERE CollectionName = @collectionName" +
                "  AND DevelopmentFlag = @developmentFlag";

            SqlParameter parm;

            parm = cmd.Parameters.Add("@collectionName", SqlDbType.VarChar, 80);
            parm.Value = idoName;

            parm = cmd.Parameters.Add("@developmentFlag", SqlDbType.Int);
            parm.Value = developmentFlag;

            return cmd;
        }
	}

    internal class IDOMethodParametersQuery
	{
        /// <summary>
        /// Nine constants cover ordinals 0 to 8. SpDataType lacks the Ix suffix but marks ordinal 4
        /// like the others.
        /// </summary>
        public const int MethodNameIx = 0;
        public const int ParameterNameIx = MethodNameIx + 1;
        public const int SequenceIx = ParameterNameIx + 1;
        public const int DataTypeIx = SequenceIx + 1;
        public const int SpDataType = DataTypeIx + 1;
        public const int SpDataLengthIx = SpDataType + 1;
        public const int SpDataScaleIx = SpDataLengthIx + 1;
        public const int InputFlagIx = SpDataScaleIx + 1;
        public const int OutputFlagIx = InputFlagIx + 1;

		private IDOMethodParametersQuery()
		{}

        public static SqlCommand CreateCommand(string idoName, string methodFilter, int developmentFlag)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;

            cmd.CommandText =
                "SELECT " +
                "   MethodName , " +
                "   ParameterName , " +
                "   Sequence , " +
                "   DataType , " +
                "   SpDataType , " +
                "   SpDataLength , " +
                "   SpDataScale , " +
                "   InputFlag , " +
                "   OutputFlag " +
                "FROM [ido].[MethodParameters] " +
                "WHERE CollectionName = @idoName " +
                "  AND MethodName LIKE ISNULL(@methodName, '%') " +
                "  AND DevelopmentFlag = @devFlag " +
                "ORDER BY MethodName, " +
                "    Sequence";

            SqlParameter parm;

            parm = cmd.Parameters.Add("@idoName", SqlDbType.VarChar, 80);
            parm.Value = idoName;

            parm = cmd.Parameters.Add("@methodName", SqlDbType.VarChar, DBColumnLength.MethodName);
            // Only null becomes DBNull and so matches every method. An empty string is sent as-is,
            // and LIKE '' matches only an empty method name.
            if (methodFilter == null)
                parm.Value = DBNull.Value;
            else
                parm.Value = methodFilter;

            parm = cmd.Parameters.Add("@devFlag", SqlDbType.Int);
            parm.Value = developmentFlag;

            return cmd;
        }
	}

	/// <summary>
	/// Returns the property names making up each method's result set, ordered by method and then
	/// Sequence. Because CollectionName is fixed by the filter, the first sort key has no effect on
	/// order.
	/// </summary>
	internal class IDOMethodResultSetQuery
	{
        public const int MethodNameIx = 0;
        public const int PropertyNameIx = MethodNameIx + 1;
        public const int SequenceIx = PropertyNameIx + 1;

		private IDOMethodResultSetQuery()
		{}

        public static SqlCommand CreateCommand(string idoName, int developmentFlag)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;

            cmd.CommandText =
                "SELECT " +
                "   MethodName , " +
                "   PropertyName , " +
                "   Sequence " +
                "FROM [ido].[MethodResultSets] " +
                "WHERE CollectionName = @idoName" +
                "   AND DevelopmentFlag = @devFlag " +
                "ORDER BY CollectionName, MethodName, Sequence ";

            SqlParameter parm;

            parm = cmd.Parameters.Add("@idoName", SqlDbType.VarChar, 80);
            parm.Value = idoName;

            parm = cmd.Parameters.Add("@devFlag", SqlDbType.Int);
            parm.Value = developmentFlag;

            return cmd;
        }
	}

    /// <summary>
    /// Reads every property class from IdoPropertyClassesView with no filter, so both development
    /// and production rows come back and the caller must pick. Its 29 constants run from 0 to 28 in
    /// SELECT order. From DataTypeIx onward they list the same attributes in the same order as
    /// IDOPropertiesQuery, but at different numbers, so the two sets cannot be used
    /// interchangeably.
    /// </summary>
    internal class PropertyClassQuery
    {
        public const int ClassNameIx = 0;
        public const int ParentClassNameIx = ClassNameIx + 1;
        public const int DescriptionIx = ParentClassNameIx + 1;
        public const int DevelopmentFlagIx = DescriptionIx + 1;
        public const int DataTypeIx = DevelopmentFlagIx + 1;
        public const int DataLengthIx = DataTypeIx + 1;
        public const int DataDecimalPosIx = DataLengthIx + 1;
        public const int DefaultValueIx = DataDecimalPosIx + 1;
        public const int ColumnDataTypeIx = DefaultValueIx + 1;
        public const int IsRequiredIx = ColumnDataTypeIx + 1;
        public const int IsRORecordFlagIx = IsRequiredIx + 1;
        public const int DomainIDONameIx = IsRORecordFlagIx + 1;
        public const int DomainPropertyIx = DomainIDONameIx + 1;
        public const int DomainListPropertiesIx = DomainPropertyIx + 1;
        public const int BoolTrueValueIx = DomainListPropertiesIx + 1;
        public const int BoolFalseValueIx = BoolTrueValueIx + 1;
        public const int LabelStringIDIx = BoolFalseValueIx + 1;
        public const int InputMaskIx = LabelStringIDIx + 1;
        public const int InputMaskPromptIx = InputMaskIx + 1;
        public const int JustifyFormatIx = InputMaskPromptIx + 1;
        public const int DateFormatIx = JustifyFormatIx + 1;
        public const int BinaryDataFormatIx = DateFormatIx + 1;
        public const int DefaultIMECharsetIx = BinaryDataFormatIx + 1;
        public const int IsReadOnlyIx = DefaultIMECharsetIx + 1;
        public const int CaseFormatIx = IsReadOnlyIx + 1;
        public const int IsHTMLIx = CaseFormatIx + 1;
        public const int DisplayDecimalPosIx = IsHTMLIx + 1;
        public const int RecordDateIx = DisplayDecimalPosIx + 1;
        public const int RowPointerIx = RecordDateIx + 1;


        private PropertyClassQuery()
        { }

        public static SqlCommand CreateCommand()
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;

            cmd.CommandText =
                "SELECT " +
                "  [ClassName] , " +
                "  [ParentClassName] , " +
                "  [Description] , " +
                "  [DevelopmentFlag] , " +
                "  [DataType] , " +
                "  [DataLength] , " +
                "  [DataDecimalPos] , " +
                "  [DefaultValue] , " +
                "  [ColumnDataType] , " +
                "  [IsRequired] , " +
                "  [IsRORecordFlag] , " +
                "  [DomainIDOName] , " +
                "  [DomainProperty] , " +
                "  [DomainListProperties] , " +
                "  [BoolTrueValue] , " +
                "  [BoolFalseValue] , " +
                "  [LabelStringID] , " +
                "  [InputMask] , " +
                "  [InputMaskPrompt] , " +
                "  [JustifyFormat] , " +
                "  [DateFormat] , " +
                "  [BinaryDataFormat] , " +
                "  [DefaultIMECharset] , " +
                "  [IsReadOnly] , " +
                "  [CaseFormat] , " +
                "  [IsHTML] , " +
                "  [DisplayDecimalPos] , " +
                "  [RecordDate] , " +
                "  [RowPointer] " +
                "FROM [IdoPropertyClassesView] " +
                "ORDER BY ClassName";
            return cmd;
        }
    }

    internal class CustomAssemblyQuery
    {
        public const int AssemblyNameIx = 0;
        public const int FileNameIx = AssemblyNameIx + 1;
        public const int LockedByIx = FileNameIx + 1;
        public const int FullNameIx = LockedByIx + 1;
        public const int AssemblyImageIx = FullNameIx + 1;
        public const int AssemblySymbolsIx = AssemblyImageIx + 1;

        /// <summary>
        /// {0} and {1} are filled by string.Format in CreateCommand, so any literal brace added to
        /// this text must be doubled. With no assembly name, ISNULL turns the filter into N'%'.
        /// With no development flag, the column is compared with itself, which matches every row
        /// whose DevelopmentFlag is not NULL.
        /// </summary>
        private const string QUERY =
            "SELECT " +
            "  [AssemblyName] , " +
            "  [FileName] , " +
            "  [LockBy] , " +
            "  [FullName] , " +
            "  {0} AS AssemblyImage , " +
            "  {1} AS AssemblySymbols " +
            "FROM [ido].[CustomAssembly] " +
            "WHERE [AssemblyName] LIKE ISNULL(@AssemblyName,N'%') " +
            "AND [DevelopmentFlag] = ISNULL(@DevelopmentFlag, [DevelopmentFlag]) " +
            "ORDER BY [AssemblyName] DESC";

        private const string AssemblyImageExpr = "[AssemblyImage]";
        private const string AssemblySymbolsExpr = "[AssemblySymbols]";
        private const string NULLExpr = "NULL";

        private CustomAssemblyQuery()
        { }

        public static SqlCommand CreateCommand(string assemblyName, int? developmentFlag, bool includeAssemblyImage)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;
            // When includeAssemblyImage is false, both binary columns become NULL literals under
            // the same aliases. The column count and ordinals stay the same, so readers need no
            // second layout, and no image or symbol data is transferred.
            cmd.CommandText = string.Format(QUERY,
                includeAssemblyImage ? AssemblyImageExpr : NULLExpr,
                includeAssemblyImage ? AssemblySymbolsExpr : NULLExpr);

            // This command sends the name as NVarChar, sized by DBColumnLength.AssemblyName, where
            // the other commands send names as VarChar.
            SqlParameter parm = cmd.Parameters.Add("@AssemblyName", System.Data.SqlDbType.NVarChar, DBColumnLength.AssemblyName);
            if (assemblyName == null)
                parm.Value = DBNull.Value;
            else
                parm.Value = assemblyName;

            parm = cmd.Parameters.Add("@DevelopmentFlag", System.Data.SqlDbType.Int);
            // When developmentFlag has a value, its int is sent, and the query then returns only
            // that flag's rows.
            if (developmentFlag.HasValue)
                parm.Value = developmentFlag;
            else
                parm.Value = DBNull.Value;

            return cmd;
        }
    }

    internal class KeyColumnQuery
    {
        /// <summary>
        /// The LEFT JOIN matches each property's ColumnTableAlias to a table of the same collection
        /// and development flag. When no table matches, TableName is NULL but the row is kept.
        /// ISNULL(KeySequence,0) &gt; 0 drops non-key properties, whether NULL or 0, and the rest
        /// come back in ascending key order, 1, 2, 3.
        /// </summary>
        private const string QUERY =
            "SELECT [prp].[ColumnName], [tbl].[TableName], [prp].[KeySequence] " +
            "FROM [ido].[Properties] [prp] " +
            "LEFT OUTER JOIN [ido].[Tables] [tbl] " +
            "             ON [prp].[CollectionName] = [tbl].[CollectionName] " +
            "             AND [prp].[ColumnTableAlias] = [tbl].[TableAlias] " +
            "             AND [prp].[DevelopmentFlag] = [tbl].[DevelopmentFlag] " +
            " WHERE [prp].[CollectionName] = @idoName " +
            "  AND [prp].[DevelopmentFlag] = @devFlag " +
            "  AND ISNULL([prp].[KeySequence],0) > 0 " +
            "ORDER BY [prp].[KeySequence]";

        /// <summary>
        /// The three constants match the three selected columns; KeySequence lacks the Ix suffix.
        /// </summary>
        public const int ColumnNameIx = 0;
        public const int TableNameIx = 1;
        public const int KeySequence = 2;

        private KeyColumnQuery()
        { }

        public static SqlCommand CreateCommand(string idoName, int developmentFlag)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = QUERY;
            SqlParameter p = cmd.Parameters.Add("@idoName", SqlDbType.VarChar, 80);
            p.Value = idoName;
            p = cmd.Parameters.Add("@devFlag", SqlDbType.Int);
            p.Value = developmentFlag;
            return cmd;
        }
    }

    /// <summary>
    /// Utility class for fetching UET property data.
    /// </summary>
    internal class UETPropertyQuery
    {
        public const int PropertyNameIx = 0;
        public const int ColumnNameIx = 1;
        public const int PropertyClassIx = 2;
        public const int DataTypeIx = 3;
        public const int PrecisionIx = 4;
        public const int ScaleIx = 5;
        public const int ImplementationIx = 6;
        public const int IsActiveIx = 7;

        /// <summary>
        /// Reads from the table-valued function dbo.UETIDOProperties, passing the table name and
        /// alias. The eight constants above follow its column order, 0 to 7.
        /// </summary>
        private const string QUERY =
            "SELECT [Property], [Column], [PropertyClass], [DataType], [Precision], [Scale], [Implementation], [IsActive] " +
            "FROM dbo.UETIDOProperties(@table,@alias)";

        private UETPropertyQuery()
        { }

        public static SqlCommand CreateCommand(string tableName, string alias)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = QUERY;
            // AddWithValue lets SqlClient infer each parameter's type and size from the value
            // passed, unlike the explicit sizes the other commands use.
            cmd.Parameters.AddWithValue("@table", tableName);
            cmd.Parameters.AddWithValue("@alias", alias);
            return cmd;
        }
    }
}
