/*
 * Turns an assembly file and an optional documentation-style reference into a test target, then
 * hands that target to an ITestRunner through the runner method that matches its kind.
 * GetTestRunnerTarget chooses the kind: no reference means the whole assembly, an "N:" prefix
 * means a namespace, and anything else is resolved to a reflected member through
 * MemberInfoUtilities.FindMemberInfo. TestRunnerUtilities flattens a type and its nested types for
 * runners that need each type listed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using AlneRio.NetCore;
using TortaTec.Xml.Documentation;

namespace AlneRio.Framework
{
    /// <summary>
    /// Capture of a target for a test runner.
    /// </summary>
    public class TestRunnerTarget
    {
        /// <summary>
        /// A null or empty cref targets the whole assembly, "N:My.Tests" targets the namespace
        /// My.Tests, and any other reference, such as "M:My.Tests.C.Run", targets a single member.
        /// </summary>
        public static TestRunnerTarget GetTestRunnerTarget(string assemblyFile, string cref)
        {
            var assembly = AssemblyLoadUtilities.LoadFrom(assemblyFile);
            if (String.IsNullOrEmpty(cref))
            {
                // Assembly target
                return new TestRunnerTarget(assembly);
            }

            // Namespace target
            var namespacePrefix = "N:";
            // For "N:My.Tests" the stored namespace is "My.Tests", with the two-character prefix
            // cut off.
            if (cref.StartsWith(namespacePrefix))
            {
                var ns = cref.Substring(namespacePrefix.Length);
                return new TestRunnerTarget(assembly, ns);
            }

            // MemberInfo target
            var member = MemberInfoUtilities.FindMemberInfo(assembly, cref);
            // FindMemberInfo either returns a member or throws, so a bad reference fails here
            // rather than when the target is run.
            return new TestRunnerTarget(assembly, member);
        }

        public TestRunnerTarget(Assembly assembly)
        {
            Assembly = assembly;
        }

        public TestRunnerTarget(Assembly assembly, string ns)
        {
            Assembly = assembly;
            Namespace = ns;
        }

        public TestRunnerTarget(Assembly assembly, MemberInfo member)
        {
            Assembly = assembly;
            Member = member;
        }

        public Assembly Assembly { get; private set; }

        public string Namespace { get; private set; }

        public MemberInfo Member { get; private set; }

        /// <summary>
        /// Each constructor sets at most one of Member and Namespace, so exactly one runner call is
        /// made: Member wins, then Namespace, otherwise the assembly.
        /// </summary>
        public TestRunState Run(ITestRunner testRunner, ITestListener testListener)
        {
            if (Member != null)
            {
                return testRunner.RunMember(testListener, Assembly, Member);
            }
            if (Namespace != null)
            {
                return testRunner.RunNamespace(testListener, Assembly, Namespace);
            }
            // Must be assembly.
            return testRunner.RunAssembly(testListener, Assembly);
        }
    }

    internal class TestRunnerUtilities
    {
        /// <summary>
        /// Returns the type followed by its nested types, depth first. For example, Outer with
        /// nested A (which itself nests B) and C gives [Outer, A, B, C].
        /// </summary>
        internal static TypeInfo[] IncludeNestedTypes(TypeInfo type)
        {
            var types = new List<TypeInfo>();
            includeNestedTypes(types, type);
            return types.ToArray();
        }

        private static void includeNestedTypes(List<TypeInfo> types, TypeInfo type)
        {
            types.Add(type);
            // The parameterless GetNestedTypes returns public nested types only, so non-public
            // nested types and their children are left out.
            foreach (var nestedType in type.GetNestedTypes())
            {
                includeNestedTypes(types, nestedType.GetTypeInfo());
            }
        }
    }
}
