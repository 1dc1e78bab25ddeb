namespace obdetia_model.PrimaryService
{
	/// <summary>
	/// Agent availability; Incommunicado (also named Offline and NotReachable by
	/// its callers) marks an agent that cannot be reached.
	/// </summary>
	public enum AgentStatus
	{
		Available = 0,
		Busy = 1,
		Incommunicado = 2,
		Offline = Incommunicado,
		NotReachable = Incommunicado,
	}
}
