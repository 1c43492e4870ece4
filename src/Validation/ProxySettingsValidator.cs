/*
 * Adds a check on the proxy Url to the base validation result; it runs only when the proxy is
 * enabled. A null Url or a string the Uri constructor rejects adds a failure under "Url".
 */
using System;

using FluentValidation;
using FluentValidation.Results;

using dramerio.Obiwan.Settings;

namespace dramerio.Obiwan.Validation
{
    public class ProxySettingsvalidator : AbstractValidator<ProxySettings>
    {
        public override ValidationResult Validate(ValidationContext<ProxySettings> context)
        {
            // No rules are declared here, so the base result holds only what the base validator
            // itself reports.
            var baseResult = base.Validate(context);
            var validating = context.InstanceToValidate;
            if (validating.Enabled)
            {
                try
                {
                    if (validating.Url == null)
                    {
                        baseResult.Errors.Add(new ValidationFailure("Url", "Proxy Adresse darf nicht leer sein"));
                        // Returning here keeps null out of the Uri constructor, which would throw
                        // an ArgumentNullException that this catch does not handle.
                        return baseResult;
                    }
                    // The Uri is built only to test parsing: a relative or malformed string throws
                    // UriFormatException, and its message becomes the failure text.
                    new Uri(validating.Url);
                }
                catch (UriFormatException e)
                {
                    baseResult.Errors.Add(new ValidationFailure("Url", e.Message));
                }
            }
            return baseResult;
        }
    }
}
