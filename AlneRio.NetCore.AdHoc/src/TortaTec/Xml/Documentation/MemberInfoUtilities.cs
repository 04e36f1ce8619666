/*
 * Converts between reflected members and documentation-comment ID strings such as
 * M:Ns.C.Run(System.Int32). GetNameForMember builds an ID from a prefix letter and a full name
 * made of the declaring type, member name, generic arity, parameter types and, for conversions,
 * the return type. FindMemberInfo works the other way: XmlDocumentationUtilities.ParseXmlName
 * splits the ID into an XmlName, FindType locates the type, and FindPossibleMembers narrows the
 * candidates. Each candidate's generated ID is then compared with the input. BuildXmlName
 * reassembles an XmlName into an ID string.
 */
using System;
using System.Reflection;

namespace TortaTec.Xml.Documentation
{
    public static class MemberInfoUtilities
    {
        #region GetNameForMember

        /// <summary>
        /// For example, a method Run(int, string) on Ns.C gives
        /// M:Ns.C.Run(System.Int32,System.String), and a parameterless constructor gives
        /// M:Ns.C.#ctor.
        /// </summary>
        public static string GetNameForMember(MemberInfo member)
        {
            var memberPrefix = getMemberPrefix(member);
            var memberFullName = getMemberFullName(member);
            return memberPrefix + ":" + memberFullName;
        }

        private static char getMemberPrefix(MemberInfo member)
        {
            // MethodBase is tested first so that constructors, which aren't MethodInfo, also get
            // M. A member of any other kind throws.
            if (member is MethodBase)
            {
                return 'M';
            }
            else if (member is PropertyInfo)
            {
                return 'P';
            }
            else if (member is EventInfo)
            {
                return 'E';
            }
            else if (member is FieldInfo)
            {
                return 'F';
            }
            else if (member is TypeInfo)
            {
                return 'T';
            }
            else
            {
                throw new Exception("Unknown member type " + member.GetType().FullName);
            }
        }

        private static string getMemberFullName(MemberInfo member)
        {
            if (member is TypeInfo)
            {
                var typeInfo = (TypeInfo)member;
                return getTypeInfoFullName(typeInfo);
            }

            if (member is MethodBase)
            {
                var method = (MethodBase)member;
                // A method with no declaring type is a module-level global method; it is placed
                // under <Module>, which FindMemberInfo recognises.
                var fullName = getReflectedType(method) != null ? getTypeFullName(getReflectedType(method)) : "<Module>";
                var genericArguments = getGenericArguments(method);
                fullName += "." + getMemberName(method);
                if (genericArguments != null && genericArguments.Length != 0)
                {
                    // Generic methods carry their arity after a double backtick, such as Map``2
                    // for two type parameters; constructors never get one.
                    fullName += "``" + genericArguments.Length;
                }

                // Parentheses appear only when there is at least one parameter, so a parameterless
                // method has no () at all.
                fullName += getParameters(method.GetParameters());
                if (method is MethodInfo)
                {
                    var methodInfo = (MethodInfo)method;
                    // Only op_Explicit and op_Implicit get ~ReturnType appended, since two
                    // conversion operators may differ only in return type. For example:
                    // M:Ns.C.op_Implicit(Ns.C)~System.Int32.
                    if (isCast(methodInfo))
                    {
                        fullName += "~" + getTypeFullName(methodInfo.ReturnType);
                    }
                }

                return fullName;
            }

            if (member is PropertyInfo)
            {
                var prop = (PropertyInfo)member;
                // Indexers list their index parameter types, as in P:Ns.C.Item(System.Int32);
                // ordinary properties have none.
                return getTypeFullName(getReflectedType(prop)) + "." + getMemberName(prop) + getParameters(prop.GetIndexParameters());
            }

            // Fields and events are named as declaring type plus name, such as F:Ns.C.count.
            return getTypeFullName(getReflectedType(member)) + "." + getMemberName(member);
        }

        private static Type getReflectedType(MemberInfo member)
        {
            // This returns the declaring type, so an inherited member is named after the type that
            // declares it.
            return member.DeclaringType;
        }

        private static Type[] getGenericArguments(MethodBase method)
        {
            if (method is ConstructorInfo)
            {
                return null;
            }

            // A non-generic method yields null rather than an empty array, and the caller checks
            // for both.
            var args = method.GetGenericArguments();
            if (args.Length == 0)
            {
                return null;
            }

            return args;
        }

        private static bool isCast(MethodInfo method)
        {
            return method.IsSpecialName && (method.Name == "op_Explicit" || method.Name == "op_Implicit");
        }

        private static string getMemberName(MemberInfo member)
        {
            // '.' becomes '#', so .ctor is written #ctor and an explicit implementation I.M is
            // written I#M; ParseXmlName reverses this.
            return member.Name.Replace('.', '#');
        }

        private static string getParameters(ParameterInfo[] parameters)
        {
            // Builds a list such as (System.Int32,System.String[]). An empty parameter list
            // returns an empty string, not ().
            var sb = string.Empty;
            foreach (var param in parameters)
            {
                if (sb == string.Empty)
                {
                    sb += "(";
                }
                else
                {
                    sb += ",";
                }

                sb += getTypeFullName(param.ParameterType);
            }

            if (sb != string.Empty)
            {
                sb += ")";
            }

            return sb;
        }

        private static string getTypeFullName(Type type)
        {
            return getTypeInfoFullName(type.GetTypeInfo());
        }

        private static string getTypeInfoFullName(TypeInfo type)
        {
            if (type.IsArray)
            {
                // Arrays are named by their element type. Rank 1 gives T[]. Rank 2 gives T[0:,0:],
                // built as T[, then 0:, then ,0:, then ].
                var arrayFullName = getTypeFullName(type.GetElementType());
                arrayFullName += "[";
                var rank = type.GetArrayRank();
                if (rank > 1)
                {
                    for (var i = 0; i < rank; i++)
                    {
                        if (!arrayFullName.EndsWith("["))
                        {
                            arrayFullName += ",";
                        }

                        arrayFullName += "0";
                        arrayFullName += ":";
                    }
                }

                arrayFullName += "]";
                return arrayFullName;
            }

            // Generic parameters are written by position instead of by name, so they are checked
            // before the ordinary name path.
            var genName = findGenericParameterName(type);
            if (genName != null)
            {
                return genName;
            }

            var typeFullName = getFullName(type);
            typeFullName = fixupChars(typeFullName);
            return typeFullName;
        }

        private static string getFullName(TypeInfo type)
        {
            var fullName = type.FullName;
            // Types with open generic arguments have no FullName, so the namespace and Name are
            // joined instead; a type with no namespace gets just its Name.
            if (fullName == null)
            {
                fullName = type.Namespace;
                if (fullName != null)
                    fullName += ".";
                fullName += type.Name;
            }

            var index = fullName.IndexOf("`");
            if (index == -1)
                return fullName;

            // A generic definition keeps its backtick arity, as in
            // System.Collections.Generic.List`1.
            if (type.IsGenericTypeDefinition)
            {
                return fullName;
            }

            // A constructed generic drops the arity suffix and lists its arguments in braces, each
            // named recursively. For example, List<int> becomes
            // System.Collections.Generic.List{System.Int32}.
            fullName = fullName.Substring(0, index);
            fullName += "{";
            var typeArgs = type.GetGenericArguments();
            foreach (var typeArg in typeArgs)
            {
                if (!fullName.EndsWith("{"))
                    fullName += ",";

                fullName += getTypeFullName(typeArg);
            }

            fullName += "}";
            return fullName;
        }

        private static string fixupChars(string fullName)
        {
            // For example, the by-ref System.Int32& becomes System.Int32@, and Outer+Inner becomes
            // Outer.Inner.
            fullName = fullName.Replace('+', '.');
            fullName = fullName.Replace('&', '@');
            return fullName;
        }

        private static string findGenericParameterName(TypeInfo type)
        {
            // use reflection to get around .NET 2.0 issue
            var isGenericParameterProperty = type.GetType().GetProperty("IsGenericParameter");
            // When the object's runtime type has no IsGenericParameter property, the type is named
            // the ordinary way.
            if (isGenericParameterProperty == null)
            {
                return null;
            }

            var isGenericParameter = (bool)isGenericParameterProperty.GetValue(type, null);
            if (!isGenericParameter)
            {
                return null;
            }

            // use reflection to get around .NET 2.0 issue
            var positionProperty = type.GetType().GetProperty("GenericParameterPosition");
            var position = (int)positionProperty.GetValue(type, null);
            var declaringMethodProperty = type.GetType().GetProperty("DeclaringMethod");
            var declMethod = (MethodBase)declaringMethodProperty.GetValue(type, null);
            // A parameter declared by a method gets a double backtick, and one declared by a type
            // gets a single backtick. So T of Map<T>() is ``0, and T of class Box<T> is `0.
            if (declMethod != null)
            {
                return "``" + position;
            }

            return "`" + position;
        }

        #endregion GetNameForMember
        #region FindMemberInfo

        public static MemberInfo FindMemberInfo(Assembly assembly, string cref)
        {
            // ParseXmlName expects a type code and a separator before the name, as in T:Ns.C; an
            // empty cref throws on the first character.
            var xmlName = XmlDocumentationUtilities.ParseXmlName(cref);

            switch (xmlName.TypeCode)
            {
                case 'N':
                    throw new Exception($"No MemberInfo for Namespace ('{cref}') type code");

                case '!':
                    throw new Exception($"No MemberInfo for Error ('{cref}') type code");
                case 'T':
                    // FindType also accepts a nested type written with dots, such as
                    // T:Ns.Outer.Inner. A <Module> type is rejected even if it was found.
                    var type = FindType(assembly, xmlName.TypeName);
                    if (IsModuleSpecialName(xmlName.TypeName))
                    {
                        throw new Exception($"No MemberInfo for Module ('{cref}')");
                    }

                    if (type == null)
                    {
                        throw new Exception($"Couldn't find type with name '{xmlName.TypeName}'");
                    }

                    return type.GetTypeInfo();
            }

            MemberInfo[] memberInfos;
            // <Module> members are looked up among the global methods of the assembly's first
            // module.
            if (IsModuleSpecialName(xmlName.TypeName))
            {
                var module = assembly.GetModules()[0];
                var methods = module.GetMethods();
                memberInfos = methods;
            }
            else
            {
                var declaringType = FindType(assembly, xmlName.TypeName);
                if (declaringType == null)
                {
                    throw new Exception($"Couldn't find declaring type with name '{xmlName.TypeName}'");
                }

                memberInfos = FindPossibleMembers(declaringType, xmlName.TypeCode, xmlName.MemberName);
            }

            // Each candidate's generated ID must equal cref exactly, so parameter types must be
            // spelled the way GetNameForMember writes them.
            foreach (var memberInfo in memberInfos)
            {
                var name = GetNameForMember(memberInfo);
                if (name == cref)
                {
                    return memberInfo;
                }
            }

            // When cref has no parameter list, a single candidate is accepted even though its
            // generated ID differs. For example, M:Ns.C.Run matches Run(System.Int32) if it is the
            // only Run; two overloads make the match ambiguous.
            if (xmlName.Parameters == null && memberInfos.Length > 0)
            {
                if (memberInfos.Length > 1)
                {
                    throw new AmbiguousMatchException($"Ambiguous match on member with name '{xmlName.MemberName}' and XML name '{cref}'");
                }
                return memberInfos[0];
            }

            throw new Exception($"Couldn't find member with name '{xmlName.MemberName}' and XML name '{cref}'");
        }

        private static MemberInfo[] FindPossibleMembers(Type declaringType, char typeCode, string memberName)
        {
            if (typeCode == 'M')
            {
                // The generic arity suffix is removed because reflection names a generic method
                // without it, so Map``2 is looked up as Map.
                var index = memberName.LastIndexOf("``");
                if (index != -1)
                {
                    memberName = memberName.Substring(0, index);
                }
            }

            var bindingFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                               BindingFlags.NonPublic;

            var memberTypes = getMemberTypes(typeCode);

            // In case the type was a nested type, MemberInfo.Name won't contain the full
            // name of the Type.
            if (memberName.IndexOf('.', 0) == -1)
            {
                // A simple name is looked up directly. A name containing a dot, such as .ctor
                // restored from #ctor or an explicit implementation I.M, falls through to every
                // member of the type, and the exact ID comparison then picks one.
                return declaringType.GetTypeInfo().GetMember(memberName, memberTypes, bindingFlags);
            }

            return declaringType.GetMembers(bindingFlags);
        }

        /// <summary>
        /// Maps a type code to the reflection member kinds to search. N and ! have no members, and
        /// any unknown code throws.
        /// </summary>
        private static MemberTypes getMemberTypes(char typeCode)
        {
            switch (typeCode)
            {
                case 'N':
                    throw new Exception("No MemberTypes for Namespace ('N') type code");

                case '!':
                    throw new Exception("No MemberTypes for Error ('!') type code");

                case 'T':
                    return MemberTypes.TypeInfo | MemberTypes.NestedType;
                case 'F':
                    return MemberTypes.Field;
                case 'P':
                    return MemberTypes.Property;
                case 'M':
                    return MemberTypes.Constructor | MemberTypes.Method;
                case 'E':
                    return MemberTypes.Event;
                default:
                    throw new Exception($"Unknown type code '{typeCode}'");
            }
        }

        private static bool IsModuleSpecialName(string typeName)
        {
            return typeName == "<Module>";
        }

        /// <summary>
        /// Retries with the last remaining '.' turned into '+': A.B.C is tried as A.B.C, then
        /// A.B+C, then A+B+C, and then null is returned.
        /// </summary>
        public static Type FindType(Assembly assembly, string typeName)
        {
            while (true)
            {
                var type = assembly.GetType(typeName);
                if (type != null)
                {
                    return type;
                }

                var delimiterIndex = typeName.LastIndexOf('.');
                if (delimiterIndex == -1)
                {
                    return null;
                }

                // Try searching for a nested class
                typeName = typeName.Substring(0, delimiterIndex) + "+" + typeName.Substring(delimiterIndex + 1);
            }
        }
        #endregion
    }

    public class XmlDocumentationUtilities
    {
        /// <summary>
        /// Only static members are used; the private constructor prevents instances.
        /// </summary>
        private XmlDocumentationUtilities()
        {
        }

        /// <summary>
        /// Reverses ParseXmlName. A non-null member name has its dots written as '#', a non-null
        /// Parameters array is wrapped in parentheses (an empty one gives ()), and a return type is
        /// appended after '~'. For example, code M, type Ns.C, member .ctor and parameter
        /// System.Int32 give M:Ns.C.#ctor(System.Int32).
        /// </summary>
        public static string BuildXmlName(XmlName xmlName)
        {
            var sb = xmlName.TypeCode + ":" + xmlName.TypeName;
            if (xmlName.MemberName != null)
            {
                sb += "." + xmlName.MemberName.Replace('.', '#');
            }

            if (xmlName.Parameters != null)
            {
                sb += "(";
                foreach (var param in xmlName.Parameters)
                {
                    if (!sb.EndsWith("("))
                    {
                        sb += ",";
                    }

                    sb += param;
                }

                sb += ")";
            }

            if (xmlName.ReturnType != null)
            {
                sb += "~" + xmlName.ReturnType;
            }

            return sb;
        }

        public static XmlName ParseXmlName(string cref)
        {
            var typeCode = cref[0];
            string typeName = null;
            string memberName = null;
            string[] parameters = null;
            string returnType = null;

            // The first two characters, the type code and its ':', are skipped. The code isn't
            // checked, so any character other than N or T is parsed as a member.
            var rest = cref.Substring(2);

            switch (typeCode)
            {
                // For namespaces only the type code is kept; TypeName and MemberName stay null.
                case 'N':
                    // Namespace
                    break;
                case 'T':
                    // Type
                    typeName = rest;
                    break;
                default:
                    var parameterListIndex = rest.LastIndexOf('(');
                    var parameterListEnd = rest.LastIndexOf(')');
                    // Trace for M:Ns.C.Run(System.Int32,System.String): the parameters become
                    // System.Int32 and System.String, rest is cut to Ns.C.Run, the member is Run
                    // and the type is Ns.C.
                    if (parameterListIndex != -1 && parameterListEnd != -1)
                    {
                        // Member with parameters
                        var parameterString = rest.Substring(parameterListIndex + 1, parameterListEnd - parameterListIndex - 1);
                        parameters = parameterString.Split(',');
                    }
                    else
                    {
                        // Without a parameter list, Parameters stays null, which lets
                        // FindMemberInfo accept a single-candidate match.
                        parameterListIndex = rest.Length;
                    }

                    var returnTypeIndex = rest.LastIndexOf('~');
                    if (returnTypeIndex != -1)
                    {
                        // For op_Implicit(Ns.C)~System.Int32 the return type is System.Int32; the
                        // later cut at '(' keeps it out of the member name.
                        returnType = rest.Substring(returnTypeIndex + 1);
                    }

                    rest = rest.Substring(0, parameterListIndex);

                    var startOfNameIndex = rest.LastIndexOf('.');
                    // The member name is whatever follows the last dot before the parameter list,
                    // so M:Ns.C.#ctor gives #ctor.
                    memberName = rest.Substring(startOfNameIndex + 1, parameterListIndex - startOfNameIndex - 1);
                    // Restore to full name
                    memberName = memberName.Replace('#', '.');
                    typeName = rest.Substring(0, startOfNameIndex);
                    break;
            }

            return new XmlName(typeCode, typeName, memberName, parameters, returnType);
        }
    }

    /// <summary>
    /// Immutable result of ParseXmlName: each part is set once by the constructor, and parts absent
    /// from the ID are null.
    /// </summary>
    public class XmlName
    {
        char typeCode;
        string typeName;
        string memberName;
        string[] parameters;
        string returnType;

        public XmlName(char typeCode, string typeName, string memberName, string[] parameters, string returnType)
        {
            this.typeCode = typeCode;
            this.typeName = typeName;
            this.memberName = memberName;
            this.parameters = parameters;
            this.returnType = returnType;
        }

        public char TypeCode
        {
            get
            {
                return typeCode;
            }
        }

        public string TypeName
        {
            get
            {
                return typeName;
            }
        }

        public string MemberName
        {
            get
            {
                return memberName;
            }
        }

        public string[] Parameters
        {
            get
            {
                return parameters;
            }
        }

        public string ReturnType
        {
            get
            {
                return returnType;
            }
        }
    }
}
