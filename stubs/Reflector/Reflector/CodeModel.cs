// Plain stand-in for .NET Reflector's code model: the declarations of a loaded assembly, read
// with System.Reflection, as far as the add-in reads them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Reflector.CodeModel
{
    class Items<T> : List<T>, ITypeCollection, IParameterDeclarationCollection
    {
        public Items(IEnumerable<T> items) : base(items) { }
        IType ITypeCollection.this[int index] => (IType)this[index];
        IParameterDeclaration IParameterDeclarationCollection.this[int index] => (IParameterDeclaration)this[index];
    }

    class Module : IModule
    {
        readonly System.Reflection.Module module;
        public Module(System.Reflection.Module module) { this.module = module; }
        public string Location => module.FullyQualifiedName;
        public ICollection Types => module.GetTypes().Where(t => !t.IsNested).Select(t => new TypeDeclaration(t)).ToList();
    }

    /// <summary>
    /// Every type this stub hands out is a TypeDeclaration, including array, by-reference, pointer
    /// and generic parameter types; Reflector models those as IArrayType, IReferenceType,
    /// IPointerType and IGenericParameter, so checks for them never match here.
    /// </summary>
    class TypeDeclaration : ITypeDeclaration
    {
        const BindingFlags declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        readonly Type type;
        public TypeDeclaration(Type type) { this.type = type; }
        public string Name => type.Name.Split('`')[0];
        public string Namespace => type.IsNested ? "" : type.Namespace ?? "";
        public object Owner => type.IsNested ? new TypeDeclaration(type.DeclaringType) : (object)new Module(type.Module);
        public ITypeDeclaration Resolve() => this;
        public ITypeCollection GenericArguments => new Items<IType>(type.GetGenericArguments().Select(t => new TypeDeclaration(t)));
        /// <summary>
        /// Fields, Properties and Events are always empty in this stub, unlike Reflector, which
        /// lists the type's declared members of each kind.
        /// </summary>
        public ICollection Fields => new List<object>();
        public ICollection Methods => type.GetMethods(declared).Select(m => new MethodDeclaration(m)).ToList();
        public ICollection Properties => new List<object>();
        public ICollection Events => new List<object>();
        public ICollection NestedTypes => type.GetNestedTypes(declared).Select(t => new TypeDeclaration(t)).ToList();
    }

    class MethodDeclaration : IMethodDeclaration, IMethodReturnType
    {
        readonly MethodBase method;
        public MethodDeclaration(MethodBase method) { this.method = method; }
        public string Name => method.Name;
        public IType DeclaringType => new TypeDeclaration(method.DeclaringType);
        public ITypeCollection GenericArguments => new Items<IType>(method.IsGenericMethod ? method.GetGenericArguments().Select(t => new TypeDeclaration(t)) : new TypeDeclaration[0]);
        public IParameterDeclarationCollection Parameters => new Items<Parameter>(method.GetParameters().Select(p => new Parameter(p)));
        public MethodCallingConvention CallingConvention => (method.CallingConvention & CallingConventions.VarArgs) != 0 ? MethodCallingConvention.VariableArguments : MethodCallingConvention.Default;
        public IMethodReturnType ReturnType => this;
        IType IMethodReturnType.Type => new TypeDeclaration(method is MethodInfo info ? info.ReturnType : typeof(void));
        /// <summary>The method's metadata token, which the add-in finds by reflection.</summary>
        internal int Token() => method.MetadataToken;
    }

    class Parameter : IParameterDeclaration
    {
        readonly ParameterInfo parameter;
        public Parameter(ParameterInfo parameter) { this.parameter = parameter; }
        public IType ParameterType => new TypeDeclaration(parameter.ParameterType);
    }
}
