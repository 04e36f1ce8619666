/*
 * Builds and parses XML documentation IDs such as "M:Ns.Type.Method(System.Int32)" and maps them
 * back to Reflector code-model objects. A key is built either from a declaration or from an
 * identifier string. A declaration is split into declaring-type scope, type name, member and
 * parameter list by the helpers that Resolve later reuses when comparing. A string is split into
 * the same parts. Identifier joins the parts back together, and Text gives a short display name.
 * Resolve scans every module of every loaded assembly for the type, then for the member whose
 * rendered name and parameters equal the stored ones.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Reflector.CodeModel;

namespace Reflector.Application.UserInterface
{
	/// <summary>
	/// resolutionScope holds the namespace for a top-level type. For a nested type it holds the
	/// namespace and enclosing type names joined by dots.
	/// </summary>
	internal class DocumentationKey
	{
		/// <summary>
		/// Two-character prefix ("T:", "M:", "N:", ...) that selects the branch in Text, Identifier
		/// and Resolve.
		/// </summary>
		private string kind;
		private string resolutionScope = string.Empty;
		private string type;
		/// <summary>
		/// Stored with real dots (".ctor"). Identifier writes them as '#'.
		/// </summary>
		private string member;
		/// <summary>
		/// Stored with '&amp;' for by-ref parameters. Identifier writes '@'.
		/// </summary>
		private string parameters;
		private string identifier = string.Empty;

		private DocumentationKey()
		{
		}

		public DocumentationKey(object target)
		{
			// Stays "invalid" as the identifier. If the target matches none of the declaration
			// kinds, kind remains null and both Text and Identifier fall through to this value.
			identifier = "invalid";

			ITypeDeclaration typeDeclaration = target as ITypeDeclaration;
			if (typeDeclaration != null)
			{
				this.kind = "T:";
				this.SetTypeDeclaration(typeDeclaration);
			}

			IFieldDeclaration fieldDeclaration = target as IFieldDeclaration;
			if (fieldDeclaration != null)
			{
				this.kind = "F:";
				// The declaring type is resolved to its declaration so the scope and arity come
				// out as they are in the defining module.
				this.SetTypeDeclaration((fieldDeclaration.DeclaringType as ITypeReference).Resolve());
				this.member = fieldDeclaration.Name;
			}

			IMethodDeclaration methodDeclaration = target as IMethodDeclaration;
			if (methodDeclaration != null)
			{
				this.kind = "M:";
				this.SetTypeDeclaration((methodDeclaration.DeclaringType as ITypeReference).Resolve());
				this.member = this.GetMethodName(methodDeclaration);
				// Method parameters are rendered with the same helper Resolve uses, so a key built
				// here matches its own declaration.
				this.parameters = this.GetParameterDeclarationList(
					methodDeclaration.Parameters, methodDeclaration.CallingConvention,
					methodDeclaration.ReturnType, methodDeclaration.Name);
			}

			IPropertyDeclaration propertyDeclaration = target as IPropertyDeclaration;
			if (propertyDeclaration != null)
			{
				this.kind = "P:";
				this.SetTypeDeclaration((propertyDeclaration.DeclaringType as ITypeReference).Resolve());
				this.member = propertyDeclaration.Name;
				// The return type and name are null, so a property never gets a "~" suffix. An
				// indexer gets its parameter list, and a plain property gets an empty string.
				this.parameters = this.GetParameterDeclarationList(
					propertyDeclaration.Parameters,
					MethodCallingConvention.Default,
					null, null);
			}

			IEventDeclaration eventDeclaration = target as IEventDeclaration;
			if (eventDeclaration != null)
			{
				this.kind = "E:";
				this.SetTypeDeclaration((eventDeclaration.DeclaringType as ITypeReference).Resolve());
				this.member = eventDeclaration.Name;
			}
		}

		/// <summary>
		/// Parses the string from left to right. Trace for "M:Ns.Outer.Run(System.Int32@)": kind
		/// becomes "M:", parameters "(System.Int32&amp;)", member "Run", type "Outer",
		/// resolutionScope "Ns".
		/// </summary>
		public DocumentationKey(string identifier)
		{
			this.resolutionScope = string.Empty;
			this.type = string.Empty;
			this.member = string.Empty;
			this.parameters = string.Empty;
			this.kind = "T:";

			string scopeKeyword = identifier;

			// A string without a "X:" prefix is treated as a type key.
			if (scopeKeyword.Length >= 2)
			{
				if (scopeKeyword[1] == ':')
				{
					this.kind = scopeKeyword.Substring(0, 2);
					scopeKeyword = scopeKeyword.Substring(2);
				}
			}

			// Only member keys have a parenthesized parameter list. Type keys carry their arity
			// after a backtick instead.
			if (this.kind != "T:")
			{
				int length = scopeKeyword.IndexOf('(');
				if (length != -1)
				{
					this.parameters = scopeKeyword.Substring(length).Replace('@', '&');
					scopeKeyword = scopeKeyword.Substring(0, length);
				}
			}

			// A namespace key keeps the whole remainder as scope and leaves type and member empty.
			if (this.kind == "N:")
			{
				this.resolutionScope = scopeKeyword;
			}
			else
			{
				if (this.kind != "T:")
				{
					// The last dot separates the member. With no dot, the whole text is the member
					// and the type stays empty.
					int length = scopeKeyword.LastIndexOf('.');
					if (length != -1)
					{
						this.member = scopeKeyword.Substring(length + 1);
						scopeKeyword = scopeKeyword.Substring(0, length);
					}
					else
					{
						this.member = scopeKeyword;
						scopeKeyword = string.Empty;
					}

					// Turns "#ctor" back into ".ctor" so it equals the declaration's name.
					this.member = this.member.Replace('#', '.');
				}

				// A nested path like "Ns.Outer.Inner" gives type "Inner" and scope "Ns.Outer".
				// ResolveType later resolves that scope as an enclosing type.
				if (scopeKeyword != null && scopeKeyword.Length > 0)
				{
					int length = scopeKeyword.LastIndexOf('.');
					if (length != -1)
					{
						this.type = scopeKeyword.Substring(length + 1);
						this.resolutionScope = scopeKeyword.Substring(0, length);
					}
					else
					{
						this.type = scopeKeyword;
						this.resolutionScope = string.Empty;
					}
				}
			}

			// Kept for the default branches of Text and Identifier when the kind is not one of the
			// known prefixes.
			this.identifier = identifier;
		}

		#region Properties

		/// <summary>
		/// Short display form. Generic arity becomes empty angle brackets, so "Dictionary`2" shows
		/// as "Dictionary&lt;,&gt;" and "Map``1" as "Map&lt;&gt;".
		/// </summary>
		public string Text
		{
			get
			{
				switch (this.kind)
				{
					case "N:":
						return this.resolutionScope;
					case "T:":
						return this.GetTypeDescription();
					case "M:":
						return this.GetMethodDescription();
					case "P:":
					case "E:":
					case "F:":
						return this.member;
					default:
						return this.identifier;
				}
			}
		}

		/// <summary>
		/// Rebuilds the key from its parts rather than returning the stored string, so a key built
		/// from a declaration also gets an identifier.
		/// </summary>
		public string Identifier
		{
			get
			{
				if (this.kind == "N:")
				{
					return kind + resolutionScope;
				}

				string prefix = (this.resolutionScope.Length > 0) ? this.resolutionScope + "." : string.Empty;

				switch (this.kind)
				{
					case "T:":
						return this.kind + prefix + this.type;
					case "E:":
					case "F:":
						return this.kind + prefix + this.type + "." + this.member.Replace('.', '#');
					case "M:":
					case "P:":
						return this.kind + prefix + this.type + "." + this.member.Replace('.', '#') +
							this.parameters.Replace('&', '@');
					default:
						return this.identifier;
				}
			}
		}

		#endregion

		/// <summary>
		/// Returns the first match in assembly and module order, or null if none is found. If the
		/// type is found but the member is not, the search goes on in the next module.
		/// </summary>
		public object Resolve(IAssemblyManager assemblyManager)
		{
			if (assemblyManager == null)
			{
				throw new ArgumentNullException("assemblyManager");
			}

			if (this.kind == "N:")
			{
				throw new InvalidOperationException("Namespace XML documentation keys cannot be resolved.");
			}

			foreach (IAssembly assembly in assemblyManager.Assemblies)
			{
				foreach (IModule module in assembly.Modules)
				{
					ITypeDeclaration type = ResolveType(module, this.resolutionScope, this.type);

					if (type != null)
					{
						// E.g. member "Add" and parameters "(System.Int32)" give
						// "Add(System.Int32)". For generic methods the member already carries
						// "``n".
						string fullmethodname = this.member + this.parameters;

						switch (this.kind)
						{
							case "T:":
								return type;

							case "F:":
								foreach (IFieldDeclaration fd in type.Fields)
								{
									if (this.member == fd.Name)
									{
										return fd;
									}
								}
								break;

							case "M:":
								foreach (IMethodDeclaration md in type.Methods)
								{
									// A parsed key matches only if its text uses exactly this
									// rendering: full type names, '{}' around generic arguments,
									// and '`n'/'``n' for generic parameters.
									if (fullmethodname == this.GetMethodName(md) +
										this.GetParameterDeclarationList(md.Parameters,
										md.CallingConvention, md.ReturnType, md.Name))
									{
										return md;
									}
								}
								break;

							case "P:":
								foreach (IPropertyDeclaration pd in type.Properties)
								{
									if (fullmethodname == pd.Name +
										this.GetParameterDeclarationList(pd.Parameters,
										MethodCallingConvention.Default, null, null))
									{
										return pd;
									}
								}
								break;

							case "E:":
								foreach (IEventDeclaration ed in type.Events)
								{
									if (this.member == ed.Name)
									{
										return ed;
									}
								}
								break;
						}
					}
				}
			}

			return null;
		}

		private void SetTypeDeclaration(ITypeReference value)
		{
			this.resolutionScope = GetResolutionScope(value);
			this.type = GetTypeName(value);
		}

		/// <summary>
		/// A method with two generic arguments named "Convert" becomes "Convert``2".
		/// </summary>
		private string GetMethodName(IMethodDeclaration methodDeclaration)
		{
			if (methodDeclaration.GenericArguments.Count != 0)
			{
				return methodDeclaration.Name + "``" + methodDeclaration.GenericArguments.Count.ToString(CultureInfo.InvariantCulture);
			}
			else
			{
				return methodDeclaration.Name;
			}
		}

		/// <summary>
		/// Returns an empty string when there are no parameters, so a varargs marker or conversion
		/// suffix is only written when at least one parameter exists. For an int and a ref int the
		/// result is "(System.Int32,System.Int32&amp;)".
		/// </summary>
		private string GetParameterDeclarationList(
			IParameterDeclarationCollection parameters,
			MethodCallingConvention callingConvention,
			IMethodReturnType methodReturnType,
			string methodName)
		{
			if (parameters.Count > 0)
			{
				using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
				{
					writer.Write("(");
					for (int j = 0; j < parameters.Count; j++)
					{
						if (j != 0)
						{
							writer.Write(",");
						}
						IType parameterType = parameters[j].ParameterType;
						writer.Write(this.GetType(parameterType));
					}

					// Varargs adds a trailing comma, e.g. "(System.Int32,)".
					if (callingConvention == MethodCallingConvention.VariableArguments)
					{
						writer.Write(",");
					}

					writer.Write(")");

					// Only op_Explicit and op_Implicit get "~" plus the return type, e.g.
					// "(Ns.A)~Ns.B", because overloads of these can differ by return type alone.
					if (methodReturnType != null && methodName != null && methodName.Length > 0)
					{
						if (methodName == "op_Explicit" || methodName == "op_Implicit")
						{
							writer.Write("~");
							writer.Write(this.GetType(methodReturnType.Type));
						}
					}

					return writer.ToString();
				}
			}
			else
			{
				return string.Empty;
			}
		}

		private string GetTypeDescription()
		{
			int index = this.type.IndexOf('`');
			if (index != -1)
			{
				// The text after the backtick must be a number, or int.Parse throws
				// FormatException. A count of n writes n-1 commas.
				int count = int.Parse(this.type.Substring(index + 1), CultureInfo.InvariantCulture);
				using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
				{
					writer.Write(this.type.Substring(0, index));
					writer.Write("<");
					for (int i = 0; i < count - 1; i++)
					{
						writer.Write(",");
					}
					writer.Write(">");
					return writer.ToString();
				}
			}
			else
			{
				return this.type;
			}
		}

		private string GetMethodDescription()
		{
			int index = this.member.IndexOf("``");
			if (index != -1)
			{
				// Same scheme as GetTypeDescription, but with the method arity marker "``".
				int count = int.Parse(this.member.Substring(index + 2), CultureInfo.InvariantCulture);
				using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
				{
					writer.Write(this.member.Substring(0, index));
					writer.Write("<");
					for (int i = 0; i < count - 1; i++)
					{
						writer.Write(",");
					}
					writer.Write(">");
					return writer.ToString();
				}
			}
			else
			{
				return this.member;
			}
		}

		/// <summary>
		/// Renders one type recursively. A reference type gives its scoped name with generic
		/// arguments in braces, e.g. "System.Collections.Generic.List{System.Int32}". By-ref
		/// appends '&amp;' and pointer '*', while modifiers are dropped. A generic parameter gives
		/// its name, a type-owned generic argument gives "`pos" and a method-owned one "``pos".
		/// Anything else renders as "?".
		/// </summary>
		private string GetType(IType type)
		{
			ITypeReference typeReference = type as ITypeReference;
			if (typeReference != null)
			{
				string typeName = typeReference.Name;

				if (typeReference.GenericArguments.Count != 0)
				{
					typeName += "{";
					for (int i = 0; i < typeReference.GenericArguments.Count; i++)
					{
						if (i != 0)
						{
							typeName += ",";
						}
						typeName += this.GetType(typeReference.GenericArguments[i]);
					}
					typeName += "}";
				}

				string resolutionScope = GetResolutionScope(typeReference);
				if (resolutionScope.Length > 0)
				{
					return resolutionScope + "." + typeName;
				}
				else
				{
					return typeName;
				}
			}

			IArrayType arrayType = type as IArrayType;
			if (arrayType != null)
			{
				using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
				{
					writer.Write(this.GetType(arrayType.ElementType));
					writer.Write("[");

					IArrayDimensionCollection dimensions = arrayType.Dimensions;
					for (int i = 0; i < dimensions.Count; i++)
					{
						if (i != 0)
						{
							writer.Write(",");
						}
						// -1 means the bound is not given. Bounds 0 and 3 write "0:3", only a
						// lower bound 0 writes "0:", and a dimension with neither bound writes
						// nothing, so two such dimensions give "[,]".
						int lowerBound = dimensions[i].LowerBound;
						int upperBound = dimensions[i].UpperBound;
						if (lowerBound != -1)
						{
							writer.Write(lowerBound.ToString(CultureInfo.InvariantCulture));
						}
						if (lowerBound != -1 || upperBound != -1)
						{
							writer.Write(":");
						}
						if (upperBound != -1)
						{
							writer.Write(upperBound.ToString(CultureInfo.InvariantCulture));
						}
					}

					writer.Write("]");
					return writer.ToString();
				}
			}

			IReferenceType referenceType = type as IReferenceType;
			if (referenceType != null)
			{
				return this.GetType(referenceType.ElementType) + "&";
			}

			IPointerType pointerType = type as IPointerType;
			if (pointerType != null)
			{
				return this.GetType(pointerType.ElementType) + "*";
			}

			IOptionalModifier optionalModifier = type as IOptionalModifier;
			if (optionalModifier != null)
			{
				return this.GetType(optionalModifier.ElementType);
			}

			IRequiredModifier requiredModifier = type as IRequiredModifier;
			if (requiredModifier != null)
			{
				return this.GetType(requiredModifier.ElementType);
			}

			IGenericParameter genericParameter = type as IGenericParameter;
			if (genericParameter != null)
			{
				return genericParameter.Name;
			}

			IGenericArgument genericArgument = type as IGenericArgument;
			if (genericArgument != null)
			{
				if (genericArgument.Owner is ITypeReference)
				{
					return "`" + genericArgument.Position.ToString(CultureInfo.InvariantCulture);
				}

				if (genericArgument.Owner is IMethodReference)
				{
					return "``" + genericArgument.Position.ToString(CultureInfo.InvariantCulture);
				}
			}

			return "?";
		}

		/// <summary>
		/// Counts only the type's own generic arguments. Inner inside Outer&lt;T&gt; reports one
		/// argument in total, minus Outer's one, giving "Inner". Inner&lt;U&gt; inside
		/// Outer&lt;T&gt; gives "Inner`1".
		/// </summary>
		private static string GetTypeName(ITypeReference value)
		{
			int count = value.GenericArguments.Count;

			ITypeReference declaringType = value.Owner as ITypeReference;
			if (declaringType != null)
			{
				count -= declaringType.GenericArguments.Count;
			}

			if (count != 0)
			{
				return value.Name + "`" + count.ToString(CultureInfo.InvariantCulture);
			}
			else
			{
				return value.Name;
			}
		}

		/// <summary>
		/// For Inner nested in Ns.Outer&lt;T&gt; this returns "Ns.Outer`1". A top-level type
		/// returns its namespace.
		/// </summary>
		private static string GetResolutionScope(ITypeReference value)
		{
			ITypeReference declaringType = value.Owner as ITypeReference;
			if (declaringType != null)
			{
				string resolutionScope = GetResolutionScope(declaringType);
				if (resolutionScope.Length > 0)
				{
					resolutionScope += ".";
				}
				return resolutionScope + GetTypeName(declaringType);
			}
			else
			{
				return value.Namespace;
			}
		}

		/// <summary>
		/// Splits the scope at its last dot and first tries the prefix as an enclosing type. If
		/// that resolves, the search runs over its nested types and counts the enclosing type's
		/// generic arguments, which offsets the subtraction in GetTypeName. Otherwise the whole
		/// scope is taken as a namespace and module.Types is searched. Trace for scope
		/// "Ns.Outer`1", name "Inner": resolve "Outer`1" in "Ns" with count 1, then find nested
		/// "Inner" whose argument count is 1.
		/// </summary>
		private static ITypeDeclaration ResolveType(
			IModule module, string resolutionScope, string name)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}

			if (resolutionScope == null)
			{
				throw new ArgumentNullException("resolutionScope");
			}

			if (module == null)
			{
				throw new ArgumentNullException("module");
			}

			int count = 0;
			IEnumerable enumerable = null;
			ITypeDeclaration declaringType = null;

			int index = resolutionScope.LastIndexOf('.');
			if (index != -1)
			{
				string resolutionScopeKeyword = resolutionScope.Substring(0, index);
				string typeKeyword = resolutionScope.Substring(index + 1);

				declaringType = ResolveType(module, resolutionScopeKeyword, typeKeyword);
				if (declaringType != null)
				{
					count += declaringType.GenericArguments.Count;
					enumerable = declaringType.NestedTypes;
				}
			}

			if (enumerable == null)
			{
				enumerable = module.Types;
			}

			index = name.IndexOf('`');
			if (index != -1)
			{
				count += int.Parse(name.Substring(index + 1), CultureInfo.InvariantCulture);
				name = name.Substring(0, index);
			}

			foreach (ITypeDeclaration type in enumerable)
			{
				if (name == type.Name)
				{
					// A nested type matches regardless of namespace. A top-level type must have
					// exactly this namespace, which also covers dotted namespaces such as "A.B"
					// whose prefix "A" holds no type "B".
					if (declaringType != null || resolutionScope == type.Namespace)
					{
						if (count == type.GenericArguments.Count)
						{
							return type;
						}
					}
				}
			}

			return null;
		}
	}
}
