/*
 * Pairs a breadcrumb path with a group id and entity type, and compares all three for equality.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
  using Selmevex.Core.Framework.Documents;
  using Selmevex.Core.Framework.Formats;
  using System;

  public struct CrumbGroupIdTuple
  {
    private readonly CadDocBreadCrumbPath crumbPath;
    private readonly uint groupId;
    private readonly NXEntityType nxEntityType;

    public CrumbGroupIdTuple(CadDocBreadCrumbPath crumbPath, uint groupId, NXEntityType nxEntityType)
    {
      this.crumbPath = crumbPath;
      this.groupId = groupId;
      this.nxEntityType = nxEntityType;
    }

    public bool Equals(CrumbGroupIdTuple other)
    {
      if (crumbPath.Equals(other.crumbPath))
      {
        if (groupId.Equals(other.groupId))
        {
          return nxEntityType == other.nxEntityType;
        }
      }

      return false;
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // Entity type is left out of the hash, so equal tuples still hash equally. For example,
        // groupId 2 gives 794 XOR the path hash, and unchecked lets large ids wrap.
        return ((int)groupId * 397) ^ (crumbPath).GetHashCode();
      }
    }
  }
}
