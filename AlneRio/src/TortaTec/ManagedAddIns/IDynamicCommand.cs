namespace TortaTec.ManagedAddIns {
    /// <summary>
    /// A command target whose command is there only while it is Available.
    /// </summary>
    public interface IDynamicCommand {
        bool Available { get; }
    }
}
