/*
 * Validates priority request models, requiring a process ID and a session ID that are not zero.
 */
using FastEndpoints;
using FluentValidation;

namespace VirtFsService.Api.PriorityRequests.Models;

public class PriorityRequestModelValidator : Validator<PriorityRequestModel>
{
    public PriorityRequestModelValidator()
    {
        // NotEqual(0) rejects only zero, and each rule reports its own message.
        this.RuleFor(x => x.Pid).NotEqual(0).WithMessage("Please provide the PID with the priority request. Must be greater than 0.");
        this.RuleFor(x => x.SessionId).NotEqual(0).WithMessage("Please provide the session ID with the priority request. Must be greater than 0.");
    }
}
