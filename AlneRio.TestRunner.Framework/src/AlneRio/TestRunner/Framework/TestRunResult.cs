namespace AlneRio.TestRunner.Framework {
    using System;

    /// <summary>
    /// Outcome of a whole run; it crosses remoting by value.
    /// </summary>
    [Serializable]
    public class TestRunResult {
        public bool IsExecuted { get; set; }
        public bool IsFailure { get; set; }
        public bool IsSuccess { get; set; }
    }

    /// <summary>
    /// Outcome of one test; it crosses remoting by value.
    /// </summary>
    [Serializable]
    public class TestResultSummary {
        public bool IsExecuted { get; set; }
        public bool IsFailure { get; set; }
        public bool IsSuccess { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string TestRunner { get; set; }
        public int TotalTests { get; set; }
    }
}
