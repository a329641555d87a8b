/*
 * Sends one HTML security-alert email through an SMTP server given on each call, using MimeKit to
 * build the message and MailKit to deliver it. Each call builds the message, opens a new
 * connection, authenticates if it can, sends and disconnects, so nothing is kept between calls.
 * Any failure comes back as a false result rather than an exception, so a caller can start it
 * without awaiting or guarding it.
 */
using System;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace PasswordKeeper.Core.Security;

public class EmailNotifier : IEmailNotifier
{
    /// <summary>
    /// Returns true only after the message is sent and the connection is closed. It returns false
    /// for a blank host or recipient, or for any exception while building, connecting,
    /// authenticating or sending.
    /// </summary>
    public async Task<bool> SendSecurityAlertAsync(string smtpHost, int smtpPort, string smtpUsername, string smtpPassword, string recipientEmail, string eventTitle, string eventDetails)
    {
        // A blank host or recipient returns before any network work, so no connection is tried.
        if (string.IsNullOrWhiteSpace(smtpHost) || string.IsNullOrWhiteSpace(recipientEmail))
        {
            return false;
        }

        try
        {
            var message = new MimeMessage();
            // With no SMTP username, a fixed local sender address is used; otherwise the username
            // is also the From address.
            message.From.Add(new MailboxAddress("PasswordKeeper Security", string.IsNullOrWhiteSpace(smtpUsername) ? "security@passwordkeeper.local" : smtpUsername));
            message.To.Add(new MailboxAddress(recipientEmail, recipientEmail));
            message.Subject = $"[PasswordKeeper Security Alert] {eventTitle}";

            // The timestamp is taken in UTC when the body is built, so it shows the send time, not
            // when the event happened.
            var builder = new BodyBuilder
            {
                HtmlBody = $@"
                        <div style='font-family: Arial, sans-serif; padding: 20px; color: #333;'>
                            <h2 style='color: #d9534f;'>⚠️ Security Alert: {eventTitle}</h2>
                            <p>An event was detected on your PasswordKeeper vault:</p>
                            <div style='background-color: #f8f9fa; border-left: 4px solid #d9534f; padding: 15px; margin: 15px 0;'>
                                <strong>Details:</strong> {eventDetails}<br/>
                                <strong>Time:</strong> {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC
                            </div>
                            <p style='font-size: 12px; color: #777;'>If this was you, you can safely ignore this message. If you did not perform this action, check your device security immediately.</p>
                        </div>"
            };

            message.Body = builder.ToMessageBody();

            using var client = new SmtpClient();
            
            // Secure SSL/TLS connection auto-detection
            var secureOptions = smtpPort == 465 ? SecureSocketOptions.SslOnConnect :
                                smtpPort == 587 ? SecureSocketOptions.StartTls :
                                SecureSocketOptions.Auto;

            // Port 465 uses TLS from the start and 587 upgrades with STARTTLS. Any other port,
            // such as 25, uses Auto, which lets MailKit choose from the port and what the server
            // offers.
            await client.ConnectAsync(smtpHost, smtpPort, secureOptions);

            // Authentication is skipped unless both the username and the password are non-empty,
            // so a username on its own sends without logging in.
            if (!string.IsNullOrEmpty(smtpUsername) && !string.IsNullOrEmpty(smtpPassword))
            {
                await client.AuthenticateAsync(smtpUsername, smtpPassword);
            }

            await client.SendAsync(message);
            // Passing true sends QUIT before closing. The using declaration disposes the client on
            // every path, including the catch.
            await client.DisconnectAsync(true);

            return true;
        }
        catch (Exception ex)
        {
            // Log local security failure trace
            Console.WriteLine($"[EmailNotifier Error] {ex.Message}");
            return false;
        }
    }
}
