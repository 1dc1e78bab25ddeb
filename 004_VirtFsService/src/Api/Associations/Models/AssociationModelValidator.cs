/*
 * FastEndpoints validation rules for AssociationModel requests, which require a non-empty UserSID.
 */
using FastEndpoints;
using FluentValidation;
using VirtFsService.Common.Model;

namespace VirtFsService.Api.Associations.Models;

public class AssociationModelValidator : Validator<AssociationModel>
{
    public AssociationModelValidator()
    {
        RuleFor(x => x.UserSID).NotEmpty().WithMessage("Please provide a user SID");
    }
}
