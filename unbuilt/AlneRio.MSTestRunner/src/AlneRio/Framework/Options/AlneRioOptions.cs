/*
 * Keeps the include and exclude test category lists in the current AppDomain's data slots for as
 * long as an instance lives. The constructor saves the current arrays and installs the new ones,
 * and Dispose puts the saved arrays back. Nested instances must therefore be disposed in reverse
 * order.
 */
using System;

namespace AlneRio.Framework.Options {
    class AlneRioOptions : IDisposable {
        string[] backupInclude, backupExclude;

        internal AlneRioOptions(string[] include, string[] exclude) {
            backupInclude = IncludeCategories;
            backupExclude = ExcludeCategories;
            IncludeCategories = include;
            ExcludeCategories = exclude;
        }

        public void Dispose() {
            IncludeCategories = backupInclude;
            ExcludeCategories = backupExclude;
        }

        internal static string[] IncludeCategories {
            get { return (string[])AppDomain.CurrentDomain.GetData("IncludeCategories"); }
            set { AppDomain.CurrentDomain.SetData("IncludeCategories", value); }
        }

        internal static string[] ExcludeCategories {
            get { return (string[])AppDomain.CurrentDomain.GetData("ExcludeCategories"); }
            set { AppDomain.CurrentDomain.SetData("ExcludeCategories", value); }
        }
    }
}
