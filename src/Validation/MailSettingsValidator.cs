/*
 * Requires a non-null admin address in e-mail format. The sender address must be non-empty and in
 * e-mail format, but only when a mail server is set, because When applies to both rules before it.
 */
using FluentValidation;

using dramerio.Obiwan.Settings;

namespace dramerio.Obiwan.Validation
{
    public class MailSettingsValidator : AbstractValidator<MailSettings>
    {
        public MailSettingsValidator()
        {
            RuleFor(request => request.MailAdminAddress).NotNull().WithMessage("Bitte eine gültige E-Mailadresse angeben")
                .EmailAddress().WithMessage("Bitte eine gültige E-Mailadresse angeben");

            RuleFor(request => request.MailSenderAddress).NotEmpty().WithMessage("Bitte eine gültige E-Mailadresse angeben")
                .EmailAddress().WithMessage("Bitte eine gültige E-Mailadresse angeben").When(mail => !string.IsNullOrEmpty(mail.MailServer));
        }
    }
}
