/*
 * Defines a marker attribute with no members, applicable to properties, parameters and return
 * values.
 */
namespace Internal.NullGuard {
    using System;

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class AllowNullAttribute : Attribute {
    }
}
