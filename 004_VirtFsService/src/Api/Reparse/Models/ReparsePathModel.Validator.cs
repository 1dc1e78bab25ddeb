/*
 * Rejects reparse path requests whose Path is null, empty or only whitespace.
 */
using FastEndpoints;

using FluentValidation;

namespace VirtFsService.Api.Reparse.Models;

public class ReparsePathModelValidator : Validator<ReparsePathModel>
{
    public ReparsePathModelValidator()
    {
        this.RuleFor(x => x.Path).NotEmpty().WithMessage("Path must not be empty.");
    }
}
