using System;
using System.Collections.Generic;
using System.Reflection;

namespace AlneRio.MSTestRunner {
    class FilterUtilities {
        /// <summary>
        /// For an abstract, unsealed type, returns every concrete exported type in the assembly
        /// assignable to it, which may be none; any other type is returned alone.
        /// </summary>
        public static IList<Type> GetCandidateTypes(Assembly assembly, Type type) {
            List<Type> list = new List<Type>();
            // A member may be located in any type that implements an abstract type.
            if (type.IsAbstract && !type.IsSealed) {
                foreach (Type candidateType in assembly.GetExportedTypes()) {
                    if (type.IsAssignableFrom(candidateType) && !candidateType.IsAbstract) {
                        list.Add(candidateType);
                    }
                }
                return list;
            }
            // Assume original type is correct.
            list.Add(type);
            return list;
        }
    }
}
