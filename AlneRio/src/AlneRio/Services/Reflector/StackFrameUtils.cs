/*
 * Resolves a debugger stack frame to the reflected method or constructor it is running, and
 * returns that member's documentation name and the file path of its declaring assembly. The public
 * entry point creates a new app domain, builds a remoted instance of this class inside it, and
 * passes the frame there as a raw COM pointer. Inside that domain the frame's module is loaded
 * with LoadFrom. The frame's "this"/"Me" local, argument names and types, and function name are
 * rewritten from C# or Visual Basic display text into reflection names. These are matched against
 * the assembly's types, nested types and members, and the domain is unloaded afterwards.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Collections;
using System.Security.Policy;
using System.IO;
using System.Text.RegularExpressions;
using TortaTec.Xml.Documentation;

namespace AlneRio.Services.Reflector
{
	
	/// <summary>
	/// Deriving from MarshalByRefObject makes CreateInstanceAndUnwrap return a proxy, so instance
	/// calls on it run inside the sandbox domain.
	/// </summary>
	public class StackFrameUtils : MarshalByRefObject {
		/// <summary>
		/// Writes the frame's function name, language, module and return type, then each argument's
		/// and each local's name and type, to Trace.
		/// </summary>
		public static void Dump(EnvDTE.StackFrame stackFrame) {
			Trace.WriteLine(stackFrame.FunctionName, "FunctionName");
			Trace.WriteLine(stackFrame.Language, "Language");
			Trace.WriteLine(stackFrame.Module, "Module");
			Trace.WriteLine(stackFrame.ReturnType, "ReturnType");

			Trace.WriteLine("");
			Trace.WriteLine("Arguments");
			foreach (EnvDTE.Expression argument in stackFrame.Arguments) {
				Trace.WriteLine(argument.Name + ", " + argument.Type);
			}

			Trace.WriteLine("");
			Trace.WriteLine("Locals");
			foreach (EnvDTE.Expression local in stackFrame.Locals) {
				Trace.WriteLine(local.Name + ", " + local.Type);
			}
		}

		/// <summary>
		/// Returns false with both outputs null when the frame yields no member; lookup failures in
		/// findMember and fixPropertyName throw instead.
		/// </summary>
		public static bool GetAssemblyFileAndCref(EnvDTE.StackFrame stackFrame, out string assemblyFile, out string cref)
		{
			return getAssemblyFileAndCrefFromSandbox(stackFrame, out assemblyFile, out cref);
		}

		private static bool getAssemblyFileAndCrefFromSandbox(EnvDTE.StackFrame stackFrame, out string assemblyFile, out string cref)
		{
			// The frame enters the other domain as an IUnknown pointer, which that domain wraps
			// again; this call adds a COM reference that the finally block releases.
			IntPtr stackFrameUnknown = Marshal.GetIUnknownForObject(stackFrame);

			// Create an app domain
			string dummyFileName = new Uri(typeof(StackFrameUtils).Assembly.CodeBase).LocalPath;
			// The new domain's application base is this assembly's directory, so it can find this
			// assembly by full name when creating the instance below.
			string basePath = Path.GetDirectoryName(dummyFileName);
			AppDomain appDomain = AppDomain.CreateDomain("StackFrameUtils", null, basePath, null, false);

			try
			{
				// create an instance of this class inside the app domain
				StackFrameUtils stackFrameUtils = (StackFrameUtils) appDomain.CreateInstanceAndUnwrap(
					typeof(StackFrameUtils).Assembly.FullName,
					typeof(StackFrameUtils).FullName);
				
				// This call goes through the remoting proxy, and the two out strings are carried
				// back to this domain.
				return stackFrameUtils.getAssemblyFileAndCref(stackFrameUnknown, out assemblyFile, out cref);
			}
			finally
			{
				// Unloading happens even when the lookup throws, which releases every assembly
				// loaded through LoadFrom; the reference that GetIUnknownForObject added is released.
				AppDomain.Unload(appDomain);
				Marshal.Release(stackFrameUnknown);
			}
		}

		// Public, as remoting calls only public methods through the proxy from the other domain.
		public bool getAssemblyFileAndCref(IntPtr stackFramePrt, out string assemblyFile, out string cref)
		{
			// Creates a wrapper for the frame in this domain; the finally block releases it before
			// the caller unloads the domain.
			EnvDTE.StackFrame stackFrame = (EnvDTE.StackFrame) Marshal.GetObjectForIUnknown(stackFramePrt);
			try
			{
				return getAssemblyFileAndCref(stackFrame, out assemblyFile, out cref);
			}
			finally
			{
				if (Marshal.IsComObject(stackFrame))
				{
					Marshal.ReleaseComObject(stackFrame);
				}
			}
		}

		private bool getAssemblyFileAndCref(EnvDTE.StackFrame stackFrame, out string assemblyFile, out string cref)
		{
			MemberInfo member = getMember(stackFrame);
			if (member == null) 
			{
				assemblyFile = null;
				cref = null;
				return false;
			}

			// cref is whatever MemberInfoUtilities.GetNameForMember produces for the member found.
			cref = MemberInfoUtilities.GetNameForMember(member);

			// Note: member.Module.FullyQualifiedName was suitable except in the case
			//       of the DotNetMock library where fields are stored in compiler
			//       generated classes in the same module.
			assemblyFile = member.DeclaringType.Assembly.Location;
				
			return true;
		}

		// NOTE: We have to use reflection because the stack frame is out of process,
		//       using remoting to fetch fields is too slow.
		private MemberInfo getMember(EnvDTE.StackFrame stackFrame) 
		{
			// isInstance becomes true only when a local named "this" (or "Me" for Basic) exists;
			// findMember uses it to choose instance or static constructors.
			bool isInstance = false;
			string instanceTypePath = null;
			string instanceName = stackFrame.Language == "Basic" ? "Me" : "this";
			foreach (EnvDTE.Expression local in stackFrame.Locals) {
				if (local.Name == instanceName) {
					isInstance = true;
					// Type is in the format "ClassName {NameSpaceName}"
					instanceTypePath = local.Type;
					// Everything from the first " {" is cut. For C# the remaining text must be a
					// prefix of the function name followed by one separator, because
					// splitTypeAndMethod slices the method name off at that length.
					int pos = instanceTypePath.IndexOf(" {");
					if (pos != -1)
					{
						instanceTypePath = instanceTypePath.Substring(0, pos);
					}
					break;
				}
			}

			// Names and types are kept parallel by index, and matchMethodArgs compares them with
			// the parameters position by position.
			ArrayList argNames = new ArrayList();
			ArrayList argTypes = new ArrayList();
			foreach (EnvDTE.Expression argument in stackFrame.Arguments) {
				argNames.Add(argument.Name);
				// Types become reflection-style full names, for example "ref int" becomes
				// "System.Int32&".
				argTypes.Add(fixArgumentTypeName(argument.Type, stackFrame.Language));
			}

			// The module text is passed as a file path to LoadFrom, so the assembly is loaded into
			// this sandbox domain.
			Assembly assembly = getAssembly(stackFrame.Module);
			if (assembly == null) 
			{
				Debug.WriteLine("Couldn't find asssembly " + stackFrame.Module);
				return null;
			}

			string methodPath = getFunctionName(stackFrame);
			string typePath;
			string methodName;
			splitTypeAndMethod(methodPath, instanceTypePath, stackFrame.Language, out typePath, out methodName);
			// For example, C# "Map<K,V>" becomes "Map" with a count of 2, and Basic "Map(Of K, V)"
			// gives the same result.
			methodName = trimGenericArguments(methodName, stackFrame.Language, out int genericArgumentsCount);
			// Must run after generic arguments are trimmed, since the method name is compared with
			// the bare type name.
			bool isConstructor = findIsConstructor(typePath, methodName, stackFrame.Language);

			MemberInfo memberInfo = findMember(assembly, typePath, methodName, genericArgumentsCount,
				(string[]) argNames.ToArray(typeof(string)),
				(string[]) argTypes.ToArray(typeof(string)),
				isInstance, isConstructor);
			
			return memberInfo;
		}

		/// <summary>
		/// For C# and any other language, the method is a constructor when its name equals the last
		/// type segment with its "`n" arity suffix removed, e.g. type "A.List`1" and method "List";
		/// for Basic the method must be named "New".
		/// </summary>
		private static bool findIsConstructor(string typePath, string methodName, string language)
		{
			switch (language)
			{
				case "C#":
				default:
				{
					string[] typeNames = splitCSharpNames(typePath);
					string lastTypeName = typeNames[typeNames.Length - 1];
					int pos = lastTypeName.IndexOf("`");
					if (pos > 0)
						lastTypeName = lastTypeName.Substring(0, pos);

					return methodName == lastTypeName;
				}

				case "Basic":
					return methodName == "New";
			}
		}

		/// <summary>
		/// Turns C# accessor frames into the compiled method names, e.g. "A.B.Name.get" becomes
		/// "A.B.get_Name"; Basic names are returned unchanged.
		/// </summary>
		private string getFunctionName(EnvDTE.StackFrame stackFrame) 
		{
			string functionName = stackFrame.FunctionName;

			switch (stackFrame.Language) {
				case "C#":
				default:
					functionName = fixPropertyName(functionName, "get", stackFrame.Language);
					functionName = fixPropertyName(functionName, "set", stackFrame.Language);
					break;
				case "Basic":
					break;
			}

			return functionName;
		}

		/// <summary>
		/// Any language other than "Basic" is treated as C#.
		/// </summary>
		private static string fixArgumentTypeName(string argumentType, string language)
		{
			switch (language) {
				case "C#":
				default:
					argumentType = expandCSharpType(argumentType);
					break;
				case "Basic":
					argumentType = expandVisualBasicType(argumentType);
					break;
			}

			return argumentType;
		}

		/// <summary>
		/// A "ref " or "out " prefix becomes a trailing '&amp;' before keyword mapping, so "out
		/// int[]" becomes "int[]&amp;" and then "System.Int32[]&amp;". A keyword matches only as
		/// the whole name or when followed by '[' or '&amp;', so "sbyte" is never taken for "byte".
		/// Names that are not keywords are returned as they are.
		/// </summary>
		private static string expandCSharpType(string typeName)
		{
			const string refPrefix = "ref ";
			const string outPrefix = "out ";
			if (typeName.StartsWith(refPrefix))
			{
				typeName = typeName.Substring(refPrefix.Length) + '&';
			}
			if (typeName.StartsWith(outPrefix))
			{
				typeName = typeName.Substring(outPrefix.Length) + '&';
			}

			BuiltInType[] builtInTypes = new BuiltInType[]
			{
				new BuiltInType("bool", "System.Boolean"),
				new BuiltInType("byte", "System.Byte"),
				new BuiltInType("sbyte", "System.SByte"),
				new BuiltInType("char", "System.Char"),
				new BuiltInType("decimal", "System.Decimal"),
				new BuiltInType("double", "System.Double"),
				new BuiltInType("float", "System.Single"),
				new BuiltInType("int", "System.Int32"),
				new BuiltInType("uint", "System.UInt32"),
				new BuiltInType("long", "System.Int64"),
				new BuiltInType("ulong", "System.UInt64"),
				new BuiltInType("object", "System.Object"),
				new BuiltInType("short", "System.Int16"),
				new BuiltInType("ushort", "System.UInt16"),
				new BuiltInType("string", "System.String"),
			};
			
			foreach (BuiltInType builtInType in builtInTypes)
			{
				if (typeName == builtInType.Name)
				{
					return builtInType.FullName;
				}
				if (typeName.StartsWith(builtInType.Name + '['))
				{
					return builtInType.FullName + typeName.Substring(builtInType.Name.Length);
				}
				if (typeName.StartsWith(builtInType.Name + '&'))
				{
					return builtInType.FullName + typeName.Substring(builtInType.Name.Length);
				}
			}

			return typeName;
		}
		
		/// <summary>
		/// Maps Basic keywords, plain or as arrays, with parentheses turned into brackets, so
		/// "Integer()" becomes "System.Int32[]". Other names are returned unchanged.
		/// </summary>
		private static string expandVisualBasicType(string typeName)
		{
			
			BuiltInType[] builtInTypes = new BuiltInType[]
			{
				new BuiltInType("Integer", "System.Int32"),
				new BuiltInType("Boolean", "System.Boolean"),
				new BuiltInType("Byte", "System.Byte"),
				new BuiltInType("Char", "System.Char"),
				new BuiltInType("Decimal", "System.Decimal"),
				new BuiltInType("Double", "System.Double"),
				new BuiltInType("Single", "System.Single"),
				new BuiltInType("Long", "System.Int64"),
				new BuiltInType("Object", "System.Object"),
				new BuiltInType("String", "System.String"),
			};
			
			foreach (BuiltInType builtInType in builtInTypes)
			{
				if (typeName == builtInType.Name)
				{
					return builtInType.FullName;
				}
				if (typeName.StartsWith(builtInType.Name + '('))
				{
					return builtInType.FullName + typeName.Substring(builtInType.Name.Length).Replace("(", "[").Replace(")", "]");
				}
			}

			return typeName;
		}

		/// <summary>
		/// Rewrites "X.Prop.get" to "X.get_Prop"; throws if no '.' remains before the property name
		/// once the accessor suffix is removed.
		/// </summary>
		private static string fixPropertyName(string functionName, string getOrSet, string language) 
		{
			if (functionName.EndsWith("." + getOrSet)) 
			{
				// Get previous item on '.'
				functionName = functionName.Substring(0, functionName.Length - ("." + getOrSet).Length);
				int lastFullStopPos = functionName.LastIndexOf('.');
				if (lastFullStopPos == -1)
				{
					throw new Exception("Expected a property name in '" + functionName + "'");
				}
				string propertyName = functionName.Substring(lastFullStopPos + 1);
				functionName = functionName.Substring(0, functionName.Length-propertyName.Length) + getOrSet + "_" + propertyName;
			}

			return functionName;
		}
			
		private static Assembly getAssembly(string location) 
		{
			return Assembly.LoadFrom(location);
		}

		/// <summary>
		/// Both branches return the first candidate whose parameters match, in the order reflection
		/// lists them, and throw an Exception when the type or the member cannot be found.
		/// </summary>
		private static MemberInfo findMember(Assembly assembly, string typePath, string methodName, int genericArgumentsCount, string[] argNames, string[] argTypes, bool isInstance, bool isConstructor) 
		{
			if (isConstructor) 
			{
				Type type = findType(assembly, typePath);
				if (type == null) 
				{
					throw new Exception("Couldn't find type or nested type in " + typePath + ", " + assembly.Location);
				}

				BindingFlags bindingFlags = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic;
				// A frame with no "this" local searches static constructors, which is how a type
				// initializer is matched.
				bindingFlags |= isInstance ? BindingFlags.Instance : BindingFlags.Static;
				ConstructorInfo[] constructorInfos = type.GetConstructors(bindingFlags);
				if (constructorInfos.Length == 0)
				{
					throw new Exception("Couldn't find class constructor for type " + type);
				}

				foreach (ConstructorInfo constructorInfo in constructorInfos)
				{
					if (matchMethodArgs(constructorInfo, argNames, argTypes))
					{
						return constructorInfo;
					}
				}

				throw new Exception("Couldn't find constructor " + methodName + " in " + type);
			}
			else 
			{
				Type type = findType(assembly, typePath);
				if (type == null) 
				{
					throw new Exception("Couldn't find type or nested type in " + typePath + ", " + assembly.Location);
				}

				// Methods are searched among both instance and static members declared on the type
				// itself. Inherited members are excluded, so the frame's type path must name the
				// declaring type.
				MethodInfo[] methodInfos = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				foreach (MethodInfo methodInfo in methodInfos)
				{
					if (methodInfo.Name != methodName)
					{
						continue;
					}
					// The arity check tells apart overloads that differ only in their number of
					// generic parameters.
					int memethodGenericArgumentsCount = getGenericArgumentsCount(methodInfo);
					if (genericArgumentsCount != memethodGenericArgumentsCount)
					{
						continue;
					}
					if (matchMethodArgs(methodInfo, argNames, argTypes)) 
					{
						return methodInfo;
					}
				}

				throw new Exception("Couldn't find method " + methodName + " in " + type);
			}
		}

		// Doh! no public accessor for MethodInfo.GetGenericArguments
		private static int getGenericArgumentsCount(MethodInfo method)
		{			
			// GetGenericArguments is looked up by name on the method's runtime type; when it is
			// missing, the method counts as having no generic arguments.
			MethodInfo getGenericArgumentsMethod = method.GetType().GetMethod("GetGenericArguments");
			if (getGenericArgumentsMethod == null)
			{
				return 0;
			}
			Type[] genericArguments = (Type[]) getGenericArgumentsMethod.Invoke(method, null);
			return genericArguments.Length;
		}

		/// <summary>
		/// Only a name ending in the closing marker is trimmed. The count is the number of
		/// comma-separated pieces between the last opening marker and the end, e.g.
		/// "Convert&lt;T,U&gt;" gives "Convert" and 2.
		/// </summary>
		private static string trimGenericArguments(string methodName, string language, out int genericArgumentsCount)
		{
			string start;
			string end;
			switch(language)
			{
				case "C#":
				default:
					start = "<";
					end = ">";
					break;
				case "Basic":
					start = "(Of ";
					end = ")";
					break;
			}

			if (!methodName.EndsWith(end))
			{
				genericArgumentsCount = 0;
				return methodName;
			}
			int pos = methodName.LastIndexOf(start);
			if (pos == -1)
			{
				genericArgumentsCount = 0;
				return methodName;
			}
			string generics = methodName.Substring(pos + start.Length, methodName.Length - pos - start.Length - end.Length);
			genericArgumentsCount = generics.Split(",".ToCharArray()).Length;

			return methodName.Substring(0, pos);
		}

		/// <summary>
		/// Rebuilds a dotted path with each generic segment reduced to its "`n" form, e.g.
		/// "A.Pair&lt;int,string&gt;" becomes "A.Pair`2" and Basic "A.Pair(Of Integer, String)"
		/// becomes the same.
		/// </summary>
		private static string fixGenericTypeName(string typeName, string language)
		{
			string start;
			string end;
			string trim;
			string[] names;
			switch(language)
			{
				case "C#":
				default:
					start = "<";
					end = ">";
					trim = null;
					names = splitCSharpNames(typeName);
					break;
				case "Basic":
					start = "(Of ";
					end = ")";
					trim = "[";
					names = splitVisualBasicNames(typeName);
					break;
			}

			string newTypeName = "";
			foreach (string name in names)
			{
				if (newTypeName.Length > 0) newTypeName += ".";
				newTypeName += reduceGenericTypeName(name, start, end, trim);
			}

			return newTypeName;
		}

		/// <summary>
		/// The last segment is the method and the rest is the type path, in generic "`n" form. In
		/// C# with an instance, the method is whatever follows the raw instance type text, e.g.
		/// instance "A.Box&lt;int&gt;" and "A.Box&lt;int&gt;.Put" give "A.Box`1" and "Put".
		/// </summary>
		private static void splitTypeAndMethod(string methodPath, string instanceTypePath, string language, out string typePath, out string methodName) 
		{
			switch(language)
			{
				case "C#":
				default:
					if (instanceTypePath != null) 
					{
						typePath = fixGenericTypeName(instanceTypePath, language);
						methodName = methodPath.Substring(instanceTypePath.Length + 1);
					}
					else 
					{
						string[] names = splitCSharpNames(methodPath);
						typePath = String.Join(".", names, 0, names.Length - 1);
						typePath = fixGenericTypeName(typePath, language);
						methodName = names[names.Length - 1];
					}
					break;

				case "Basic":
					// Both the method path and the instance type are reduced to the "`n" form
					// first, so their lengths line up, e.g. "A.Box(Of Integer).Put" becomes
					// "A.Box`1.Put" and the method is "Put".
					if (instanceTypePath != null) 
					{
						string[] names = splitVisualBasicNames(methodPath);
						typePath = String.Join(".", names, 0, names.Length - 1);
						typePath = fixGenericTypeName(typePath, language);
						methodName = names[names.Length - 1];
						methodPath = typePath + '.' + methodName;

						typePath = fixGenericTypeName(instanceTypePath, language);
						methodName = methodPath.Substring(typePath.Length + 1);
					}
					else 
					{
						string[] names = splitVisualBasicNames(methodPath);
						typePath = String.Join(".", names, 0, names.Length - 1);
						typePath = fixGenericTypeName(typePath, language);
						methodName = names[names.Length - 1];
					}
					break;
			}
		}

		/// <summary>
		/// Each match is a run without '.' or '&lt;' plus an optional &lt;...&gt; group, so dots
		/// inside angle brackets do not split: "A.Box&lt;B.C&gt;.Put" gives "A", "Box&lt;B.C&gt;"
		/// and "Put".
		/// </summary>
		private static Regex cSharpRegex = new Regex("([^.<]+([<][^>]+[>])?)");

		private static string[] splitCSharpNames(string classNames)
		{
			MatchCollection matches = cSharpRegex.Matches(classNames);
			string[] names = new string[matches.Count];
			for (int i = 0; i < matches.Count; i++)
				names[i] = matches[i].Value;

			return names;
		}

		/// <summary>
		/// Same splitting for Basic, with a parenthesised group in place of angle brackets.
		/// </summary>
		private static Regex visualBasicRegex = new Regex("([^.(]+([(][^)]+[)])?)");

		private static string[] splitVisualBasicNames(string classNames)
		{
			MatchCollection matches = visualBasicRegex.Matches(classNames);
			string[] names = new string[matches.Count];
			for (int i = 0; i < matches.Count; i++)
				names[i] = matches[i].Value;

			return names;
		}

		/// <summary>
		/// For Basic, the name is first cut at its last '['. A name that ends with the postfix and
		/// contains the prefix becomes its base name plus '`' and the comma count, e.g.
		/// "Pair&lt;int,string&gt;" becomes "Pair`2".
		/// </summary>
		private static string reduceGenericTypeName(string name, string prefix, string postfix, string trim)
		{
			if (trim != null)
			{
				int pos = name.LastIndexOf(trim);
				if (pos != -1)
					name = name.Substring(0, pos);
			}
			if (name.EndsWith(postfix)) 
			{		
				int pos = name.LastIndexOf(prefix);
				if (pos == -1)
				{
					return name;
				}
				string generics = name.Substring(pos + prefix.Length, name.Length - pos - prefix.Length - postfix.Length);
				string[] args = generics.Split(",".ToCharArray());
				name = name.Substring(0, pos);
				name = name + '`' + args.Length;				
			}
			return name;
		}

		/// <summary>
		/// A candidate matches only if the parameter count, every parameter name in order, and
		/// every comparable type agree. If GetParameters throws, the exception is traced and the
		/// candidate is rejected.
		/// </summary>
		private static bool matchMethodArgs(MethodBase method, string[] argNames, string[] argTypes) 
		{
			ParameterInfo[] parameterInfos;
			try 
			{
				parameterInfos = method.GetParameters();
			}
			catch (Exception ex) 
			{
				Trace.WriteLine(ex);
				return false;
			}
			if (parameterInfos.Length != argNames.Length) return false;

			for (int i = 0; i < parameterInfos.Length; i++) 
			{
				if (parameterInfos[i].Name != argNames[i]) 
				{
					return false;
				}
				Type infoType = parameterInfos[i].ParameterType;
				string stackType = argTypes[i];
				// Generic parameters, and types built on them (which have no full name), are not
				// compared.
				if (isGenericParameter(infoType) || infoType.FullName == null)
				{
					// Generic parameters, and types built on them (which have no full name), are
					// not compared.
				}
				else
				{

					// Reflection joins nested types with '+', which becomes '.' so it can be
					// compared with the frame's dotted type text.
					string infoTypeFullName = infoType.FullName.Replace('+', '.');

					if (infoTypeFullName != stackType) 
					{
						// For a by-ref parameter, the element type is also accepted, so
						// "System.Int32" matches a "System.Int32&" parameter.
						if (infoType.IsByRef) 
						{
							infoTypeFullName = infoType.GetElementType().FullName.Replace('+', '.');
							if (infoTypeFullName != stackType) 
							{
								return false;
							}
						}
						else 
						{
							return false;
						}
					}
				}
			}

			return true;
		}

		// NOTE: Only very recent versions of the .NET framework have this flag
		//       so we have to go for a late bound approach to keep VS5 happy.
		private static bool isGenericParameter(Type type)
		{
			// IsGenericParameter is read by late binding; a runtime without that property reports
			// false.
			PropertyInfo prop = type.GetType().GetProperty("IsGenericParameter");
			if (prop == null)
			{
				return false;
			}
			return (bool) prop.GetValue(type, null);
		}

		/// <summary>
		/// On each miss the last '.' still left is turned into '+' and the lookup retried, so
		/// "A.Outer.Inner" is tried as "A.Outer.Inner", then "A.Outer+Inner", then "A+Outer+Inner".
		/// Returns null once no '.' remains.
		/// </summary>
		private static Type findType(Assembly assembly, string typePath) 
		{
			for (;;) 
			{
				Type type = assembly.GetType(typePath);
				if (type != null) return type;
				int pos = typePath.LastIndexOf('.');
				if (pos == -1) return null;
				typePath = typePath.Substring(0, pos) + '+' + typePath.Substring(pos + 1);
			}
		}
		
		/// <summary>
		/// Pairs a language keyword with its framework type name for the expand methods above.
		/// </summary>
		class BuiltInType
		{
			public BuiltInType(string name, string fullName) 
			{
				this.name = name;
				this.fullName = fullName;
			}

			public string Name 
			{
				get 
				{
					return name;
				}
			}

			public string FullName 
			{
				get 
				{
					return fullName;
				}
			}

			private string name;
			private string fullName;
		}
    }
}
