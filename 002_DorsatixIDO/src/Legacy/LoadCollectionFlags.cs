/*
 * Legacy load-collection flag values: cursor positions 0–4, with Distinct on the top ushort bit.
 */
namespace Dorsatix.IDO.Legacy
{
  internal class LoadCollectionFlags
  {
    public const ushort NoCursor = 0;
    public const ushort First = 1;
    public const ushort Next = 2;
    public const ushort Prev = 3;
    public const ushort Last = 4;
    public const ushort Distinct = 32768;
  }
}
