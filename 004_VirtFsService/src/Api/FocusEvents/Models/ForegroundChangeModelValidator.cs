/*
 * Validation rules for foreground-change messages, applied through FastEndpoints' validator base
 * class.
 */
using FastEndpoints;
using FluentValidation;

namespace VirtFsService.Api.FocusEvents.Models;

public class ForegroundChangeModelValidator : Validator<ForegroundChangeModel>
{
    public ForegroundChangeModelValidator()
    {
        // GreaterThan is strict, so 4 itself fails and 5 passes.
        RuleFor(x => x.ProcessId).GreaterThan(4).WithMessage("Process ID should not be 4 or below for this message.");
        RuleFor(x => x.SessionId).GreaterThan(0).WithMessage("Session ID should not be 0 or below for this message.");
    }
}
