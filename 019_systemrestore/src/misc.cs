namespace system_restore {
	/// <summary>
	/// Enable and Disable map to the per-drive protection switches. Restore rolls back to a point
	/// chosen by its sequence number.
	/// </summary>
	public enum Command {
		Help = 0,
		Add = 1,
		Remove = 2,
		List = 3,
		Get = 4,
		Enable = 5,
		Disable = 6,
		Set = 7,
		Restore = 8,
		Restart = 9,
	}

	public enum Subcommand {
		RestorePoint = 0,
		Frequency = 1,
		LastStatus = 2,
		DisableSr = 3,
	}

	/// <summary>
	/// The values follow the restore point type numbers used by the operating system, so they are
	/// not sequential. Both backends convert the provider's numbers into this enum.
	/// </summary>
	public enum RestoreType {
		ApplicationInstall = 0,
		ApplicationUninstall = 1,
		ModifySettings = 12,
		CancelledOperation = 13,
		Restore = 6,
		Checkpoint = 7,
		DeviceDriverInstall = 10,
		FirstRun = 11,
		BackupRecovery = 14,
	}

	/// <summary>
	/// Both backends send these values unchanged as the EventType argument of CreateRestorePoint.
	/// </summary>
	public enum EventType {
		/// <summary>
		/// Indicates the beginning of a system change, such as installing a new application.
		/// </summary>
		BeginSystemChange = 100,
		/// <summary>
		/// Indicates the end of system change.
		/// </summary>
		EndSystemChange = 101,
		/// <summary>
		/// Indicates the beginning of a nested system change. The EventType property must have this value to create a restore point while a "BEGIN_SYSTEM_CHANGE" event type exists.
		/// </summary>
		BeginNestedSystemChange = 102,
		/// <summary>
		/// Indicates the end of a nested system change.
		/// </summary>
		EndNestedSystemChange = 103
	}

	/// <summary>
	/// GetLastRestoreStatus returns the raw number, and these names give the meaning of 0, 1 and 2.
	/// </summary>
	public enum RestoreStatus {
		Failed = 0,
		Successful = 1,
		Interrupted = 2,
	}
}
