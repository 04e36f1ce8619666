/*
 * Converts between code-model elements from the DTE automation API and XML documentation ID
 * strings such as "M:N.C.Run(System.Int32)", in both directions. GetNameForMember picks a kind
 * prefix and joins it to a qualified name from getFullNameForMember, which recurses through
 * parents and calls helpers for explicit-interface names, constructor and operator names,
 * parameter lists, generic arity and type-reference spelling. The FindCodeElement overloads go the
 * other way: they parse a cref, walk a project's code model one dotted segment at a time to a
 * type, and then compare candidate members against IDs rebuilt with GetNameForMember.
 * CodeInterfacesVisitor collects the interfaces a class can implement, for explicit-implementation
 * names. GenericParameterAliases maps generic parameter names to `n and ``n placeholders.
 * TryGetCodeElementAt resolves the element under an editor point.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using EnvDTE;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using TortaTec.EnvDte;

namespace TortaTec.Xml.Documentation
{
	public sealed class CodeElementUtilities
	{
		/// <summary>
		/// Private, so this class of static members cannot be instantiated.
		/// </summary>
		private CodeElementUtilities()
		{
		}

		/// <summary>
		/// This method is equivalent to calling FileCodeModel.CodeElementFromPoint(TextPoint, vsCMElement)
		/// passing each one of the elements listed as valid for the documentation comments returned by DTE:
		///		vsCMElementVariable, 
		///		vsCMElementDelegate, 
		///		vsCMElementProperty, 
		///		vsCMElementEvent, 
		///		vsCMElementEventsDeclaration, 
		///		vsCMElementFunction, 
		///		vsCMElementEnum, 
		///		vsCMElementInterface, 
		///		vsCMElementStruct, 
		///		vsCMElementClass, 
		///		vsCMElementNamespace
		/// It returns the first non-null CodeElement result that matches its request.
		/// </summary>
		/// <param name="fileCodeModel">
		/// The file code model containing the CodeElement to retrieve
		/// </param>
		/// <param name="textPoint">
		/// The point within the CodeElement to retrieve
		/// </param>
		/// <returns>
		/// The requested CodeElement, or null if no matching CodeElement was found.
		/// </returns>
		public static CodeElement TryGetCodeElementAt(FileCodeModel fileCodeModel, TextPoint textPoint)
		{
			// The loop returns on the first match, so member kinds are tried before type kinds and
			// namespace comes last; a point inside a method resolves to the function, not to its
			// enclosing class.
			vsCMElement[] elements = new vsCMElement[] { 
				vsCMElement.vsCMElementVariable,
				vsCMElement.vsCMElementDelegate,
				vsCMElement.vsCMElementProperty,
				vsCMElement.vsCMElementEvent,
				vsCMElement.vsCMElementEventsDeclaration,
				vsCMElement.vsCMElementFunction,
				vsCMElement.vsCMElementEnum,
				vsCMElement.vsCMElementInterface,
				vsCMElement.vsCMElementStruct,
				vsCMElement.vsCMElementClass,
				vsCMElement.vsCMElementNamespace
			};

			foreach (vsCMElement element in elements)
			{
				try
				{
					CodeElement codeElement = GetCodeElementAt(fileCodeModel, textPoint, element);
					if (codeElement != null)
					{
						// A result whose Kind differs from the requested kind is discarded, so
						// only an exact kind match ends the search.
						if (codeElement.Kind == element)
							return codeElement;
					}
				}
				// Catch COMException: Selection Reference
				// Catch COMException: CodeElement is NULL
				catch (COMException)
				{
					// A COMException for one kind only moves on to the next kind; exceptions of
					// other types propagate to the caller.
					continue;
				}
			}
			// Reached when no kind matched or when every lookup threw a COMException.
			return null;
		}

		/// <summary>
		/// Thin wrapper with no exception handling; TryGetCodeElementAt is the caller that absorbs
		/// COMException per kind.
		/// </summary>
		public static CodeElement GetCodeElementAt(FileCodeModel fileCodeModel, TextPoint textPoint, vsCMElement element)
		{
			return fileCodeModel.CodeElementFromPoint(textPoint, element);
		}

		/// <summary>
		/// Gets the name to use as the prefix for a code element when a member is referenced.
		/// </summary>
		/// <param name="codeElement">Member to get name for.</param>
		/// <returns>Name to use as prefix when member is referenced.</returns>
		/// <exception cref="ApplicationException">Thrown when an unknown CodeElement type is passed.</exception>
		public static string GetNameForMember(CodeElement codeElement)
		{
			if (codeElement == null) throw new ArgumentNullException("codeElement");

			string xmlDocumentationName;
			// The qualified name is built first by recursing through parents; the prefix chosen
			// below is then joined with a colon, e.g. "M" and "N.C.Run(System.Int32)" give
			// "M:N.C.Run(System.Int32)".
			string fullName = getFullNameForMember(codeElement);
			
			// Prefixes follow the documentation ID scheme: M for methods, T for classes,
			// interfaces, structs, delegates and enums, P for properties, E for events, F for
			// fields, N for namespaces.
			switch (codeElement.Kind)
			{
				case vsCMElement.vsCMElementFunction:
					xmlDocumentationName = "M";
					break;

				case vsCMElement.vsCMElementClass:
				case vsCMElement.vsCMElementInterface:
				case vsCMElement.vsCMElementStruct:
					xmlDocumentationName = "T";
					break;

				case vsCMElement.vsCMElementDelegate:
					xmlDocumentationName = "T";
					break;

				case vsCMElement.vsCMElementEnum:
					xmlDocumentationName = "T";
					break;

				case vsCMElement.vsCMElementProperty:
					xmlDocumentationName = "P";
					break;

				case vsCMElement.vsCMElementEventsDeclaration:
				case vsCMElement.vsCMElementEvent:
					xmlDocumentationName = "E";
					break;

				case vsCMElement.vsCMElementVariable:
					xmlDocumentationName = "F";
					CodeVariable codeVariable = (CodeVariable) codeElement;
					break;

				case vsCMElement.vsCMElementNamespace:
					xmlDocumentationName = "N";
					break;

				// Other code element types
				case vsCMElement.vsCMElementIncludeStmt:
					throw new ApplicationException("ElementIncludeStmt doesn't have XML doc name");
				case vsCMElement.vsCMElementUsingStmt:
					throw new ApplicationException("ElementUsingStmt doesn't have XML doc name");
				default:
					throw new ApplicationException("Unknown CodeElement Kind '" + codeElement.Kind + "'");
			}

			return xmlDocumentationName + ":" + fullName;
		}

		/// <summary>
		/// A name with a dot is an explicit interface implementation such as "IDisposable.Dispose".
		/// It is split at the last dot, the interface is matched among those collected from the
		/// class, and the result is the interface's full name with '#' for dots, then '#' and the
		/// operation, e.g. "System#IDisposable#Dispose". A name without a dot only loses its escape
		/// character.
		/// </summary>
		private static string getFullFunctionName(CodeFunction codeFunction)
		{
			string name = codeFunction.Name;
			int index = name.LastIndexOf('.');

			// only explicit interface implementations are fully qualified
			if (name.IndexOf('.') == -1)
				return trimEscapeChar(name);

			// When the parent is not a CodeClass, the dotted name is returned with only its escape
			// trimmed, since there are no implemented interfaces to search.
			CodeClass type = codeFunction.Parent as CodeClass;
			if (type == null)
				return trimEscapeChar(name);

			string interfaceName = name.Substring(0, index);
			string operationName = name.Substring(index + 1);

			// The visitor gathers interfaces from the class, its base classes and the interfaces'
			// own bases, so an interface declared on an ancestor still matches.
			CodeInterfacesVisitor visitor = new CodeInterfacesVisitor();
			visitor.VisitCodeClass(type);
			ICollection codeInterfaces = visitor.CodeInterfaces;
			foreach (CodeInterface codeIface in codeInterfaces)
			{
				// The interface may be written by its short or by its full name.
				if (interfaceName != codeIface.Name && interfaceName != codeIface.FullName)
					continue;

				// For the language GUID that getNamespaceSeparator labels C++/CLI native, only the
				// interface's short name is used.
				if (codeIface.Language == "{B5E9BD32-6D3E-4B5D-925E-8A43B79820B4}")
				{
					// C++/CLI support
					return codeIface.Name + '#' + operationName;
				}

				// Dots in the interface name become '#', so the final ID keeps a single dot, the
				// one getFullNameForMember places before the member name.
				string ifaceName = getFullNameForMember((CodeElement)codeIface).Replace('.', '#');
				return ifaceName + '#' + operationName;
			}
			// Reached when no collected interface matches by short or full name; the exception
			// leaves GetNameForMember through every caller.
			throw new ApplicationException("Couldn't find interface '" + interfaceName + "' that implements '" + name + "'");
		}

		private static string trimEscapeChar(string name)
		{
			if (name.StartsWith("@"))
				return name.Substring(1);
			
			if (name.StartsWith("[") && name.EndsWith("]"))
				return name.Substring(1, name.Length - 2);

			return name;
		}

		/// <summary>
		/// Works like getFullFunctionName for explicit implementations, but here Parent is typed as
		/// CodeClass and the plain-name returns keep any escape character.
		/// </summary>
		private static string getFullPropertyName(CodeProperty codeProperty)
		{
			string name = codeProperty.Name;
			int index = name.LastIndexOf('.');

			// only explicit interface implementations are fully qualified
			if (name.IndexOf('.') == -1)
				return name;

			CodeClass type = codeProperty.Parent;
			if (type == null)
				return name;

			string interfaceName = name.Substring(0, index);
			string operationName = name.Substring(index + 1);

			CodeInterfacesVisitor visitor = new CodeInterfacesVisitor();
			visitor.VisitCodeClass(type);
			ICollection codeInterfaces = visitor.CodeInterfaces;
			foreach (CodeInterface codeIface in codeInterfaces)
			{
				if (interfaceName != codeIface.Name && interfaceName != codeIface.FullName)
					continue;

				if (codeIface.Language == "{B5E9BD32-6D3E-4B5D-925E-8A43B79820B4}")
				{
					// C++/CLI support
					return codeIface.Name + '#' + operationName;
				}
				string ifaceName = getFullNameForMember((CodeElement)codeIface).Replace('.', '#');
				return ifaceName + '#' + operationName;
			}

			throw new ApplicationException("Couldn't find interface '" + interfaceName + "' that implements '" + name + "'");
		}

		/// <summary>
		/// Builds an indexer's parameter list from the setter if there is one, otherwise from the
		/// getter. It returns "" for the language the inline comment marks VB, for a property with
		/// neither accessor, and after any exception, which is only traced.
		/// </summary>
		private static string getPropertyParameters(CodeProperty codeProperty)
		{
			if (codeProperty.Language == "{B5E9BD33-6D3E-4B5D-925E-8A43B79820B4}") // VB Parameters specified with Get or Set
				return "";

			try
			{
				CodeFunction setCodeFunction = codeProperty.Setter;
				if (setCodeFunction != null)
					return getParameters(setCodeFunction, null);

				CodeFunction getCodeFunction = codeProperty.Getter;
				if (getCodeFunction != null)
					return getParameters(getCodeFunction, null);
			}
			catch (Exception ex)
			{
				// if you cannot determine the parameters, exclude them
				Trace.WriteLine(ex);
			}
			return "";
		}

		/// <summary>
		/// Builds lists in the form "(T1,T2@)". Code-model collections are 1-based, hence Item(i +
		/// 1). A method with no parameters gives "" rather than "()". Example: (int a, ref string
		/// b) becomes "(System.Int32,System.String@)".
		/// </summary>
		private static string getParameters(CodeFunction codeFunction, GenericParameterAliases genericParameterAliases)
		{
			string parameters = "";
			for (int i = 0; i < codeFunction.Parameters.Count; i++)
			{
				CodeParameter parameter = (CodeParameter) codeFunction.Parameters.Item(i + 1);
				if (parameters.Length == 0)
					parameters += "(";
				else
					parameters += ",";

				// The aliases turn generic parameter names into placeholders, so a parameter of
				// method type T is written "``0".
				string parameterTypeFullName = getFullName(parameter.Type, parameter.Language, genericParameterAliases);

				parameters += parameterTypeFullName;

				if (isRefOrOut(parameter))
					parameters += "@";
			}
			if (parameters.Length != 0)
				parameters += ")";
			return parameters;
		}

		private static bool isConversionOperatorSpecialName(string name)
		{
			switch (name)
			{
				case "op_Explicit":
				case "op_Implicit":
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Conversion operators take one parameter, so they go through the unary mapping, which
		/// recognises "explicit" and "implicit". Operators with any other parameter count throw.
		/// </summary>
		private static string getOperatorSpecialName(CodeFunction codeFunction)
		{
			// unary operators have one parameter
			switch (codeFunction.Parameters.Count)
			{
				case 1:
					return getUnaryOperatorSpecialName(codeFunction.Name);
				case 2: // binary operators have two parameters
					return getBinaryOperatorSpecialName(codeFunction.Name);
				default:
					throw new ApplicationException("Only Unary and Binary operators supported");
			}
		}

		/// <summary>
		/// Suffix tests run in order, so "--" and "++" have to be checked before "-" and "+";
		/// otherwise "operator --" would map to op_UnaryNegation. The conversion prefixes are tried
		/// only after every symbol suffix has failed.
		/// </summary>
		private static string getUnaryOperatorSpecialName(string name)
		{
			if (name.EndsWith("--"))
				return "op_Decrement";
			if (name.EndsWith("++"))
				return "op_Increment";
			if (name.EndsWith("-"))
				return "op_UnaryNegation";
			if (name.EndsWith("+"))
				return "op_UnaryPlus";
			if (name.EndsWith("!"))
				return "op_LogicalNot";
			if (name.EndsWith("&"))
				return "op_AddressOf";
			if (name.EndsWith("~"))
				return "op_OnesComplement";
			if (name.EndsWith("*"))
				return "op_PointerDereference";

			if (name.StartsWith("explicit"))
				return "op_Explicit";
			if (name.StartsWith("implicit"))
				return "op_Implicit";
		
			throw new ApplicationException("Unknown Unary operator '" + name + "'");
		}

		private static string getBinaryOperatorSpecialName(string name)
		{
			// two characters operators must be tested first
			if (name.EndsWith("<<="))
				return "op_LeftShiftAssignment";
			if (name.EndsWith(">>="))
				return "op_RightShiftAssignment";
			if (name.EndsWith("->*"))
				return "op_PointerToMemberSelection";
			if (name.EndsWith("&&"))
				return "op_LogicalAnd";
			if (name.EndsWith("||"))
				return "op_LogicalOr";
			if (name.EndsWith("<<"))
				return "op_LeftShift";
			if (name.EndsWith(">>"))
				return "op_RightShift";
			if (name.EndsWith("!="))
				return "op_Inequality";
			if (name.EndsWith("=="))
				return "op_Equality";
			if (name.EndsWith("<="))
				return "op_LessThanOrEqual";
			if (name.EndsWith(">="))
				return "op_GreaterThanOrEqual";
			if (name.EndsWith("->"))
				return "op_MemberSelection";
			if (name.EndsWith("*="))
				return "op_MultiplicationAssignment";
			if (name.EndsWith("-="))
				return "op_SubtractionAssignment";
			if (name.EndsWith("^="))
				return "op_ExclusiveOrAssignment";
			if (name.EndsWith("%="))
				return "op_ModulousAssignment";
			if (name.EndsWith("+="))
				return "op_AdditionAssignment";
			if (name.EndsWith("&="))
				return "op_BitwiseAndAssignment";
			if (name.EndsWith("|="))
				return "op_BitwiseOrAssignment";
			if (name.EndsWith("/="))
				return "op_DivisionAssignment";

			// one character operators must be tested after two characters operators
			if (name.EndsWith("+"))
				return "op_Addition";
			if (name.EndsWith("-"))
				return "op_Subtraction";
			if (name.EndsWith("*"))
				return "op_Multiply";
			if (name.EndsWith("/"))
				return "op_Division";
			if (name.EndsWith("%"))
				return "op_Modulus";
			if (name.EndsWith("^"))
				return "op_ExclusiveOr";
			if (name.EndsWith("&"))
				return "op_BitwiseAnd";
			if (name.EndsWith("|"))
				return "op_BitwiseOr";
			// A bare "=" is reached only after every compound form ending in "=" has failed, so
			// "+=" and "==" never map to op_Assign.
			if (name.EndsWith("="))
				return "op_Assign";
			if (name.EndsWith(","))
				return "op_Comma";
			// ">" and "<" come last because ">>", ">=", "->", "<<" and "<=" all end with them.
			if (name.EndsWith(">"))
				return "op_GreaterThan";
			if (name.EndsWith("<"))
				return "op_LessThan";
			
			throw new ApplicationException("Unknown Binary operator '" + name + "'");
		}

		/// <summary>
		/// Recursive. Functions, properties, variables and events take their parent's full name
		/// plus '.' and their own part. Types take an enclosing element's full name, or a root
		/// namespace when the parent is not a CodeElement. Namespaces use their FullName. Example:
		/// Run(int) in class C in namespace N gives "N.C.Run(System.Int32)".
		/// </summary>
		private static string getFullNameForMember(CodeElement codeElement)
		{
			CodeFunction codeFunction = codeElement as CodeFunction;
			if (codeFunction != null)
			{
				return getFullNameForMember((CodeElement)codeFunction.Parent) + '.' + getFunctionName(codeFunction);
			}

			CodeProperty codeProperty = codeElement as CodeProperty;
			if (codeProperty != null)
			{
				string propertyName = getFullPropertyName(codeProperty);
				// For the language GUID labelled C#, an indexer reports the name "this"; the
				// documentation ID uses "Item" instead.
				if (codeProperty.Language == "{B5E9BD34-6D3E-4B5D-925E-8A43B79820B4}" && propertyName == "this")
					propertyName = "Item";
				return getFullNameForMember((CodeElement)codeProperty.Parent) + '.' + propertyName + getPropertyParameters(codeProperty);
			}

			CodeVariable codeVariable = codeElement as CodeVariable;
			if (codeVariable != null)
			{
				return getFullNameForMember((CodeElement)codeVariable.Parent) + '.' + codeVariable.Name;
			}

			CodeType codeType = codeElement as CodeType;
			if (codeType != null)
			{
				// Turns generic syntax into backtick arity, e.g. "Pair<K,V>" becomes "Pair`2".
				string className = getGenericName(codeType);
				CodeElement declaringClass = codeType.Parent as CodeElement;
				if (declaringClass == null)  // type is not nested
				{
					// findRootNamespace returns a value only for one language; for the others it
					// returns null and the bare class name is used.
					string rootNamespace = findRootNamespace(codeElement.ProjectItem.ContainingProject);
					if (rootNamespace != null && rootNamespace != "")
						return rootNamespace + "." + className;

					return className;
				}

				string fullName = getFullNameForMember(declaringClass);
				// getFullNameForMember returns null for a namespace-kind element that is not a
				// CodeNamespace; the class name alone is then kept.
				if (fullName == null)
					return className;

				return fullName + '.' + className;
			}

			if (codeElement.Kind == vsCMElement.vsCMElementNamespace)  // namespace
			{
				CodeNamespace namespaceCodeObject = codeElement as CodeNamespace;
				// Only an actual CodeNamespace gets a name. The null returned otherwise is handled
				// by the type branch above.
				if (namespaceCodeObject != null)
				{
					return getFullNameForNamespace(codeElement);
				}
				return null;
			}
			
			// events are not supported on VS2003, so we must execute this code using reflection
			if (codeElement.Kind == vsCMElement.vsCMElementEvent)
			{
				// When the DTE reports a version below 8.0, the event is named from its own
				// FullName by the namespace helper instead of from its parent.
				if (new Version(((_DTE)codeElement.DTE).Version) < new Version(8, 0))
					return getFullNameForNamespace(codeElement);
			
				// C# event declaration
				Type eventType = Type.GetType("EnvDTE80.CodeEvent, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
				PropertyInfo parentProperty = eventType.GetProperty("Parent");
				object codeTypeParent = parentProperty.GetValue(codeElement, null);

				return getFullNameForMember((CodeElement)codeTypeParent) + '.' + codeElement.Name;
			}

			throw new ArgumentException("Unknown CodeElement Kind " + codeElement.Kind);
		}

		private static string findRootNamespace(Project project)
		{
			// Only the language GUID labelled VB.NET in getNamespaceSeparator reads the project's
			// "RootNamespace" property; all other languages give null.
			if (project.CodeModel.Language == "{B5E9BD33-6D3E-4B5D-925E-8A43B79820B4}")
			{
				// is there a root namespace for project
				return (string) project.Properties.Item("RootNamespace").Value;
			}
			return null;
		}

		private static string getFunctionName(CodeFunction codeFunction)
		{
			// Starts from the possibly interface-qualified name, then replaces it for constructors
			// ("#ctor", or "#cctor" when IsShared), destructors ("Finalize") and operators (an op_
			// name). The method's generic arity and its parameter list are added last. Example:
			// Map<K,V>(K key) becomes "Map``2(``0)".
			string functionName = getFullFunctionName(codeFunction);

			if (codeFunction.FunctionKind == vsCMFunction.vsCMFunctionConstructor)
			{
				if (codeFunction.IsShared)
					functionName = "#cctor";
				else
					functionName = "#ctor";
			}
			else if (codeFunction.FunctionKind == vsCMFunction.vsCMFunctionDestructor)
			{
				functionName = "Finalize";
			}
			else if (codeFunction.FunctionKind == vsCMFunction.vsCMFunctionOperator)
			{
				functionName = getOperatorSpecialName(codeFunction);
			}

			// Create returns null for languages other than its two, so no arity suffix is added
			// and parameter type names are not substituted.
			GenericParameterAliases genericParameterAliases = GenericParameterAliases.Create(codeFunction);
			if (genericParameterAliases != null)
			{
				if (genericParameterAliases.GenericParameterCount > 0)
				{
					functionName += "``" + genericParameterAliases.GenericParameterCount;
				}
			}

			string parameters = getParameters(codeFunction, genericParameterAliases);
			return functionName + parameters;
		}

		private static string getFullNameForNamespace(CodeElement codeNamespace)
		{
			string nsFullName = codeNamespace.FullName;
			string separator = getNamespaceSeparator(codeNamespace.Language);
			// For the "::" languages, "A::B" becomes "A.B" so the result uses the documentation ID
			// separator.
			if (separator != ".")
				nsFullName = nsFullName.Replace(separator, ".");

			// VB.NET uses [] to escape so remove those (CLS naming conventions cover this)
			if (codeNamespace.Language == "{B5E9BD33-6D3E-4B5D-925E-8A43B79820B4}")
			{
				nsFullName = nsFullName.Replace("[", "").Replace("]", "");
			}
			return nsFullName;
		}

		private static string getGenericName(CodeType codeType)
		{
			string shortName = getClassNameWithGenericParams(codeType);
			switch (codeType.Language)
			{
				case "{B5E9BD34-6D3E-4B5D-925E-8A43B79820B4}":
					return reduceCSharpGenericName(shortName);
				case "{B5E9BD33-6D3E-4B5D-925E-8A43B79820B4}":
					return reduceVBGenericName(shortName);
				default:
					return shortName;
			}
		}

		/// <summary>
		/// Keeps the text after the last separator, e.g. "N.Outer.Inner&lt;T&gt;" gives
		/// "Inner&lt;T&gt;". VB bracket escapes are then removed.
		/// </summary>
		private static string getClassNameWithGenericParams(CodeType codeType)
		{
			string qualifiedName = codeType.FullName;
			string separator = getNamespaceSeparator(codeType.Language);

			// isolate class name (chop off any namespaces)
			string className;
			int lastIndexOfSeparator = qualifiedName.LastIndexOf(separator);
			if (lastIndexOfSeparator == -1)
			{
				className = qualifiedName;
			}
			else
			{
				className = qualifiedName.Substring(lastIndexOfSeparator + separator.Length);
			}

			// VB.NET, use [] to escape so remove those first (CLS naming conventions handle this)
			if (codeType.Language == "{B5E9BD33-6D3E-4B5D-925E-8A43B79820B4}")
			{
				className = className.Replace("[", "").Replace("]", "");
			}
			return className;
		}

		/// <summary>
		/// An unrecognised language GUID throws, and the exception propagates out of whichever
		/// name-building or lookup path called this.
		/// </summary>
		private static string getNamespaceSeparator(string language)
		{
			switch (language)
			{
				case "{B5E9BD32-6D3E-4B5D-925E-8A43B79820B4}": // C++/CLI native
				case "{B5E9BD36-6D3E-4B5D-925E-8A43B79820B4}": // C++/CLI managed
					return "::";
				case "{B5E9BD34-6D3E-4B5D-925E-8A43B79820B4}": // C#
				case "{B5E9BD33-6D3E-4B5D-925E-8A43B79820B4}": // VB.NET
				case "{E6FDF8BF-F3D1-11D4-8576-0002A516ECE8}": // IDL
					return ".";
				default:
					throw new ApplicationException("Unknown language '" + language + "'");
			} 
		}

		/// <summary>
		/// Replaces the trailing argument list with a backtick and the number of comma-separated
		/// pieces after the last '&lt;', e.g. "Dictionary&lt;K,V&gt;" gives "Dictionary`2". A name
		/// without '&lt;' is returned unchanged.
		/// </summary>
		private static string reduceCSharpGenericName(string fullName)
		{
			if (fullName.EndsWith(">"))
			{
				int lastIndexOfLessThan = fullName.LastIndexOf("<");
				if (lastIndexOfLessThan == -1)
				{
					return fullName;
				}
				string generics = fullName.Substring(lastIndexOfLessThan + 1, fullName.Length - lastIndexOfLessThan - 2);
				string[] genericTypeNames = generics.Split(",".ToCharArray());
				fullName = fullName.Substring(0, lastIndexOfLessThan);
				fullName += "`" + genericTypeNames.Length;
			}
			return fullName;
		}

		/// <summary>
		/// VB form: "Pair(Of T, U)" yields the pieces "Of T" and " U", whose count of 2 gives
		/// "Pair`2". Only the count is used, so the "Of " text does no harm.
		/// </summary>
		private static string reduceVBGenericName(string fullName)
		{
			if (fullName.EndsWith(")"))
			{
				int lastIndexOfLeftParen = fullName.LastIndexOf("(");
				if (lastIndexOfLeftParen == -1)
				{
					return fullName;
				}
				string generics = fullName.Substring(lastIndexOfLeftParen + 1, fullName.Length - lastIndexOfLeftParen - 2);
				string[] genericTypeNames = generics.Split(",".ToCharArray());
				fullName = fullName.Substring(0, lastIndexOfLeftParen);
				fullName += "`" + genericTypeNames.Length;
			}
			return fullName;
		}

		/// <summary>
		/// Walks from the outer type reference inward through ElementType, prepending a qualifier
		/// at each level: '*' for a pointer and brackets for an array. Example: an array of int
		/// pointers first adds "[]", then the pointer makes it "*[]", and the innermost type gives
		/// "System.Int32*[]".
		/// </summary>
		private static string getFullName(CodeTypeRef codeTypeRef, string language, GenericParameterAliases genericParameterAliases)
		{
			string qualifier = "";
			while (true)
			{
				CodeTypeRef codeTypeRefElementType = null;
				try
				{
					// an exception is thrown for some types, such as IntPtr types
					codeTypeRefElementType = codeTypeRef.ElementType;
				}
				catch (COMException)
				{
					// fails for when TypeRef can't be cast to CodeType
					break;
				}

				if (codeTypeRefElementType == null)
				{
					// For the C++/CLI native GUID, the name is parsed from the signature text
					// rather than taken from the code model's name.
					if (language == "{B5E9BD32-6D3E-4B5D-925E-8A43B79820B4}")
					{
						// C++/CLI support
						return getFullNameFromMCppSignature(codeTypeRef.AsFullName, qualifier);
					}
					return getTypeFullName(codeTypeRef, genericParameterAliases) + qualifier;
				}

				if (codeTypeRef.TypeKind == vsCMTypeRef.vsCMTypeRefPointer)
				{
					qualifier = '*' + qualifier;
				}
				else if (codeTypeRef.TypeKind == vsCMTypeRef.vsCMTypeRefArray)
				{
					// Single-dimension arrays keep "[]". For rank 2, the loop below gives
					// "[0:,0:]", or "[,]" for the C++/CLI native language.
					int rank = getArrayRank(codeTypeRef, codeTypeRefElementType);

					string asterisks = "";
					if (rank > 1)
					{
						for (int i=0; i < rank; i++)
						{
							if (i > 0)
							{
								asterisks += ",";
							}

							if (language != "{B5E9BD32-6D3E-4B5D-925E-8A43B79820B4}")
							{
								// '0' + ":" concatenates a char and a string, giving "0:" (the
								// lower bound in the documentation ID array form), not a numeric
								// sum.
								asterisks += '0' + ":";
							}
						}
					}
					qualifier = '[' + asterisks + ']' + qualifier;
				}
				codeTypeRef = codeTypeRefElementType;
			}

			if (language == "{B5E9BD32-6D3E-4B5D-925E-8A43B79820B4}")
			{
				// C++/CLI support
				return getFullNameFromMCppSignature(codeTypeRef.AsFullName, qualifier);
			}

			string typeName = getTypeFullName(codeTypeRef, genericParameterAliases);
			typeName += qualifier;
			
			return typeName;
		}

		private static string getTypeFullName(CodeTypeRef codeTypeRef, GenericParameterAliases genericParameterAliases)
		{
			// The empty name maps to System.Void and "dynamic" to System.Object before aliasing.
			// Then tuples are rewritten, '<' and '>' become braces and spaces are dropped.
			// Example: "System.Collections.Generic.List<T>" with method parameter T gives
			// "System.Collections.Generic.List{``0}".
			string typeFullName = codeTypeRef.AsFullName;
			switch (typeFullName)
			{
				case "":
					typeFullName = "System.Void";
					break;
				case "dynamic":
					typeFullName = "System.Object";
					break;
			}
			if (genericParameterAliases != null)
				typeFullName = genericParameterAliases.SubstituteAliases(typeFullName);
			tryFixValueTuple(ref typeFullName);

			typeFullName = typeFullName.Replace('<', '{');
			typeFullName = typeFullName.Replace('>', '}');
			typeFullName = typeFullName.Replace(" ", "");
			return typeFullName;
		}

		private static void tryFixValueTuple(ref string typeFullName)
		{
			// The first pass drops tuple element names. Traced on "(System.Int32 a, System.String
			// b)", the pass gives "(System.Int32, System.String)"; the next three passes turn that
			// into "System.ValueTuple{System.Int32,System.String}".
			typeFullName = Regex.Replace(typeFullName, @"([^,) ]+|[)])[ ][^,) ]+([,)])", "$1$2");
			typeFullName = Regex.Replace(typeFullName, "[(]", "System.ValueTuple{");
			typeFullName = Regex.Replace(typeFullName, "[)]", "}");
			typeFullName = Regex.Replace(typeFullName, "(, )", ",");
		}

		/// <summary>
		/// Uses the primitive mapping when the signature starts with a primitive keyword, otherwise
		/// the first space-delimited token with "::" turned into ".". Each '&amp;' or '*' in the
		/// signature is then appended, except those after " __gc ". Example: "int*" gives
		/// "System.Int32*", and "System::String __gc *" gives "System.String".
		/// </summary>
		private static string getFullNameFromMCppSignature(string fullName, string postfix)
		{
			string qualifiedName = getPrimativeTypeName(fullName);
			if (qualifiedName == null)
			{
				qualifiedName = fullName.Split(' ')[0];
				qualifiedName = qualifiedName.Replace("::", ".");
			}

			// can't use RegEx.Replace in a single pass as the patterns must be ordered
			string parameters = Regex.Replace(fullName, @" __gc [&*]", "");
			parameters = Regex.Replace(parameters, @"[^&*]", "");

			return qualifiedName + parameters + postfix;
		}

		/// <summary>
		/// Gets the qualified name of the primative type that this name represents.
		/// </summary>
		/// <returns>The qualified name of the primative type that this name represents, or null if not primative type.</returns>
		private static string getPrimativeTypeName(string fullName)
		{
			// Matches a leading run of keywords separated by single spaces, e.g. "unsigned int*"
			// gives "unsigned int". A run that has no case below, such as "unsigned" alone,
			// throws.
			Match primativeMatches = Regex.Match(fullName, @"^([ ]?(unsigned|bool|char|wchar_t|double|short|int|long|__int64|float|void))+");
			if (!primativeMatches.Success)
				return null;
			string typeName = primativeMatches.Value;

			switch (typeName)
			{
				// boolean type
				case "bool":
					return "System.Boolean";

				// signed types
				case "unsigned char":
					return "System.Byte";
				case "wchar_t":
					return "System.Char";
				case "double":
					return "System.Double";
				case "short":
					return "System.Int16";
				case "int":
				case "long":
					return "System.Int32";
				case "__int64":
				case "long long":
					return "System.Int64";
				case "char":
					return "System.SByte";
				case "float":
					return "System.Single";

				// unsigned types
				case "unsigned short":
					return "System.UInt16";
				case "unsigned int":
				case "unsigned long":
					return "System.UInt32";
				case "unsigned __int64":
				case "unsigned long long":
					return "System.UInt64";

				case "void":
					return "System.Void";
				default:
					throw new Exception("Unknown primative type: " + typeName);
			}
		}

		/// <summary>
		/// Reads the parameter's source text between its start and end points and tests it by
		/// language. For the C++/CLI native GUID that means an Out attribute or any '&amp;'; for
		/// the VB GUID, a leading "ByRef " or "&lt;Out&gt; ByRef "; for the C# GUID, a whole-word
		/// ref or out followed by whitespace. Any other language gives false.
		/// </summary>
		private static bool isRefOrOut(CodeParameter codeParameter)
		{
			string paramString = codeParameter.StartPoint.CreateEditPoint().GetText(codeParameter.EndPoint);
			switch (codeParameter.Language)
			{
				case "{B5E9BD32-6D3E-4B5D-925E-8A43B79820B4}":
					// C++/CLI support
					if (paramString.IndexOf("::Out]") != -1)
						return true;
					break;

				case "{B5E9BD33-6D3E-4B5D-925E-8A43B79820B4}":
					if (paramString.StartsWith("ByRef "))
						return true;
					break;

				case "{B5E9BD34-6D3E-4B5D-925E-8A43B79820B4}":
					if (Regex.Match(paramString, @"\b(ref|out)\s+").Success)
						return true;
					break;
				default:
					return false;
			}

			if (codeParameter.Language == "{B5E9BD32-6D3E-4B5D-925E-8A43B79820B4}")
			{
				if (paramString.IndexOf("[Out]") != -1)
					return true;

				if (paramString.IndexOf("&") != -1)
					return true;
				return false;
			}
			if (codeParameter.Language == "{B5E9BD33-6D3E-4B5D-925E-8A43B79820B4}")
			{
				if (paramString.StartsWith("ByRef "))
					return true;

				if (paramString.StartsWith("<Out> ByRef "))
					return true;

				return false;
			}
			if (codeParameter.Language == "{B5E9BD34-6D3E-4B5D-925E-8A43B79820B4}")
			{
				if (Regex.Match(paramString, @"\b(ref|out)\s+").Success)
					return true;

				return false;
			}

			return false;
		}

		private static bool isPointer(CodeTypeRef codeTypeRef, CodeTypeRef elementType)
		{
			string codeTypeRefString = codeTypeRef.AsString.Trim();
			string elementTypeString = elementType.AsString.Trim();
			
			string extra = codeTypeRefString.Substring(elementTypeString.Length);
			return extra.IndexOf('*') != -1;
		}

		/// <summary>
		/// Uses Rank when the code model supplies it. When reading Rank throws, the rank is found
		/// by counting commas in the text the array adds to its element type: "int[,]" against
		/// "int" leaves "[,]", one comma, so rank 2.
		/// </summary>
		private static int getArrayRank(CodeTypeRef codeTypeRef, CodeTypeRef elementType)
		{
			int rank;
			try
			{
				rank = codeTypeRef.Rank;
			}
			catch
			{
				// C++ implementation throws an exception for type refs
				rank = 1;

				string codeTypeRefString = codeTypeRef.AsString.Trim();
				string elementTypeString = elementType.AsString.Trim();

				string extra = codeTypeRefString.Substring(elementTypeString.Length);
				foreach (char c in extra)
				{
					if (c == ',')
						rank++;
				}
			}
			return rank;
		}

		#region FindCodeElement methods

		public static CodeElement FindCodeElement(DTE dte, string cref)
		{
			// Defaults to matching parameter lists exactly.
			return FindCodeElement(dte, cref, true);
		}

		public static CodeElement FindCodeElement(DTE dte, string cref, bool matchParameters)
		{
			// Projects are searched in solution order and the first hit wins. Any exception from
			// one project is traced, and the search moves on to the next project.
			Project[] projects = ProjectUtils.FindProjectsInSolution(dte.Solution);
			foreach (Project project in projects)
			{
				try
				{
					CodeElement codeElement = FindCodeElement(project, cref, matchParameters);
					if (codeElement != null)
						return codeElement;
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex);
				}
			}
			return null;
		}

		public static Project[] FindProjects(DTE dte, string cref)
		{
			ArrayList projectList = new ArrayList();
			Project[] projects = ProjectUtils.FindProjectsInSolution(dte.Solution);
			// Unlike the search above, this collects every project where the cref resolves, and it
			// catches only COMException, so other failures propagate.
			foreach (Project project in projects)
			{
				try
				{
					CodeElement codeElement = FindCodeElement(project, cref, true);
					if (codeElement != null)
						projectList.Add(project);
				}
				catch (COMException ex)
				{
					Trace.WriteLine(ex);
				}
			}
			return (Project[]) projectList.ToArray(typeof(Project));
		}

		/// <summary>
		/// Find the CodeElement with the specified member name.
		/// </summary>
		/// <param name="project">Project to search in.</param>
		/// <param name="cref">Member to search for.</param>
		/// <returns>The CodeElement with the specified member name, or null.</returns>
		public static CodeElement FindCodeElement(Project project, string cref)
		{
			return FindCodeElement(project, cref, true);
		}

		public static CodeElement FindCodeElement(Project project, string cref, bool matchParameters)
		{
			// A project whose CodeModel cannot be read yields null instead of throwing.
			CodeModel codeModel = findCodeModel(project);
			if (codeModel == null)
				return null;

			CodeElement codeElement = findCodeElement(codeModel, cref, matchParameters);
			if (codeElement == null)
				return null;
			return codeElement;
		}

		private static CodeModel findCodeModel(Project project)
		{
			try
			{
				return project.CodeModel;
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception.Message);
				return null;
			}
		}

		private static CodeElement findCodeElement(CodeModel codeModel, string cref, bool matchParameters)
		{
			// The cref is split into a type code letter, a type name and a member name. Letters
			// not handled below give null.
			XmlName xmlName = XmlDocumentationUtilities.ParseXmlName(cref);
			switch (xmlName.TypeCode)
			{
				case 'T':
					return findTypeCodeElement(codeModel, xmlName.TypeName);
				case 'N':
					// ignore the N: prefix for namespaces
					return findNamespaceCodeElement(codeModel, cref.Substring(2));
				case 'F':
					return findFieldCodeElement(codeModel, xmlName.TypeName, xmlName.MemberName);
				case 'P':
					// Properties and methods are matched on the whole cref, including parameter
					// lists; fields and events only by member name.
					return findPropertyCodeElement(codeModel, xmlName.TypeName, cref);
				case 'E':
					return findEventCodeElement(codeModel, xmlName.TypeName, xmlName.MemberName);
				case 'M':
					return findMethodCodeElement(codeModel, xmlName.TypeName, cref, matchParameters);
			}
			return null;
		}

		private static CodeElement findTypeCodeElement(CodeModel codeModel, string typeName)
		{
			return (CodeElement) findCodeTypeFromFullName(codeModel, typeName);
		}

		private static CodeElement findFieldCodeElement(CodeModel codeModel, string typeName, string memberName)
		{
			
			CodeType codeType = findCodeTypeFromFullName(codeModel, typeName);
			if (codeType == null)
				return null;

			CodeElement member = codeType.Members.Item(memberName);
			if (member.Kind != vsCMElement.vsCMElementVariable && member.Kind != vsCMElement.vsCMElementEvent)
				return null;

			return member;
		}

		private static CodeElement findPropertyCodeElement(CodeModel codeModel, string typeName, string cref)
		{
			CodeType codeType = findCodeTypeFromFullName(codeModel, typeName);
			if (codeType == null)
				return null;

			foreach (CodeElement codeElement in codeType.Members)
			{
				if (codeElement.Kind != vsCMElement.vsCMElementProperty)
					continue;

				// The ID is rebuilt for each property and compared by exact string equality, so
				// overloaded indexers are told apart by their parameter lists.
				string xmlDocName = GetNameForMember(codeElement);
				if (cref == xmlDocName)
				{
					return codeElement;
				}
			}

			return null;
		}

		private static CodeElement findEventCodeElement(CodeModel codeModel, string typeName, string memberName)
		{
			CodeType codeType = findCodeTypeFromFullName(codeModel, typeName);
			if (codeType == null)
				return null;

			CodeElement member = codeType.Members.Item(memberName);
			if (member.Kind != vsCMElement.vsCMElementEvent)
				return null;

			return member;
		}

		private static CodeElement findMethodCodeElement(CodeModel codeModel, string typeName, string cref, bool matchParameters)
		{
			CodeType codeType = findCodeTypeFromFullName(codeModel, typeName);
			if (codeType == null)
				return null;

			foreach (CodeElement codeElement in codeType.Members)
			{
				if (codeElement.Kind != vsCMElement.vsCMElementFunction)
					continue;

				string xmlDocName = GetNameForMember(codeElement);
				// With matchParameters false, the candidate's parameter list is dropped before
				// comparison, so "M:N.C.Run" matches "M:N.C.Run(System.Int32)". The first overload
				// in member order wins.
				if (!matchParameters)
				{
					xmlDocName = excludeParameters(xmlDocName);
				}

				if (cref == xmlDocName)
				{
					return codeElement;
				}
			}
			return null;
		}

		private static string excludeParameters(string cref)
		{
			XmlName xmlName = XmlDocumentationUtilities.ParseXmlName(cref);
			// Rebuilds the name with the parameter slot set to null, keeping the type code, type
			// name, member name and return type.
			xmlName = new XmlName(xmlName.TypeCode, xmlName.TypeName, xmlName.MemberName, null, xmlName.ReturnType);
			return XmlDocumentationUtilities.BuildXmlName(xmlName);
		}
		
		// e.g. System.String
		private static CodeType findCodeTypeFromFullName(CodeModel codeModel, string fullName)
		{
			return findCodeElementFromFullName(codeModel, fullName) as CodeType;
		}

		// e.g. System
		private static CodeElement findNamespaceCodeElement(CodeModel codeModel, string ns)
		{
			CodeElement codeNamespace = findCodeElementFromFullName(codeModel, ns);
			if (codeNamespace != null && codeNamespace.Kind == vsCMElement.vsCMElementNamespace)
				return codeNamespace;
			return null;
		}

		private static CodeElement findCodeElementFromFullName(CodeModel codeModel, string fullName)
		{
			// The root namespace is removed before the split, since the code model's namespace
			// tree does not contain it.
			fullName = trimRootNamespace(codeModel, fullName);

			// Segments are compared with getElementName, so a generic type has to appear in its
			// backtick form, e.g. "N.Box`1".
			string[] types = fullName.Split(".".ToCharArray());

			CodeElements candidateCodeElements = codeModel.CodeElements;
			CodeElement codeElement = null;
			foreach (string type in types)
			{
				codeElement = findCodeElement(candidateCodeElements, type);
				if (codeElement == null)
					return null;

				// Namespaces, classes, structs and interfaces supply the members searched for the
				// next segment; each step narrows the search to one container.
				CodeNamespace codeNamespace = codeElement as CodeNamespace;
				if (codeNamespace != null)
				{
					candidateCodeElements = codeNamespace.Members;
				}
				else
				{
					CodeClass codeClass = codeElement as CodeClass;
					if (codeClass != null)
					{
						candidateCodeElements = codeClass.Members;
					}
					else if (codeElement is CodeStruct)
					{
						candidateCodeElements = ((CodeStruct)codeElement).Members;
					}
					else if (codeElement is CodeInterface)
					{
						candidateCodeElements = ((CodeInterface)codeElement).Members;
					}
					else
					{
						// Any other element ends the walk. A further segment after it has no
						// candidates to search.
						candidateCodeElements = null;
					}
				}
			}
			return codeElement;
		}

		private static string trimRootNamespace(CodeModel codeModel, string fullName)
		{
			// is there a root namespace for project
			string rootNamespace = findRootNamespace(codeModel.Parent);
			if (rootNamespace != null && rootNamespace != "")
			{
				// strip out root namespace
				string rootNamespaceWithDot = rootNamespace + ".";
				if (fullName.StartsWith(rootNamespaceWithDot))
				{
					fullName = fullName.Substring(rootNamespaceWithDot.Length);
				}
			}
			return fullName;
		}

		private static CodeElement findCodeElement(CodeElements codeElements, string name)
		{
			foreach (CodeElement codeElement in codeElements)
			{
				// only code types that reside in the project are considered
				if (codeElement.IsCodeType && codeElement.InfoLocation != vsCMInfoLocation.vsCMInfoLocationProject)
					continue;

				string codeElementName = getElementName(codeElement);
				if (codeElementName == name)
				{
					return codeElement;
				}
			}
			return null;
		}

		private static string getElementName(CodeElement codeElement)
		{
			// Types are compared by their reduced generic name (e.g. "List`1"); other elements by
			// their plain Name.
			if (codeElement.IsCodeType)
			{
				CodeType codeType = (CodeType)codeElement;
				return getGenericName(codeType);
			}
			else
			{
				return codeElement.Name;
			}
		}
		#endregion

		/// <summary>
		/// Gathers the CodeInterface elements reachable from a class. An interface reached by two
		/// paths is added twice, and callers take the first match.
		/// </summary>
		private class CodeInterfacesVisitor
		{
			private ArrayList _codeInterfaces = new ArrayList();

			public ICollection CodeInterfaces
			{
				get 
				{
					return _codeInterfaces;
				}
			}

			public CodeElements VisitCodeElements(CodeElements codeElements)
			{
				foreach (CodeElement element in codeElements)
				{
					VisitCodeElement(element);
				}
				return codeElements;
			}

			public CodeElement VisitCodeElement(CodeElement codeElement)
			{
				CodeClass codeClass = codeElement as CodeClass;
				if (codeClass != null)
				{
					VisitCodeClass(codeClass);
				}

				CodeInterface codeInterface = codeElement as CodeInterface;
				if (codeInterface != null)
					VisitCodeInterface(codeInterface);

				return codeElement;
			}

			public CodeClass VisitCodeClass(CodeClass codeClass)
			{
				// Visiting Bases recurses into base classes, so interfaces implemented by any
				// ancestor are included too.
				VisitCodeElements(codeClass.ImplementedInterfaces);
				VisitCodeElements(codeClass.Bases);
				return codeClass;
			}

			public CodeInterface VisitCodeInterface(CodeInterface codeInterface)
			{
				_codeInterfaces.Add(codeInterface);
				VisitCodeElements(codeInterface.Bases);
				return codeInterface;
			}
		}

		/// <summary>
		/// Maps generic parameter names to ID placeholders: type parameters of the containing types
		/// become `0, `1 and so on, outermost type first, and method type parameters become ``0,
		/// ``1 and so on. The two counters are separate. The open and close fields hold the
		/// language's generic delimiters.
		/// </summary>
		private class GenericParameterAliases
		{
			private string open;
			private string close;

			private int genericParameterCount;
			private int genericTypeCount;

			private IDictionary genericTypeAliases;

			public int GenericParameterCount
			{
				get
				{
					return genericParameterCount;
				}
			}

			public string SubstituteAliases(string param)
			{
				// With no aliases, the input is returned unchanged.
				if (genericTypeAliases.Count == 0)
					return param;

				string newParam = "";

				// Each identifier run, dots and digits included, is looked up whole. "T" inside
				// "List<T>" becomes "``0", while "System.T" is left as is.
				MatchCollection sections = Regex.Matches(param, "([A-Za-z0-9_.]*)([^A-Za-z0-9_.]*)");
				foreach (Match section in sections)
				{
					string key = section.Groups[1].Value;
					string separator = section.Groups[2].Value;

					// The Hashtable indexer returns null for a missing key, so identifiers that
					// are not generic parameters are kept as they are.
					string value = (string) genericTypeAliases[key];
					if (value != null)
						key = value;

					newParam += key + separator;
				}
				return newParam;
			}

			public static GenericParameterAliases Create(CodeFunction codeFunction)
			{
				// Only the C# and VB GUIDs produce aliases; they differ in their delimiters, "<"
				// and ">" against "(Of " and ")".
				switch (codeFunction.Language)
				{
					case "{B5E9BD34-6D3E-4B5D-925E-8A43B79820B4}":
						return new GenericParameterAliases(codeFunction, "<", ">");
					case "{B5E9BD33-6D3E-4B5D-925E-8A43B79820B4}":
						return new GenericParameterAliases(codeFunction, "(Of ", ")");
					default:
						return null;
				}
			}

			private GenericParameterAliases(CodeFunction codeFunction, string open, string close)
			{
				genericTypeAliases = new Hashtable();

				this.open = open;
				this.close = close;

				// Method parameters are added before type parameters. Both go into one Hashtable,
				// whose Add throws on a name already present.
				addGenericParameterAliases(codeFunction);
				CodeType containingClass = (CodeType) codeFunction.Parent;
				// The containing type and its enclosing types supply the single-backtick aliases.
				addGenericTypeAliases(containingClass);
			}

			private void addGenericParameterAliases(CodeFunction codeFunction)
			{
				addGenericParameterAliases((CodeElement)codeFunction, "``", ref genericParameterCount);
			}

			private void addGenericTypeAliases(CodeType codeClass)
			{
				// Recursing to the outermost type first numbers outer parameters before inner
				// ones: Outer<A>.Inner<B> gives A as `0 and B as `1.
				CodeType parentCodeClass = codeClass.Parent as CodeType;
				if (parentCodeClass != null)
				{
					addGenericTypeAliases(parentCodeClass);
				}
				addGenericParameterAliases((CodeElement)codeClass, "`", ref genericTypeCount);
			}

			/// <summary>
			/// Reads the parameter list from the element's FullName, which must end with the close
			/// delimiter. It looks for "Name" plus the open delimiter at the start, or else for its
			/// last occurrence after a dot. Example: "N.C.Map&lt;K,V&gt;" with Name "Map" finds
			/// ".Map&lt;" at index 3, takes the substring "K,V", and maps K to ``0 and V to ``1.
			/// </summary>
			private void addGenericParameterAliases(CodeElement codeFunction, string aliasPrefix, ref int count)
			{
				// e.g. For IEnumerator<IDictionaryEnumerator> TransformEnumeratorCore<K,V>(IEnumerator<KeyValuePair<K, V>> enumerator),
				// codeFunction.FullName = Csla.Core.FieldManager.PropertyFilterFactoryDelegate.TransformEnumeratorCore<K,V>:System.Collections.Generic.IEnumerator<System.Collections.IDictionaryEnumerator>
				string fullName = codeFunction.FullName;
				string close = this.close; // ">", ")"

				if (!fullName.EndsWith(close))
					return; // this function isn't generic

				string prefix = codeFunction.Name + open; // "PropertyFilterFactoryDelegate<", "PropertyFilterFactoryDelegate(Of "
				int lastPrefix = 0;

				// A top-level element's FullName starts with its own name; a nested or namespaced
				// one needs the leading dot to avoid matching a longer name that ends the same
				// way.
				if (!fullName.StartsWith(prefix))
				{
					prefix = "." + prefix; // ".PropertyFilterFactoryDelegate<", ".PropertyFilterFactoryDelegate(Of "
					lastPrefix = fullName.LastIndexOf(prefix);
					if (lastPrefix == -1)
						return;
				}

				// strip away the open and closing delimiters from parameter list
				string parameters = fullName.Substring(lastPrefix + prefix.Length, fullName.Length - lastPrefix - prefix.Length - close.Length); // substring removes open '<' '(Of ' characters

				// build aliases
				string[] genericParameters = parameters.Split(",".ToCharArray());
				foreach (string genericParameter in genericParameters)
				{
					// remove any blank spaces (for VB.NET mostly)
					string genericParameterName = genericParameter.Trim();

					// count is passed by ref, so numbering continues across the nested types
					// handled by successive calls.
					string aliasParameterType = aliasPrefix + count;

					genericTypeAliases.Add(genericParameterName, aliasParameterType);
					count++;
				}
			}
		}
	}
}
