/*
 * Accepts tests that belong to a given type or, for an abstract base, to each concrete exported
 * subtype. An id matches when it starts with a candidate's full name followed by a dot or a plus.
 */
using System;
using System.Collections.Generic;

namespace AlneRio.MSTestRunner {
    class TypeFilter : IFilter {
        List<string> targetIds = new List<string>();

        public TypeFilter(Type type) {
            IList<Type> types = FilterUtilities.GetCandidateTypes(type.Assembly, type);
            foreach (Type candidateType in types) {
                targetIds.Add(candidateType.FullName);
            }
        }

        public bool Include(string humanReadableId) {
            foreach (string id in targetIds) {
                // The trailing dot keeps a type named Foo from matching ids that begin with
                // FooBar.
                string namespaceString = id + ".";
                if (humanReadableId.StartsWith(namespaceString)) {
                    return true;
                }

                // Nested class using C# "." notation. Other languages use "+".
                string containingType = id + "+";
                if (humanReadableId.StartsWith(containingType)) {
                    return true;
                }
            }
            return false;
        }
    }
}
