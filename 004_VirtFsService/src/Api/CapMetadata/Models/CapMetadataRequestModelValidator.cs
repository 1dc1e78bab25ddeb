/*
 * Validates a CAP metadata request by requiring a Path; FluentValidation's NotEmpty rejects null,
 * empty and whitespace-only strings with this message.
 */
using FastEndpoints;
using FluentValidation;

using VirtFsService.Model;

namespace VirtFsService.Api.CapMetadata.Models;

public class CapMetadataRequestModelValidator
    : Validator<CapMetadataRequestModel>
{
    public CapMetadataRequestModelValidator()
    {
        RuleFor(x => x.Path)
            .NotEmpty()
            .WithMessage("You must provide the path to the CAP file");
    }
}
