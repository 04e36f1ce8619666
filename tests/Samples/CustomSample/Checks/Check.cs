/*
 * Declares an empty class in a nested namespace.
 */
namespace CustomSample.Checks
{
	public class Check
	{
	}
}
