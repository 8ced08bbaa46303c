/*
 * Declares an empty internal class with no members.
 */
namespace ProjectDatabase
{
    internal class Recipes
    {
    }
}
