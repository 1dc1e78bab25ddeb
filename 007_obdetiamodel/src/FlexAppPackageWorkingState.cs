/*
 * Three-valued package status; Unknown is 0, the default when no value has been set.
 */
namespace obdetia_model
{
	public enum FlexAppPackageWorkingState
	{
		Unknown = 0,
		Working = 1,
		NotWorking = 2,
	}
}
