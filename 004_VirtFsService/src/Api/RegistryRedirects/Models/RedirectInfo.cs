namespace VirtFsService.Api.RegistryRedirects.Models
{
    /// <summary>
    /// One mapped directory: the source path and the directory it is mapped to.
    /// </summary>
    public class RedirectInfo
    {
        public string Source { get; set; }
        public string Target { get; set; }
    }
}
