// Stand-in for the Wildcat Archive server: not the real server.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ProtoBuf.Grpc.Server;
using Weltetor.Wildcat.Archive.Communication.Common.V1.SaftReport;

namespace ArchiveServer
{
    /// <summary>Starts the stand-in Archive server on the URL of its appsettings.json.</summary>
    public static class Program
    {
        /// <summary>Runs the server until it is stopped.</summary>
        public static void Main(string[] args)
        {
            Build<SaftEventService>(args).Run();
        }

        /// <summary>Builds the server, serving <typeparamref name="TService"/> as the SAF-T event service.</summary>
        public static WebApplication Build<TService>(string[] args)
            where TService : class, ISaftEventService
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Services.AddCodeFirstGrpc();
            var app = builder.Build();
            app.MapGrpcService<TService>();
            return app;
        }
    }
}
