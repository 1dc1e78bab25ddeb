/*
 * PackageXmlFactory.New picks Fixed when fixedType is true, otherwise Expandable.
 */
namespace obdetia_model
{
	public enum VirtualDiskType
	{
		Fixed = 0,
		Expandable = 1,
	}
}
