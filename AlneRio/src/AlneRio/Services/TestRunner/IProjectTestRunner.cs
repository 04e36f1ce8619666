namespace AlneRio.Services.TestRunner {
    /// <summary>
    /// A runner told which EnvDTE.Project the tests it is about to run belong to.
    /// </summary>
    public interface IProjectTestRunner {
        object CurrentProject { set; }
    }
}
