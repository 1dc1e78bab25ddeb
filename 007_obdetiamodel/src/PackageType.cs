namespace obdetia_model
{
	/// <summary>
	/// Vhdx (-1) is turned into Vhd when a record is created, so saved records start at 0.
	/// The packager's command line (033) names the types it creates None/VHD/FAS/MSIX/APPX and
	/// checks them as Composite/Process/FileAssociation; those names stand on the same values, so
	/// that vhd, vhdx and no type at all pass both. Members are declared in the order .NET sorts
	/// enum values (negative ones last), each first name before its aliases, so that ToString,
	/// XML and JSON write the first name.
	/// </summary>
	public enum PackageType
	{
		Vhd = 0,
		VHD = Vhd,
		Composite = Vhd,
		LocalDisk = 1,
		FlexDisk = 2,
		Cloud = 3,
		LwCloud = 4,
		VhdxO = 5,
		VhdxCompoundLite = VhdxO,
		FAS = 6,
		FileAssociation = FAS,
		MSIX = 7,
		APPX = 8,
		Unknown = -2,
		Vhdx = -1,
		None = Vhdx,
		Process = Vhdx,
	}
}
