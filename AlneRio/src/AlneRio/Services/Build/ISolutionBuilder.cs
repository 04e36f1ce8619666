/*
 * Declares a builder that builds named projects under one solution configuration.
 */
using System.Collections;

namespace AlneRio.Services.Build
{
	public interface ISolutionBuilder
	{
		bool BuildProjects(string [] projectNames, string solutionConfiguration, IDictionary properties, IDictionary targetPaths);
	}
}
