// Part of the Visual Studio stand-in: the C# code model (namespaces, types, methods, properties,
// fields, events, parameters), computed from the source with Roslyn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace VisualStudio
{
    public static class Languages
    {
        public const string CSharp = "{B5E9BD34-6D3E-4B5D-925E-8A43B79820B4}";
    }

    public class CodeModelStandIn : StandIn
    {
        readonly ProjectStandIn project;

        public CodeModelStandIn(ProjectStandIn project) : base(typeof(CodeModel))
        {
            this.project = project;
        }

        public string Language => Languages.CSharp;
        public object Parent => project.Proxy;
        public object DTE => project.DTE;
        /// <summary>
        /// The project's elements; a namespace is one element, whatever files declare it.
        /// </summary>
        public object CodeElements => new Items(typeof(EnvDTE.CodeElements), () => Members(""), e => elementName(e)).Proxy;

        internal static string elementName(StandIn element) => ((CodeElement)element.Proxy).Name;

        List<CodeElementStandIn> files() => project.AllItems().Where(i => i.Code != null).SelectMany(i => i.Code.Elements).ToList();

        /// <summary>
        /// The namespaces just inside a namespace ("" for the global one), then the other elements
        /// that it declares.
        /// </summary>
        internal IEnumerable<StandIn> Members(string fullName)
        {
            var declared = files().SelectMany(e => e.Self()).Where(e => e.Kind == vsCMElement.vsCMElementNamespace).ToList();
            string prefix = fullName == "" ? "" : fullName + ".";
            var namespaces = declared.Select(n => n.FullName).Where(n => n.StartsWith(prefix))
                .Select(n => prefix + n.Substring(prefix.Length).Split('.')[0]).Distinct()
                .Select(n => (StandIn)new NamespaceStandIn(this, n));
            var others = fullName == "" ? files().Where(e => e.Kind != vsCMElement.vsCMElementNamespace)
                : declared.Where(n => n.FullName == fullName).SelectMany(n => n.MemberList).Where(e => e.Kind != vsCMElement.vsCMElementNamespace);
            return namespaces.Concat(others).ToList();
        }

        internal CodeElementStandIn Declaration(string fullName) =>
            files().SelectMany(e => e.Self()).First(e => e.Kind == vsCMElement.vsCMElementNamespace && e.FullName == fullName);
    }

    /// <summary>
    /// A namespace as the project's code model shows it.
    /// </summary>
    public class NamespaceStandIn : StandIn
    {
        readonly CodeModelStandIn codeModel;

        public NamespaceStandIn(CodeModelStandIn codeModel, string fullName) : base(typeof(CodeElement), typeof(CodeNamespace))
        {
            this.codeModel = codeModel;
            FullName = fullName;
        }

        public string FullName { get; }
        public string Name => FullName.Split('.').Last();
        public vsCMElement Kind => vsCMElement.vsCMElementNamespace;
        public string Language => Languages.CSharp;
        public bool IsCodeType => false;
        public vsCMInfoLocation InfoLocation => vsCMInfoLocation.vsCMInfoLocationProject;
        public object Members => new Items(typeof(EnvDTE.CodeElements), () => codeModel.Members(FullName), CodeModelStandIn.elementName).Proxy;
        public object Children => Members;
        public object DTE => codeModel.DTE;
        public object ProjectItem => codeModel.Declaration(FullName).ProjectItem;
        public object GetStartPoint(vsCMPart part) => codeModel.Declaration(FullName).GetStartPoint(part);
    }

    public class FileCodeModelStandIn : StandIn
    {
        /// <summary>
        /// The compilation holds only this one file and the assemblies of these three framework
        /// types, so a type declared in another file or another assembly becomes an error symbol
        /// and AsFullName falls back to the written text, whereas Visual Studio resolves types
        /// across the whole project.
        /// </summary>
        static readonly MetadataReference[] references = new[] { typeof(object), typeof(Uri), typeof(Enumerable) }
            .Select(t => MetadataReference.CreateFromFile(t.Assembly.Location)).ToArray();
        public readonly ProjectItemStandIn Item;
        public readonly SemanticModel Semantics;
        public readonly List<CodeElementStandIn> Elements;

        public FileCodeModelStandIn(ProjectItemStandIn item) : base(typeof(FileCodeModel))
        {
            Item = item;
            var tree = CSharpSyntaxTree.ParseText(File.ReadAllText(item.FullPath), path: item.FullPath);
            Semantics = CSharpCompilation.Create("code", new[] { tree }, references).GetSemanticModel(tree);
            Elements = CodeElementStandIn.Read(this, null, tree.GetRoot());
        }

        public string Language => Languages.CSharp;
        public object Parent => Item.Proxy;
        public object DTE => Item.DTE;
        public object CodeElements => new Items(typeof(EnvDTE.CodeElements), () => Elements, e => ((CodeElementStandIn)e).Name).Proxy;
        IEnumerable<CodeElementStandIn> all() => Elements.SelectMany(e => e.Self());

        /// <summary>
        /// The innermost element of the kind that holds the offset, or null.
        /// </summary>
        public CodeElementStandIn ElementAt(int offset, vsCMElement scope) =>
            all().Where(e => e.Kind == scope && e.Node.Span.Contains(offset)).OrderBy(e => e.Node.Span.Length).FirstOrDefault();

        public object CodeElementFromPoint(TextPoint point, vsCMElement scope) =>
            (ElementAt(point.AbsoluteCharOffset - 1, scope) ?? throw new COMException("No " + scope + " at the point")).Proxy;
    }

    public class CodeElementStandIn : StandIn
    {
        readonly FileCodeModelStandIn file;
        readonly CodeElementStandIn parent;
        public readonly SyntaxNode Node;
        List<CodeElementStandIn> members;

        static System.Type[] interfacesOf(vsCMElement kind)
        {
            switch (kind)
            {
                case vsCMElement.vsCMElementNamespace: return new[] { typeof(CodeElement), typeof(CodeNamespace) };
                case vsCMElement.vsCMElementClass: return new[] { typeof(CodeElement), typeof(CodeType), typeof(CodeClass) };
                case vsCMElement.vsCMElementStruct: return new[] { typeof(CodeElement), typeof(CodeType), typeof(CodeStruct) };
                case vsCMElement.vsCMElementInterface: return new[] { typeof(CodeElement), typeof(CodeType), typeof(CodeInterface) };
                case vsCMElement.vsCMElementEnum: return new[] { typeof(CodeElement), typeof(CodeType), typeof(CodeEnum) };
                case vsCMElement.vsCMElementDelegate: return new[] { typeof(CodeElement), typeof(CodeType), typeof(CodeDelegate) };
                case vsCMElement.vsCMElementFunction: return new[] { typeof(CodeElement), typeof(CodeFunction) };
                case vsCMElement.vsCMElementProperty: return new[] { typeof(CodeElement), typeof(CodeProperty) };
                case vsCMElement.vsCMElementVariable: return new[] { typeof(CodeElement), typeof(CodeVariable) };
                case vsCMElement.vsCMElementEvent: return new[] { typeof(CodeElement), typeof(EnvDTE80.CodeEvent) };
                default: return new[] { typeof(CodeElement), typeof(CodeParameter) };
            }
        }

        CodeElementStandIn(FileCodeModelStandIn file, CodeElementStandIn parent, SyntaxNode node, vsCMElement kind) : base(interfacesOf(kind))
        {
            this.file = file;
            this.parent = parent;
            Node = node;
            Kind = kind;
        }

        static vsCMElement? kindOf(SyntaxNode node)
        {
            switch (node)
            {
                case BaseNamespaceDeclarationSyntax _: return vsCMElement.vsCMElementNamespace;
                case ClassDeclarationSyntax _: return vsCMElement.vsCMElementClass;
                case StructDeclarationSyntax _: return vsCMElement.vsCMElementStruct;
                case InterfaceDeclarationSyntax _: return vsCMElement.vsCMElementInterface;
                case EnumDeclarationSyntax _: return vsCMElement.vsCMElementEnum;
                case DelegateDeclarationSyntax _: return vsCMElement.vsCMElementDelegate;
                case BaseMethodDeclarationSyntax _: return vsCMElement.vsCMElementFunction;
                case BasePropertyDeclarationSyntax p when !(p is EventDeclarationSyntax): return vsCMElement.vsCMElementProperty;
                case EventDeclarationSyntax _: return vsCMElement.vsCMElementEvent;
                case VariableDeclaratorSyntax v when v.Parent.Parent is EventFieldDeclarationSyntax: return vsCMElement.vsCMElementEvent;
                case VariableDeclaratorSyntax v when v.Parent.Parent is FieldDeclarationSyntax: return vsCMElement.vsCMElementVariable;
                case EnumMemberDeclarationSyntax _: return vsCMElement.vsCMElementVariable;
                default: return null;
            }
        }

        /// <summary>
        /// The elements among a node's descendants, each with its own members.
        /// </summary>
        public static List<CodeElementStandIn> Read(FileCodeModelStandIn file, CodeElementStandIn parent, SyntaxNode node) =>
            node.ChildNodes().SelectMany(child =>
            {
                var kind = kindOf(child);
                return kind != null ? new[] { new CodeElementStandIn(file, parent, child, kind.Value) }
                    : child is BaseFieldDeclarationSyntax || child is VariableDeclarationSyntax ? Read(file, parent, child).ToArray()
                    : new CodeElementStandIn[0];
            }).ToList();

        public IEnumerable<CodeElementStandIn> Self() => new[] { this }.Concat(MemberList.SelectMany(m => m.Self()));
        public List<CodeElementStandIn> MemberList => members ?? (members = Kind == vsCMElement.vsCMElementParameter ? new List<CodeElementStandIn>() : Read(file, this, Node));

        public vsCMElement Kind { get; }
        public string Language => Languages.CSharp;
        public bool IsCodeType => Node is BaseTypeDeclarationSyntax || Node is DelegateDeclarationSyntax;
        public vsCMInfoLocation InfoLocation => vsCMInfoLocation.vsCMInfoLocationProject;
        public object ProjectItem => file.Item.Proxy;
        public object DTE => file.DTE;
        public object Parent => parent != null ? parent.Proxy : file.Proxy;
        public object Collection => parent != null ? parent.get_Members() : file.CodeElements;
        public object get_Members() => new Items(typeof(EnvDTE.CodeElements), () => MemberList.Where(m => m.Kind != vsCMElement.vsCMElementParameter), m => ((CodeElementStandIn)m).Name).Proxy;
        public object Children => get_Members();
        /// <summary>
        /// Bases is always empty in this stub, and ImplementedInterfaces returns the same empty
        /// collection, whereas Visual Studio lists a type's base types and implemented interfaces.
        /// </summary>
        public object Bases => new Items(typeof(EnvDTE.CodeElements), () => new StandIn[0]).Proxy;
        public object ImplementedInterfaces => Bases;
        public bool IsShared => Node is MemberDeclarationSyntax member && member.Modifiers.Any(SyntaxKind.StaticKeyword)
            || Node is VariableDeclaratorSyntax && ((MemberDeclarationSyntax)Node.Parent.Parent).Modifiers.Any(SyntaxKind.StaticKeyword);

        public string Name
        {
            get
            {
                switch (Node)
                {
                    case BaseNamespaceDeclarationSyntax n: return n.Name.ToString();
                    case BaseTypeDeclarationSyntax t: return t.Identifier.Text;
                    case DelegateDeclarationSyntax d: return d.Identifier.Text;
                    case MethodDeclarationSyntax m: return (m.ExplicitInterfaceSpecifier?.Name + ".") .TrimStart('.') + m.Identifier.Text;
                    case ConstructorDeclarationSyntax c: return c.Identifier.Text;
                    case DestructorDeclarationSyntax d: return d.Identifier.Text;
                    case OperatorDeclarationSyntax o: return "operator " + o.OperatorToken.Text;
                    case ConversionOperatorDeclarationSyntax c: return c.ImplicitOrExplicitKeyword.Text + " operator " + c.Type;
                    case IndexerDeclarationSyntax _: return "this";
                    case PropertyDeclarationSyntax p: return (p.ExplicitInterfaceSpecifier?.Name + ".").TrimStart('.') + p.Identifier.Text;
                    case EventDeclarationSyntax e: return e.Identifier.Text;
                    case VariableDeclaratorSyntax v: return v.Identifier.Text;
                    case EnumMemberDeclarationSyntax e: return e.Identifier.Text;
                    case ParameterSyntax p: return p.Identifier.Text;
                    default: return Node.ToString();
                }
            }
        }

        string typeParameters => Node is TypeDeclarationSyntax t && t.TypeParameterList != null ? t.TypeParameterList.ToString().Replace(" ", "") : "";

        public string FullName => (parent != null && Kind != vsCMElement.vsCMElementParameter ? parent.FullName + "." : "") + Name + typeParameters;

        public vsCMFunction FunctionKind => Node is ConstructorDeclarationSyntax ? vsCMFunction.vsCMFunctionConstructor
            : Node is DestructorDeclarationSyntax ? vsCMFunction.vsCMFunctionDestructor
            : Node is OperatorDeclarationSyntax || Node is ConversionOperatorDeclarationSyntax ? vsCMFunction.vsCMFunctionOperator
            : vsCMFunction.vsCMFunctionFunction;

        public object Parameters => new Items(typeof(EnvDTE.CodeElements), () => parameters(), p => ((CodeElementStandIn)p).Name).Proxy;

        IEnumerable<CodeElementStandIn> parameters()
        {
            var list = Node is BaseMethodDeclarationSyntax method ? method.ParameterList
                : Node is IndexerDeclarationSyntax indexer ? (BaseParameterListSyntax)indexer.ParameterList
                : Node is AccessorDeclarationSyntax && Node.Parent.Parent is IndexerDeclarationSyntax owner ? owner.ParameterList : null;
            return list == null ? new CodeElementStandIn[0]
                : list.Parameters.Select(p => new CodeElementStandIn(file, this, p, vsCMElement.vsCMElementParameter));
        }

        object accessor(SyntaxKind kind)
        {
            var node = (Node as BasePropertyDeclarationSyntax)?.AccessorList?.Accessors.FirstOrDefault(a => a.IsKind(kind));
            if (node == null && kind == SyntaxKind.GetAccessorDeclaration && (Node as PropertyDeclarationSyntax)?.ExpressionBody != null)
                node = SyntaxFactory.AccessorDeclaration(kind);
            return node == null ? null : new CodeElementStandIn(file, parent, Node.Parent == null ? node : node, vsCMElement.vsCMElementFunction).Proxy;
        }

        public object Getter => accessor(SyntaxKind.GetAccessorDeclaration);
        public object Setter => accessor(SyntaxKind.SetAccessorDeclaration);

        TypeSyntax typeSyntax => Node is MethodDeclarationSyntax m ? m.ReturnType
            : Node is BasePropertyDeclarationSyntax p ? p.Type
            : Node is ParameterSyntax pa ? pa.Type
            : Node is VariableDeclaratorSyntax v ? ((VariableDeclarationSyntax)v.Parent).Type
            : null;

        public object Type => typeSyntax == null ? null : new CodeTypeRefStandIn(file, file.Semantics.GetTypeInfo(typeSyntax).Type, typeSyntax.ToString()).Proxy;

        public object StartPoint => point(Node.Span.Start);
        public object EndPoint => point(Node.Span.End);

        /// <summary>
        /// vsCMPartNavigate is the element's name, where Visual Studio puts the caret.
        /// </summary>
        public object GetStartPoint(vsCMPart part)
        {
            var name = Node.ChildTokens().FirstOrDefault(t => t.IsKind(SyntaxKind.IdentifierToken));
            // Only vsCMPartNavigate is told apart here; every other part gives the start of the
            // whole declaration, whereas Visual Studio gives other points for parts such as the
            // body or the header.
            return point(part == vsCMPart.vsCMPartNavigate && name != default ? name.SpanStart : Node.Span.Start);
        }

        /// <summary>
        /// The part is ignored and the end of the whole declaration comes back, whereas Visual
        /// Studio's end point depends on the part asked for.
        /// </summary>
        public object GetEndPoint(vsCMPart part) => EndPoint;

        object point(int offset)
        {
            var position = Node.SyntaxTree.GetLineSpan(new Microsoft.CodeAnalysis.Text.TextSpan(offset, 0)).StartLinePosition;
            var document = file.Item.Project.Solution.Dte.FindDocument(file.Item.FullPath)?.Text
                ?? new TextDocumentStandIn(() => File.ReadAllText(file.Item.FullPath), null);
            return new TextPointStandIn(document, position.Line + 1, position.Character + 1).Proxy;
        }
    }

    public class CodeTypeRefStandIn : StandIn
    {
        static readonly SymbolDisplayFormat fullName = new SymbolDisplayFormat(
            globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
            typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
            genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters);
        readonly FileCodeModelStandIn file;
        readonly ITypeSymbol type;
        readonly string text;

        public CodeTypeRefStandIn(FileCodeModelStandIn file, ITypeSymbol type, string text) : base(typeof(CodeTypeRef))
        {
            this.file = file;
            this.type = type;
            this.text = text;
        }

        public string AsFullName => type == null || type.TypeKind == Microsoft.CodeAnalysis.TypeKind.Error ? text : type.ToDisplayString(fullName);
        public string AsString => text;
        /// <summary>
        /// Any type that is not an array, a pointer or void, built-in types such as int or string
        /// included, is vsCMTypeRefCodeType in this stub, whereas Visual Studio gives those types
        /// their own vsCMTypeRef values.
        /// </summary>
        public vsCMTypeRef TypeKind => type is IArrayTypeSymbol ? vsCMTypeRef.vsCMTypeRefArray
            : type is IPointerTypeSymbol ? vsCMTypeRef.vsCMTypeRefPointer
            : type?.SpecialType == SpecialType.System_Void ? vsCMTypeRef.vsCMTypeRefVoid
            : vsCMTypeRef.vsCMTypeRefCodeType;
        public int Rank => (type as IArrayTypeSymbol)?.Rank ?? 0;

        public object ElementType
        {
            get
            {
                var element = (type as IArrayTypeSymbol)?.ElementType ?? (type as IPointerTypeSymbol)?.PointedAtType;
                return element == null ? null : new CodeTypeRefStandIn(file, element, element.ToDisplayString()).Proxy;
            }
        }
    }
}
