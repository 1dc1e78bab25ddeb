/*
 * Holds the capture enable, flush and passive flags together with a redirect path.
 */
namespace VirtFsService.Model;

public class CaptureModeModel
{
    public bool Enabled { get; set; }
    public bool Flush { get; set; }
    public string RedirectPath { get; set; }
    public bool PassiveMode { get; set; }
}
