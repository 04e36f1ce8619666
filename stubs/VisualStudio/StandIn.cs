// Part of the Visual Studio stand-in (a plain stand-in for the host, not Visual Studio itself).
// StandIn is the base of its objects: like a COM object, one object answers the members of
// several interfaces. A call on an interface is answered by the public member of the same name
// (a property's get_X and set_X, or the method); a member that the stand-in does not have
// answers its type's default value (traced when DEVENV_TRACE=1).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio
{
    public abstract class StandIn : RealProxy, IRemotingTypeInfo
    {
        public static readonly bool TraceCalls = Environment.GetEnvironmentVariable("DEVENV_TRACE") == "1";
        readonly Type[] interfaces;
        object proxy;

        protected StandIn(params Type[] interfaces) : base(interfaces[0])
        {
            this.interfaces = interfaces;
        }

        /// <summary>
        /// The object that callers see; the same one each time, so that it can be compared.
        /// </summary>
        public object Proxy => proxy ?? (proxy = GetTransparentProxy());

        public static T From<T>(object proxy) where T : StandIn => (T)RemotingServices.GetRealProxy(proxy);

        public string TypeName { get; set; }

        /// <summary>
        /// Answers by member name, asked before the object's own members.
        /// </summary>
        public Dictionary<string, Func<object[], object>> Answers;

        public bool CanCastTo(Type fromType, object o) => interfaces.Any(fromType.IsAssignableFrom);

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            var method = (MethodInfo)call.MethodBase;
            var args = call.Args;
            try
            {
                object result;
                if (method.DeclaringType == typeof(object))
                {
                    result = method.Name == "Equals" ? ReferenceEquals(Proxy, args[0])
                        : method.Name == "GetHashCode" ? GetHashCode()
                        : method.Name == "GetType" ? (object)interfaces[0] : ToString();
                }
                else if (Answers != null && Answers.TryGetValue(method.Name, out var given))
                    result = given(args);
                else
                {
                    var answer = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(m => m.Name == method.Name && m.GetParameters().Length == args.Length);
                    if (answer != null)
                    {
                        for (int i = 0; i < args.Length; i++)
                            if (args[i] == Missing.Value) args[i] = null;
                        result = answer.Invoke(this, args);
                    }
                    else
                    {
                        if (TraceCalls)
                            Console.Error.WriteLine($"devenv: no {method.DeclaringType.Name}.{method.Name} on {GetType().Name}");
                        result = method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
                    }
                }
                return new ReturnMessage(method.ReturnType == typeof(void) ? null : result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException e)
            {
                return new ReturnMessage(e.InnerException, call);
            }
        }
    }

    /// <summary>
    /// An object of the given interfaces that has only the given answers.
    /// </summary>
    public class Fake : StandIn
    {
        public Fake(Dictionary<string, Func<object[], object>> answers, params Type[] interfaces) : base(interfaces)
        {
            Answers = answers;
        }

        public static T Of<T>(Dictionary<string, Func<object[], object>> answers = null) => (T)new Fake(answers, typeof(T)).Proxy;
    }

    /// <summary>
    /// A DTE collection: 1-based Item by position or by name, Count and enumeration.
    /// </summary>
    public class Items : StandIn
    {
        readonly Func<IEnumerable<StandIn>> items;
        readonly Func<StandIn, string> name;

        public Items(Type type, Func<IEnumerable<StandIn>> items, Func<StandIn, string> name = null) : base(type, typeof(IEnumerable))
        {
            this.items = items;
            this.name = name;
        }

        public int Count => items().Count();
        public object Parent { get; set; }
        public IEnumerator GetEnumerator() => items().Select(item => item.Proxy).ToList().GetEnumerator();

        public object Item(object index)
        {
            var list = items().ToList();
            if (index is int position)
            {
                if (position < 1 || position > list.Count) throw new ArgumentException("No item " + position);
                return list[position - 1].Proxy;
            }
            var found = list.FirstOrDefault(item => name != null && string.Equals(name(item), (string)index, StringComparison.OrdinalIgnoreCase));
            if (found == null) throw new ArgumentException("No item named " + index);
            return found.Proxy;
        }
    }
}
