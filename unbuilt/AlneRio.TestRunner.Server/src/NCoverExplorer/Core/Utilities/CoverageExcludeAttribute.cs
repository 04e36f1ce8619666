/*
 * A marker attribute with no members, allowed on classes, constructors and methods.
 */
using System;

namespace NCoverExplorer.Core.Utilities
{
    [AttributeUsage(AttributeTargets.Class |
        AttributeTargets.Constructor |
        AttributeTargets.Method)]
    internal class CoverageExcludeAttribute : Attribute
    {
    }
}
