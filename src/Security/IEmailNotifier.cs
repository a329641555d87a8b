/*
 * Interface for sending a security-alert email, with success reported as a boolean.
 */
using System.Threading.Tasks;

namespace PasswordKeeper.Core.Security;

public interface IEmailNotifier
{
    Task<bool> SendSecurityAlertAsync(string smtpHost, int smtpPort, string smtpUsername, string smtpPassword, string recipientEmail, string eventTitle, string eventDetails);
}
