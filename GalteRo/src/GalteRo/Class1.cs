/*
 * Declares an empty public class with no members in the GalteRo namespace.
 */
namespace GalteRo
{
    public class Class1
    {
    }
}
