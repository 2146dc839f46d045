/*
 * Turns FluentValidation failures into one SkylineError. Only the first failure counts: its
 * CustomState supplies the error, and its property path, camel-cased segment by segment, becomes
 * the error's argument. An empty failure list yields the generic validation error.
 */
using FluentValidation.Results;
using NationalInstruments.LicenseService.Model;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.LicenseService.WebApi.Infrastructure
{
    public static class SkylineErrorValidator
    {
        public static SkylineError GetError(IEnumerable<ValidationFailure> errors)
        {
            var firstError = errors.FirstOrDefault();
            if (firstError == null)
            {
                return Errors.ValidationError;
            }

            // CustomState is what WithState set in the validators, such as Errors.RequiredField; a
            // failure without a SkylineError state gives null here.
            var skylineError = GetSkylineError(firstError);
            // Example: "Components[0].Version" splits into "Components[0]" and "Version" and
            // becomes "components[0].version". An empty PropertyName gives an empty name, so the
            // error is returned without arguments.
            var fieldName = GetFieldName(firstError);
            if (string.IsNullOrEmpty(fieldName))
            {
                return skylineError;
            }

            return ErrorBuilder.From(skylineError).WithArgs(fieldName).Build();
        }

        private static SkylineError GetSkylineError(ValidationFailure error)
        {
            return error.CustomState as SkylineError;
        }

        private static string GetFieldName(ValidationFailure error)
        {
            return JoinFieldNames(SplitFieldNames(error.PropertyName).Select(ToCamelCase));
        }

        private static IEnumerable<string> SplitFieldNames(string fieldNamePath)
        {
            return fieldNamePath.Split('.');
        }

        private static string JoinFieldNames(IEnumerable<string> fieldNames)
        {
            return string.Join(".", fieldNames);
        }

        private static string ToCamelCase(string fieldName)
        {
            // Lowers the first character, e.g. Components becomes components; an empty segment
            // stays empty.
            return fieldName.Length == 0 ? fieldName : char.ToLowerInvariant(fieldName[0]) + fieldName.Substring(1);
        }
    }
}
