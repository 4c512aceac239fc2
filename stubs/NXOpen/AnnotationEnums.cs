// Stand-in for NX's NXOpen.dll: the enumerations of NXOpen.Annotations.
namespace NXOpen.Annotations
{
    public enum MaterialConditionModifier
    {
    }
}
