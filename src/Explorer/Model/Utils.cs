/*
 * Declares an empty class with no members.
 */
namespace Explorer.Model
{
    public class Utils
	{
	}
}
