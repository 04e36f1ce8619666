namespace AlneRio.Configuration {
    /// <summary>
    /// How a runner is hosted: registry value TypeName_Resident gives Resident, TypeName gives
    /// AppDomain. PerDomain is the runner process's name for AppDomain.
    /// </summary>
    public enum TestRunnerType {
        None,
        AppDomain,
        Resident,
        PerDomain = AppDomain
    }

    /// <summary>
    /// Where a runner's target framework is looked for: among the test assembly's References,
    /// in its Directory, either (Hybrid), or not at all (None: any assembly).
    /// </summary>
    public enum TargetResolution {
        None,
        Hybrid,
        Directory,
        Reference
    }
}
