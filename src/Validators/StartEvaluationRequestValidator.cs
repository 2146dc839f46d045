/*
 * Validates a start-evaluation request the same way: a null Components list fails with
 * Errors.RequiredField as state, and each component goes through ComponentStatusRequestValidator.
 */
using FluentValidation;
using NationalInstruments.LicenseService.Model;

namespace NationalInstruments.LicenseService.WebApi.Validators
{
    public class StartEvaluationRequestValidator : AbstractValidator<StartEvaluationRequest>
    {
        public StartEvaluationRequestValidator()
        {
            RuleFor(x => x.Components).NotNull()
                .WithState(r => Errors.RequiredField);
            RuleForEach(x => x.Components).SetValidator(new ComponentStatusRequestValidator());
        }
    }
}
