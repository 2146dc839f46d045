/*
 * Checks that when a validation failure names no property, GetError returns the very error object
 * in its CustomState, here RequiredField, instead of one carrying args.
 */
using FluentValidation.Results;
using NationalInstruments.LicenseService.Model;
using NationalInstruments.LicenseService.WebApi.Infrastructure;
using Xunit;

namespace NationalInstruments.LicenseService.Tests
{
    public class SkylineErrorValidatorTests
    {
        [Fact]
        public void FailureWithoutAPropertyNameGivesItsErrorWithoutArgs()
        {
            var failure = new ValidationFailure("", "The request is not valid.") { CustomState = Errors.RequiredField };

            Assert.Same(Errors.RequiredField, SkylineErrorValidator.GetError(new[] { failure }));
        }
    }
}
