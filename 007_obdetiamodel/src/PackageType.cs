namespace obdetia_model
{
	/// <summary>
	/// Vhdx (-1) is turned into Vhd when a record is created, so saved records start at 0.
	/// </summary>
	public enum PackageType
	{
		Vhdx = -1,
		Vhd = 0,
		LocalDisk = 1,
		FlexDisk = 2,
		Cloud = 3,
		LwCloud = 4,
		VhdxO = 5,
	}
}
