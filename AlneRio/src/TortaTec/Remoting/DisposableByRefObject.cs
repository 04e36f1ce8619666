using System;
using System.Runtime.Remoting;

namespace TortaTec.Remoting {
    /// <summary>
    /// An object passed by reference to another process or AppDomain: it lives until it is
    /// disposed, which disconnects it.
    /// </summary>
    public class DisposableByRefObject : MarshalByRefObject, IDisposable {
        public override object InitializeLifetimeService() {
            return null;
        }

        public virtual void Dispose() {
            RemotingServices.Disconnect(this);
        }
    }
}
