// Stand-in for Jotunn's extension methods namespace (plain, for building the plug-in here). The plug-in
// imports Jotunn.Extensions but calls none of its methods, so the namespace holds only this empty class.
namespace Jotunn.Extensions
{
    public static class ObjectExtension
    {
    }
}
