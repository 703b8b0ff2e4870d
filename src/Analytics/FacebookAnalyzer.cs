/*
 * An Analyzer subclass that adds no members, left for a backend to implement.
 */
namespace NorsaDex.Analytics
{
	public abstract class FacebookAnalyzer : Analyzer
    {
    }
}
