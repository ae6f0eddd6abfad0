/*
 * Holds the maximum lengths of metadata text columns as compile-time constants, one per kind of
 * name or value. Most are 80. The larger limits are property values (2000), assembly full names
 * (200), object descriptions (255) and AccessAs (50).
 */
using Dorsatix.IDO.Metadata;
using Dorsatix.IDO;

namespace Dorsatix.IDO.Metadata
{
	public class DBColumnLength : DBColumnLengthBase
	{
        public const int ProjectName = 80;
        public const int MethodName = 80;
        public const int StoredProcName = 80;
        public const int PropertyName = 80;
        public const int PropertyClass = 80;
        public const int ColumnName = 80;
        public const int TableAlias = 80;
        public const int PropertyValue = 2000;
		public const int ObjectDescription = 255;
        public const int UserName = 80;  
        public const int AssemblyName = 80;
        public const int AssemblyFullName = 200;
        public const int AssemblyFileName = 80;
        public const int ClassName = 80;
        public const int ClassNamespace = 80;
        public const int AccessAs = 50;
	}
}
