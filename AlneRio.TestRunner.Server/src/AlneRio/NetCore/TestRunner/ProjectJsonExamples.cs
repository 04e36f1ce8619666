/*
 * Holds a sample project.json targeting both netcoreapp1.0 and net451, which is embedded in the
 * message thrown when a required framework is missing.
 */
namespace AlneRio.NetCore.TestRunner {
    public static class ProjectJsonExamples {
        public const string CoreAndNet451 = @"{
  ""version"": ""1.0.0-*"",
  ""buildOptions"": {
    ""emitEntryPoint"": true
  },

  ""dependencies"": {
  },

  ""frameworks"": {
    ""netcoreapp1.0"": {
      ""imports"": ""dnxcore50"",
      ""dependencies"": {
        ""Microsoft.NETCore.App"": {
          ""type"": ""platform"",
          ""version"": ""1.0.0""
        }
      }
    },

    ""net451"": {
    }
  }
}";
    }
}
