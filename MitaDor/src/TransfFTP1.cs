/*
 * Declares a public class that has no members and no behavior yet.
 */
using Evvalix;

namespace MitaDor
{
    public class TransfFTP1
    {
    }
}
