// Plain stand-in for .NET Reflector's add-in API (assembly Reflector): the members that the
// AlneRio.Reflector add-in calls, written from its calls.
using System;
using System.Collections;
using System.Drawing;

namespace Reflector
{
    public interface IPackage
    {
        void Load(IServiceProvider serviceProvider);
        void Unload();
    }

    public interface IAssemblyBrowser
    {
        /// <summary>
        /// Only a getter is declared in this stub; Reflector's own IAssemblyBrowser also lets an
        /// add-in set the active item and raises an event when it changes.
        /// </summary>
        object ActiveItem { get; }
    }

    public interface ICommandBarManager
    {
        ICommandBarCollection CommandBars { get; }
    }

    public interface ICommandBarCollection
    {
        ICommandBar this[string identifier] { get; }
    }

    public interface ICommandBar
    {
        ICommandBarItemCollection Items { get; }
    }

    public interface ICommandBarItemCollection
    {
        ICommandBarSeparator AddSeparator();
        ICommandBarButton AddButton(string text, Image image, EventHandler clickHandler);
        void Remove(ICommandBarItem item);
    }

    public interface ICommandBarItem { }

    public interface ICommandBarSeparator : ICommandBarItem { }

    public interface ICommandBarButton : ICommandBarItem { }
}

namespace Reflector.CodeModel
{
    public interface IAssemblyCache { }

    public interface IAssemblyManager
    {
        ICollection Assemblies { get; }
    }

    public interface IAssembly
    {
        ICollection Modules { get; }
    }

    public interface IModule
    {
        string Location { get; }
        ICollection Types { get; }
    }

    public interface IType { }

    public interface ITypeCollection
    {
        int Count { get; }
        IType this[int index] { get; }
    }

    public interface IGenericArgumentProvider
    {
        ITypeCollection GenericArguments { get; }
    }

    public interface ITypeReference : IType, IGenericArgumentProvider
    {
        string Name { get; }
        string Namespace { get; }
        object Owner { get; }
        ITypeDeclaration Resolve();
    }

    public interface ITypeDeclaration : ITypeReference
    {
        ICollection Fields { get; }
        ICollection Methods { get; }
        ICollection Properties { get; }
        ICollection Events { get; }
        ICollection NestedTypes { get; }
    }

    public interface IMemberReference
    {
        string Name { get; }
        IType DeclaringType { get; }
    }

    public interface IMethodReference : IMemberReference, IGenericArgumentProvider { }

    public enum MethodCallingConvention { Default, VariableArguments }

    public interface IMethodDeclaration : IMethodReference
    {
        IParameterDeclarationCollection Parameters { get; }
        MethodCallingConvention CallingConvention { get; }
        IMethodReturnType ReturnType { get; }
    }

    public interface IFieldDeclaration : IMemberReference { }

    public interface IPropertyDeclaration : IMemberReference
    {
        IParameterDeclarationCollection Parameters { get; }
    }

    public interface IEventDeclaration : IMemberReference { }

    public interface IParameterDeclarationCollection
    {
        int Count { get; }
        IParameterDeclaration this[int index] { get; }
    }

    public interface IParameterDeclaration
    {
        IType ParameterType { get; }
    }

    public interface IMethodReturnType
    {
        IType Type { get; }
    }

    public interface IArrayType : IType
    {
        IType ElementType { get; }
        IArrayDimensionCollection Dimensions { get; }
    }

    public interface IArrayDimensionCollection
    {
        int Count { get; }
        IArrayDimension this[int index] { get; }
    }

    public interface IArrayDimension
    {
        int LowerBound { get; }
        int UpperBound { get; }
    }

    public interface IReferenceType : IType { IType ElementType { get; } }

    public interface IPointerType : IType { IType ElementType { get; } }

    public interface IOptionalModifier : IType { IType ElementType { get; } }

    public interface IRequiredModifier : IType { IType ElementType { get; } }

    public interface IGenericParameter : IType { string Name { get; } }

    public interface IGenericArgument : IType
    {
        IGenericArgumentProvider Owner { get; }
        int Position { get; }
    }
}
