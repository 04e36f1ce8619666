using System;
using System.Reflection;

namespace AlneRio.AdHoc.TestRunner
{
	/// <summary>
	/// This class contains all the generic defaults for how to run simple methods, including static, instance, void, Task, optional parameters, reference types and primitives.
	/// </summary>
	public abstract class AdHocDefaultsBase
	{
		/// <summary>
		/// Returns the default method to execute for the chosen member.
		/// </summary>
		/// <param name="member">Chosen member.</param>
		/// <returns>Default method for the type, property or method.</returns>
		public MethodInfo GetDefaultMethod(MemberInfo member)
		{
			MethodInfo method;

			if (member is MethodInfo)
			{
				return (MethodInfo)member;
			}
			else if (member is PropertyInfo)
			{
				var propertyInfo = (PropertyInfo)member;
				// Passing true also accepts non-public getters.
				method = propertyInfo.GetGetMethod(true);
				if (method == null)
					throw new Exception("Property doesn't have a 'get' method.");
				return method;
			}
			else if (member is Type)
			{
				try
				{
					Type type = (Type)member;
					BindingFlags bflags = BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic;
					// A null return (no Main) is reported by the caller, not here.
					method = type.GetMethod("Main", bflags);
					return method;
				}
				catch (System.Reflection.AmbiguousMatchException)
				{
					throw new Exception("Found more than 1 Main method.");
				}
			}
			else
				return null;
		}
		/// <summary>
		/// For a given method, provide the default method parameters.
		/// </summary>
		/// <param name="parameterInfos">Reflection specification of parameters to a method.</param>
		/// <returns>Each method parameter mapped to its default value.</returns>
		public object[] GetDefaultParameters(ParameterInfo[] parameterInfos)
		{
			object[] parms = new object[parameterInfos.Length];
			for (int i = 0; i < parameterInfos.Length; i++)
			{
				ParameterInfo pi = parameterInfos[i];
				parms[i] = GetDefaultParameter(pi);
			}
			return parms;
		}
		/// <summary>
		/// Method parameter to the default value for the given <param name="parameterInfo"/>.
		/// </summary>
		/// <param name="parameterInfo">Reflection parameter on a method.</param>
		/// <returns>The default value or null.</returns>
		public object GetDefaultParameter(ParameterInfo parameterInfo)
		{
			// Method parameter types can be customized by inheriting this class and overriding `TryGetDefaultParameter(ParameterInfo)`,
			// for example, for VSTO.
			var result = TryGetDefaultParameter(parameterInfo);
			// A declared default of null cannot be told apart from no default, so it falls through
			// to the array and null rules.
			if (result != null)
			{
				return result;
			}

			var parameterType = parameterInfo.ParameterType;
			// Arrays get an empty instance so Main(string[] args) sees a zero-length array rather
			// than null; value-type parameters without a default still get null, which Invoke
			// turns into the type's default value.
			if (parameterType.IsArray)
				return CreateEmptyArray(parameterType);

			return null;
		}

		public virtual object TryGetDefaultParameter(ParameterInfo parameterInfo)
		{
			// DBNull.Value marks a parameter with no declared default.
			var result = parameterInfo.DefaultValue;
			if (result != DBNull.Value)
				return result;
			return null;
		}

		public virtual object GetTargetObject(Type targetType)
		{
			// Non-public parameterless constructors are accepted as well.
			var ci = targetType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null);
			if (ci != null)
				return ci.Invoke(new object[0]);

			throw new ArgumentException("The containing class must have a default constructor.");
		}

		private static object CreateEmptyArray(Type parameterType)
		{
			// One zero length per dimension, e.g. int[,] becomes a 0x0 array.
			var dims = new object[parameterType.GetArrayRank()];
			for (int i = 0; i < dims.Length; i++)
			{
				dims[i] = 0;
			}
			return Activator.CreateInstance(parameterType, dims);
		}
	}
}
