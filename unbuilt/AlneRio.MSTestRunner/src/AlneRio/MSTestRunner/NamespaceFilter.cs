/*
 * Accepts ids that start with the namespace and a dot, so sub-namespaces match but look-alike
 * prefixes don't.
 */
using System;

namespace AlneRio.MSTestRunner {
    class NamespaceFilter : IFilter {
        string prefix;

        public NamespaceFilter(string ns) {
            prefix = ns + ".";
        }

        public bool Include(string humanReadableId) {
            return humanReadableId.StartsWith(prefix);
        }
    }
}
