/*
 * Declares an empty public class with no members.
 */
namespace AldaRio.Shared;

public class Class1
{
}
