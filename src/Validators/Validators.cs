/*
 * Defines FluentValidation rules for license check-in and check-out requests, which share
 * identical rules, and for each component entry inside them. Every failure carries an Errors
 * value, RequiredField or StringTooLong, as its custom state.
 */
using FluentValidation;

using NationalInstruments.LicenseService.Model;

namespace NationalInstruments.LicenseService.WebApi.Validators
{
    public class CheckInUserLicensesRequestValidator : AbstractValidator<CheckInUserLicensesRequest>
    {
        public CheckInUserLicensesRequestValidator()
        {
            // NotNull rejects only a missing list, so an empty Components list passes. Each
            // present entry is then checked by ComponentStatusRequestValidator.
            RuleFor(x => x.Components)
                .NotNull()
                .WithState(r => Errors.RequiredField);
            RuleForEach(x => x.Components).SetValidator(new ComponentStatusRequestValidator());
            RuleFor(x => x.Users)
                .NotNull()
                .WithState(r => Errors.RequiredField);
            // NotEmpty rejects null, empty and whitespace-only entries, while those still pass
            // MaximumLength, so a blank entry reports only RequiredField. For Users of u1 and an
            // empty string, one failure is raised on Users[1].
            RuleForEach(x => x.Users)
                .NotEmpty()
                .WithState(r => Errors.RequiredField);
            RuleForEach(x => x.Users)
                .MaximumLength(MaxStringLengths.User)
                .WithState(r => Errors.StringTooLong);
        }
    }

    public class CheckOutUserLicensesRequestValidator : AbstractValidator<CheckOutUserLicensesRequest>
    {
        public CheckOutUserLicensesRequestValidator()
        {
            RuleFor(x => x.Components)
                .NotNull()
                .WithState(r => Errors.RequiredField);
            RuleForEach(x => x.Components).SetValidator(new ComponentStatusRequestValidator());
            RuleFor(x => x.Users)
                .NotNull()
                .WithState(r => Errors.RequiredField);
            RuleForEach(x => x.Users)
                .NotEmpty()
                .WithState(r => Errors.RequiredField);
            RuleForEach(x => x.Users)
                .MaximumLength(MaxStringLengths.User)
                .WithState(r => Errors.StringTooLong);
        }
    }

    public class ComponentStatusRequestValidator : AbstractValidator<ComponentStatusRequest>
    {
        public ComponentStatusRequestValidator()
        {
            // Each field gets two independent checks. A blank value fails only the first, and an
            // overlong one fails only the length check against its MaxStringLengths limit.
            RuleFor(x => x.Name)
                .NotEmpty()
                .WithState(r => Errors.RequiredField);
            RuleFor(x => x.Version)
                .NotEmpty()
                .WithState(r => Errors.RequiredField);
            RuleFor(x => x.Name)
                 .MaximumLength(MaxStringLengths.Component)
                 .WithState(r => Errors.StringTooLong);
            RuleFor(x => x.Version)
                 .MaximumLength(MaxStringLengths.Version)
                 .WithState(r => Errors.StringTooLong);
        }
    }
}
