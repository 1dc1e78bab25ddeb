/*
 * Holds configuration name, package name and id (all defaulting empty), plus optional filter and
 * description.
 */
namespace obdetia_model.PuService
{
	public class UpdateConfigWithFlexApp
	{
		public string ConfigurationName { get; set; } = "";
		public string PackageName { get; set; } = "";
		public string PackageId { get; set; } = "";
		public string? FilterName { get; set; }
		public string? Description { get; set; }
	}
}
