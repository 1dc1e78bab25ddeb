/*
 * Validates a CAP metadata update: CapFilePath must be non-empty and Metadata present, each rule
 * checked independently.
 */
using FastEndpoints;
using FluentValidation;

using VirtFsService.Model;

namespace VirtFsService.Api.CapMetadata.Models;

public class CapMetadataValidator : Validator<CapMetadataUpdateModel>
{
    public CapMetadataValidator()
    {
        RuleFor(x => x.CapFilePath)
            .NotEmpty()
            .WithMessage("Please provide the CAP file path.");

        // NotNull checks only for null, so empty metadata still passes.
        RuleFor(x => x.Metadata)
            .NotNull()
            .WithMessage("Please provide the metadata to update.");
    }
}
