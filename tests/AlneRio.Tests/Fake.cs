using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace AlneRio.Tests
{
	/// <summary>
	/// Answers the members of an interface by name: a member given an answer with On gets it, an
	/// interface-typed member a fake of its own (the same one each time), any other member its
	/// default. Every call of the whole tree of fakes is recorded in Calls.
	/// </summary>
	class Fake : RealProxy
	{
		public readonly List<string> Calls;
		readonly Dictionary<string, Func<object[], object>> answers = new Dictionary<string, Func<object[], object>>();
		readonly Dictionary<string, object> children = new Dictionary<string, object>();

		Fake(Type type, List<string> calls) : base(type) { Calls = calls; }

		public static T Of<T>() { return (T)new Fake(typeof(T), new List<string>()).GetTransparentProxy(); }

		public static Fake Get(object proxy) { return (Fake)RemotingServices.GetRealProxy(proxy); }

		public Fake On(string member, Func<object[], object> answer)
		{
			answers[member] = answer;
			return this;
		}

		public override IMessage Invoke(IMessage message)
		{
			var call = (IMethodCallMessage)message;
			var name = call.MethodName;
			lock (Calls) Calls.Add(name);
			var returnType = ((MethodInfo)call.MethodBase).ReturnType;
			object result = null;
			Func<object[], object> answer;
			if (answers.TryGetValue(name, out answer))
				result = answer(call.Args);
			else if (returnType.IsInterface)
			{
				lock (children)
					if (!children.TryGetValue(name, out result))
						children[name] = result = new Fake(returnType, Calls).GetTransparentProxy();
			}
			else if (returnType.IsValueType && returnType != typeof(void))
				result = Activator.CreateInstance(returnType);
			return new ReturnMessage(result, call.Args, call.ArgCount, call.LogicalCallContext, call);
		}
	}
}
