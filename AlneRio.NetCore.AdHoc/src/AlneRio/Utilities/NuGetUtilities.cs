/*
 * Finds the NuGet packages folder: the NUGET_PACKAGES environment variable when it is set,
 * otherwise .nuget\packages under the user profile.
 */
using System;

namespace AlneRio.Utilities
{
    public class NuGetUtilities
    {
        public static string PackagesDirectory
        {
            get
            {
                var nugetPackages = Environment.GetEnvironmentVariable("NUGET_PACKAGES");
                if (nugetPackages != null)
                {
                    return nugetPackages;
                }

                return Environment.ExpandEnvironmentVariables(@"%USERPROFILE%\.nuget\packages");
            }
        }
    }
}
