namespace VirtFsService.Api.Associations.Models;

public class AssociationModel
{
    public string UserSID { get; set; }
}
