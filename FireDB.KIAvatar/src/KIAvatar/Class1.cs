/*
 * Declares an empty public class with no members or behavior.
 */
namespace KIAvatar;

public class Class1
{

}
