using FastEndpoints;
using FluentValidation;

namespace VirtFsService.Api.Licenses.Models
{
    /// <summary>
    /// Bound from the "pid" query string parameter.
    /// </summary>
    public class ClientPidModel
    {
        /// <summary>
        /// The process ID of the client requesting licensing information, eg. a PUT.exe. process ID.
        /// </summary>
        [QueryParam, BindFrom("pid")]
        public int ClientPID { get; set; }
    }

    public class ClientPidModelValidator : Validator<ClientPidModel>
    {
        public ClientPidModelValidator()
        {
            // Rejects zero and negatives; zero is also what an absent pid binds to.
            RuleFor(x => x.ClientPID)
                .GreaterThan(0)
                .WithMessage("Please provide a valid client PID determine license information for.");
                
        }
    }
}
