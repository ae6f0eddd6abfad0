/*
 * Exposes one column described by a ColumnSchemaInfo as a bound IDO property whose attributes are
 * computed from that schema.
 */
#define Csha
using Dorsatix.IDO.DataAccess;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.Metadata {

internal class DynamicIDOProperty : Property
{
	public DynamicIDOProperty(string columnName, string tableAlias, ColumnSchemaInfo info)
		: base(columnName, columnName, tableAlias, (short) info.KeySequence)
	{
		Implementation = PropertyImpl.Bound;

		this.columnInfo = info;
		this.readOnly = false;
	}

	/// <summary>
	/// Returns attributes as strings: numbers in normalized form and flags as 1 or 0. IsRequired is
	/// 1 when the column is not nullable, and any other attribute name gives null.
	/// </summary>
	public override string GetEffectiveAttribute(AttributeName attrName) {
		string attrValue = null;

		if (attrName == AttributeName.ColumnDataType) {
			attrValue = this.columnInfo.ColumnDataType;

		} else if (attrName == AttributeName.DataLength) {
			attrValue = TextUtil.FormatNormalizedInt32(this.columnInfo.Length);

		} else if (attrName == AttributeName.DataType) {
			attrValue = this.columnInfo.DorsatixTypeName;

		} else if (attrName == AttributeName.DefaultValue) {
			attrValue = this.columnInfo.Default;

		} else if (attrName == AttributeName.IsRequired) {
			attrValue = this.columnInfo.Nullable ? "0" : "1";

		} else if (attrName == AttributeName.DataDecimalPos) {
			// As filled by SchemaInfoCache, Precision holds the numeric scale, so decimal(10,2)
			// reports 2 here.
			attrValue = TextUtil.FormatNormalizedInt32(this.columnInfo.Precision);

		} else if (attrName == AttributeName.IsReadOnly) {
			attrValue = this.readOnly ? "1" : "0";
		}

		return attrValue;
	}

	private ColumnSchemaInfo columnInfo;
	private bool readOnly;
}

}
