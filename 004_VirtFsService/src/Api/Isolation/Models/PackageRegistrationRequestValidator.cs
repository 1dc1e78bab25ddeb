/*
 * Requires a non-empty user SID and a package search string of at least three characters.
 */
using FastEndpoints;
using FluentValidation;

namespace VirtFsService.Api.Isolation.Models;
public class PackageRegistrationRequestValidator : Validator<PackageRegistrationRequest>
{
    public PackageRegistrationRequestValidator()
    {
        RuleFor(x => x.UserSecurityId).NotEmpty().WithMessage("User security ID (SID) is required");
        // Each WithMessage labels the check just before it; "ab" passes NotEmpty and fails only
        // MinimumLength.
        RuleFor(x => x.PackageSearchString).NotEmpty().WithMessage("Package search string is required").MinimumLength(3).WithMessage("Package search string must be at least 3 characters");
    }
}
