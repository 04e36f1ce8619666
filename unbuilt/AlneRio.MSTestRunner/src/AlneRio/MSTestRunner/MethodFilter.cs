/*
 * Accepts a test whose id equals a candidate type's full name, a dot and the chosen method's name.
 * For an abstract, non-sealed declaring type, every concrete exported subtype in its assembly is a
 * candidate, so inherited test methods match.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace AlneRio.MSTestRunner {
    class MethodFilter : IFilter {
        string methodName;
        IList<Type> targetTypes;
 
        public MethodFilter(MethodInfo method) {
            methodName = method.Name;
            Type type = method.ReflectedType;
            targetTypes = FilterUtilities.GetCandidateTypes(type.Assembly, type);
        }

        public bool Include(string humanReadableId) {
            foreach (Type type in targetTypes) {
                string typeMethod = type.FullName + "." + methodName;
                if (typeMethod == humanReadableId) {
                    return true;
                }
            }
            return false;
        }
    }
}
