using System;
using AlneRio.Options;

namespace AlneRio.TestRunner.Server {
    /// <summary>
    /// Hands the Categories options to a runner's AppDomain, as the data "IncludeCategories" or
    /// "ExcludeCategories" (string[]), while it lives.
    /// </summary>
    public class OptionsInitializer : IDisposable {
        readonly AppDomain domain;

        public OptionsInitializer(AppDomain domain) {
            this.domain = domain;
            var options = new OptionPageProperties(OptionPageProperties.OptionsRegistryRoot);
            string[] categories = (options.Categories ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            domain.SetData("IncludeCategories", options.CategoriesFilter == "include" ? categories : null);
            domain.SetData("ExcludeCategories", options.CategoriesFilter == "exclude" ? categories : null);
        }

        public void Dispose() {
            domain.SetData("IncludeCategories", null);
            domain.SetData("ExcludeCategories", null);
        }
    }
}
