/*
 * A single shared definition named SP!, built from an empty column map. It holds only the virtual
 * and user-defined field properties and has no key properties.
 */
#define Csha
using System;
using Dorsatix.IDO.DataAccess;

namespace Dorsatix.IDO.Metadata {

internal class DynamicSpIDODefinition : DynamicIDODefinition
{
	private static DynamicSpIDODefinition instance = new DynamicSpIDODefinition();

	private DynamicSpIDODefinition()
		: base("SP!", String.Empty, new ColumnSchemaInfoMap())
	{}

	public static DynamicSpIDODefinition Instance { get { return instance; } }
}

}
