/*
 * Sends mail through EmailHelper.SendEmail to a local netDumbster SMTP server and checks the
 * recipients, the expansion of the subject placeholder and the attachment. A second test checks
 * that SendEmail returns false when nothing is listening on the port.
 */
using ADPermissionsReporter.Utils;
using netDumbster.smtp;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ADPermissionsReporter.Tests;

public class EmailTests
{
    private static int FreePort()
    {
        // Port 0 lets the system choose an unused port, and the listener is stopped at once so the
        // test can hand that port to the SMTP server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void SendEmailDeliversTheMessageWithItsAttachment()
    {
        int port = FreePort();
        using var server = SimpleSmtpServer.Start(port);
        var settings = new EmailHelper.EmailSettings { SMTPAddress = "127.0.0.1", Port = port, FromEmail = "reporter@corp.local" };
        using var attachment = new MemoryStream(Encoding.UTF8.GetBytes("Object,Principal\r\nDC=corp,Everyone\r\n"));

        // Two recipients are separated by a semicolon, no CC is given, and %DATE% appears in the
        // subject.
        Assert.True(EmailHelper.SendEmail(settings, "admin@corp.local; audit@corp.local", null, "Report %DATE%", "See attached.", attachment, "report.csv"));

        var message = Assert.Single(server.ReceivedEmail);
        Assert.Equal(2, message.ToAddresses.Length);
        // %DATE% is expected to become today's date in the current culture's short date format.
        Assert.Equal("Report " + DateTime.Today.ToString("d"), message.Subject);
        Assert.Contains("report.csv", message.Data);
    }

    [Fact]
    public void SendEmailReturnsFalseWhenTheServerCannotBeReached()
    {
        // No server is started on this port, so the connection fails and SendEmail reports it by
        // returning false rather than throwing.
        var settings = new EmailHelper.EmailSettings { SMTPAddress = "127.0.0.1", Port = FreePort(), FromEmail = "reporter@corp.local" };

        Assert.False(EmailHelper.SendEmail(settings, "admin@corp.local", null, "Report", "Body"));
    }
}
