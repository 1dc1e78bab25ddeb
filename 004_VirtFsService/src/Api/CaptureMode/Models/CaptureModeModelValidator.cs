/*
 * Validates a capture mode change by requiring a non-empty RedirectPath only when Enabled is true,
 * so disabling needs no path.
 */
using FastEndpoints;
using FluentValidation;

using VirtFsService.Model;

namespace VirtFsService.Api.CaptureMode.Models;

public class CaptureModeModelValidator : Validator<CaptureModeModel>
{
    public CaptureModeModelValidator()
    {
        RuleFor(x => x.RedirectPath)
            .NotEmpty()
            .When(x => x.Enabled)
            .WithMessage("Redirect path is required in order to enter capture mode.");
    }
}
