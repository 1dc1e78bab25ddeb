/*
 * Validates virtual file system entries so that both the source Path and TargetPath are non-empty,
 * with a separate message for each missing field.
 */
using FastEndpoints;
using FluentValidation;
using VirtFsService.Model;

namespace VirtFsService.Api.Reparse.Models;

public class VirtualFsEntryValidator : Validator<VirtualFsEntry>
{
    public VirtualFsEntryValidator()
    {
        this.RuleFor(x => x.Path).NotEmpty().WithMessage("Source path is required in order to perform operation.");
        this.RuleFor(x => x.TargetPath).NotEmpty().WithMessage("Target path is required in order to perform operation.");
    }
}
