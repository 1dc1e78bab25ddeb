/*
 * FastEndpoints validation rules for AppStreamInfo requests: DisplayName, Id and UserSid must each
 * be non-empty, and each failure reports its own message.
 */
using FastEndpoints;
using FluentValidation;

namespace VirtFsService.Api.AppStream.Models;

public class AppStreamInfoValidator : Validator<AppStreamInfo>
{
    public AppStreamInfoValidator()
    {
        RuleFor(x => x.DisplayName).NotEmpty().WithMessage("DisplayName is required");
        
        RuleFor(x => x.Id).NotEmpty().WithMessage("Id is required");
        
        RuleFor(x => x.UserSid).NotEmpty().WithMessage("UserSid is required");
    }
}
