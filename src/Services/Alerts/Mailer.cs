/*
 * Sends plain-text alert email over SMTP using the settings, with optional TLS and credentials
 * whose stored password is unprotected at send time. The sender address falls back to the SMTP
 * user name.
 */
using System;
using System.Net;
using System.Net.Mail;
using AppDashboard.Models;

namespace AppDashboard.Services.Alerts;

public static class Mailer
{
    public static bool IsConfigured(GlobalSettings s)
        => !string.IsNullOrWhiteSpace(s.SmtpHost)
        && !string.IsNullOrWhiteSpace(s.SmtpTo)
        && !string.IsNullOrWhiteSpace(FromAddress(s));

    public static bool Send(GlobalSettings s, string subject, string body)
    {
        // Any failure, including a malformed address, is logged and returned as false, never
        // thrown.
        try
        {
            using var msg = new MailMessage { From = new MailAddress(FromAddress(s)!), Subject = subject, Body = body };
            // Recipients split on commas or semicolons and blanks are skipped, so "a@x; ,b@x"
            // gives two.
            foreach (var to in s.SmtpTo.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                msg.To.Add(to);

            using var client = new SmtpClient(s.SmtpHost, s.SmtpPort) { EnableSsl = s.SmtpUseTls };
            if (!string.IsNullOrWhiteSpace(s.SmtpUser))
                client.Credentials = new NetworkCredential(s.SmtpUser, Secret.Unprotect(s.SmtpPasswordEnc));
            client.Send(msg);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn($"Email alert failed: {ex.Message}", "Alert");
            return false;
        }
    }

    private static string? FromAddress(GlobalSettings s)
        => string.IsNullOrWhiteSpace(s.SmtpFrom) ? s.SmtpUser : s.SmtpFrom;
}
