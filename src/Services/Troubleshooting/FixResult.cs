namespace AppDashboard.Services.Troubleshooting
{
    /// <summary>
    /// What carrying out a fix came to, with a before-and-after reading wherever one
    /// exists.
    /// </summary>
    public sealed class FixResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";

        /// <summary>What the system said before the attempt, when there is such a reading.</summary>
        public string? Before { get; set; }

        /// <summary>
        /// What the system said after the attempt; null when there is no such reading.
        /// </summary>
        public string? After { get; set; }

        /// <summary>
        /// True when the fix only takes full effect after a restart.
        /// </summary>
        public bool RestartToFinish { get; set; }

        /// <summary>
        /// Before and After default to null, so a success with no reading shows neither.
        /// </summary>
        public static FixResult Ok(string message, string? before = null, string? after = null,
                                   bool restartToFinish = false) =>
            new() { Success = true, Message = message, Before = before, After = after,
                    RestartToFinish = restartToFinish };


        /// <summary>
        /// A failure carries only a message, never readings or a restart flag.
        /// </summary>
        public static FixResult Fail(string message) =>
            new() { Success = false, Message = message };
    }
}
