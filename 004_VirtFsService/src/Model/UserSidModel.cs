/*
 * Carries a single security identifier string.
 */
namespace VirtFsService.Model
{
    public class UserSidModel
    {
       public string Sid { get; set; }
    }
}
