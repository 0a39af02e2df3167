namespace BRIVOTEC.Security.Data
{
    /// <summary>
    /// Describes the action required from the agent
    /// </summary>
	public enum SessionResponseStatus
	{
        /// <summary>
        /// No action is required; no instructions are given
        /// </summary>
		NoEffect,
        /// <summary>
        /// The agent should abort the connection
        /// </summary>
		Abort,
        /// <summary>
        /// The agent should proceed as expected
        /// </summary>
		Continue
	}
}
