// Namespaces of the product that the translator's files import but take nothing from, and the
// product's classes that they only name in using directives. Declaring them here lets those
// directives stand.

namespace Selmevex.Blueprint.Utility.NXOpen
{
}

namespace Selmevex.Core.Common
{
}

namespace Selmevex.Core.Data
{
}

namespace Selmevex.Core.DataContract
{
}

namespace Selmevex.Core.Component.Loader
{
}

namespace Selmevex.Core.Component.Loader.Formats
{
}

namespace Selmevex.Core.Component.Cad.CoreCadImplementation
{
}

namespace Selmevex.Core.Component.Cad.Implementation.Utils
{
}

namespace Selmevex.Core.Component.Cad.Utilities
{
}

namespace Selmevex.Core.Framework.Announce
{
}

namespace Selmevex.Core.Framework.Exceptions
{
}

namespace Selmevex.Core.Framework.Export
{
}

namespace Selmevex.Core.Framework.Foundation
{
}

namespace Selmevex.Core.Framework.Ipc
{
}

namespace Selmevex.Core.Framework.Kernel
{
}

namespace Selmevex.Core.Framework.Properties
{
}

namespace Selmevex.Core.Framework.TranslationLogging
{
}

namespace Selmevex.Core.Framework.Utils
{
}

namespace Selmevex.Core.Framework.Utils.Logger
{
}

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Only named in a using static directive.
    /// </summary>
    public class Entity
    {
    }

    /// <summary>
    /// Only named in an alias.
    /// </summary>
    public class NXViewSection
    {
    }

    /// <summary>
    /// Only named in an alias.
    /// </summary>
    public class Vector
    {
    }
}

namespace Selmevex.Core.Framework.Formats.Geometry
{
    /// <summary>
    /// Only named in an alias.
    /// </summary>
    public class Arc
    {
    }

    /// <summary>
    /// Only named in an alias.
    /// </summary>
    public class Line
    {
    }

    /// <summary>
    /// Only named in an alias.
    /// </summary>
    public class Point3D
    {
    }
}

namespace NXFormatsWork
{
    /// <summary>
    /// Only named in an alias.
    /// </summary>
    public class CubeConversion
    {
    }
}
