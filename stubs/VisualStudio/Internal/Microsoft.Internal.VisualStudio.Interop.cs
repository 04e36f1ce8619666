// Stand-in for Visual Studio's internal interop assembly: the types that MPF names (as service
// identities and in a UI-context call) and no registry serves. The host provides none of them.
using System;
using System.Reflection;

[assembly: AssemblyVersion("17.0.0.0")]

namespace Microsoft.Internal.VisualStudio.Shell.Interop
{
    public interface SVsUnifiedSettingsManager { }
    public interface SVsUnifiedSettingsMetadata { }
    public interface SVsFeatureFlags { }
    public interface IVsUIContextManagerPrivate { void InvokeCallbackUnderLock(Guid[] contexts, UnderLockCallback callback); }
    public delegate void UnderLockCallback(ContextStateInfo[] info);
    public struct ContextStateInfo { public Microsoft.VisualStudio.Shell.Interop.UIContextState State; }
}
