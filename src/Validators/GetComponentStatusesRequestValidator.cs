/*
 * Validates a component-status request: a null Components list fails with Errors.RequiredField as
 * its state, which SkylineErrorValidator turns into the returned error, and each element is
 * checked by ComponentStatusRequestValidator.
 */
using FluentValidation;
using NationalInstruments.LicenseService.Model;

namespace NationalInstruments.LicenseService.WebApi.Validators
{
    public class GetComponentStatusesRequestValidator : AbstractValidator<GetComponentStatusesRequest>
    {
        public GetComponentStatusesRequestValidator()
        {
            RuleFor(x => x.Components).NotNull()
                .WithState(r => Errors.RequiredField);
            RuleForEach(x => x.Components).SetValidator(new ComponentStatusRequestValidator());
        }
    }
}
