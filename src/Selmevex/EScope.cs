namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// How far into an assembly an import option reaches: None imports nothing and All every
    /// level; Full and Assembly keep an option to the top level where the translator checks for
    /// them.
    /// </summary>
    public enum EScope
    {
        None,
        Full,
        Assembly,
        All,
    }
}
