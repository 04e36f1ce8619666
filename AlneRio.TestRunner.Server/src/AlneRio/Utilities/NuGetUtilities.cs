/*
 * Gives the NuGet package cache folder that is passed to dotnet as an extra probing path. It uses
 * NUGET_PACKAGES when set and otherwise .nuget\packages under the user profile.
 */
using System;

namespace AlneRio.Utilities {
    public class NuGetUtilities {
        public static string PackagesDirectory {
            get {
                string fromEnvironmentVariable = Environment.GetEnvironmentVariable("NUGET_PACKAGES");
                if (fromEnvironmentVariable != null) {
                    return fromEnvironmentVariable;
                }
                // The user profile folder is %USERPROFILE% on Windows and $HOME elsewhere.
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
            }
        }
    }
}
