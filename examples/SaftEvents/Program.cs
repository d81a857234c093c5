/*
 * Command-line example that asks an Archive server for one outlet's SAF-T events in a date range
 * and prints one line per event. A failure raised as RequestException is printed with its status
 * code instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Serilog;
using Weltetor.Wildcat.Archive.Communication.Client;
using Weltetor.Wildcat.Archive.Communication.Client.SaftReport;
using Weltetor.Wildcat.Shared.Exceptions;
using Weltetor.Wildcat.Shared.Services;

namespace SaftEvents
{
    /// <summary>Prints the SAF-T events of one outlet published in a date range.</summary>
    public static class Program
    {
        /// <summary>Takes the host, user name, password, outlet id, start date and end date.</summary>
        public static async Task Main(string[] args)
        {
            // Arguments are read by position without checks, so fewer than six arguments throw
            // IndexOutOfRangeException before any request is made.
            var options = Options.Create(new ClientOptions { Host = args[0], UserName = args[1], Password = args[2], TimeOut = 30 });
            using (var client = new SaftReportClient(options, new LoggerConfiguration().WriteTo.Console().CreateLogger()))
            {
                try
                {
                    // Guid.Parse and DateTime.Parse throw FormatException on bad text, which the
                    // catch below does not handle.
                    var response = await client.GetSaftEvents(Guid.Parse(args[3]), DateTime.Parse(args[4]),
                        DateTime.Parse(args[5]), new NewCorrelationIdProvider(), CancellationToken.None);
                    foreach (var saftEvent in response.Events)
                    {
                        // Prints minutes on a 24-hour clock, with the date first.
                        Console.WriteLine($"{saftEvent.PublishedDate:yyyy-MM-dd HH:mm} {saftEvent.EventType}: {saftEvent.Description}");
                    }
                }
                catch (RequestException exception)
                {
                    // Prints the number and then the name, as in "401 Unauthorized: …". A code the
                    // enum does not name, such as 499, prints its number twice.
                    Console.WriteLine($"{(int)exception.StatusCode} {exception.StatusCode}: {exception.Message}");
                }
            }
        }
    }

    /// <summary>Gives a new correlation ID.</summary>
    public class NewCorrelationIdProvider : IXCorrelationIdProvider
    {
        /// <summary>Gets the correlation ID.</summary>
        public Guid? CorrelationId { get; } = Guid.NewGuid();
    }
}
